// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which no registry serves: only what the
// DMMITRAY code calls. A module is served over TCP on a port derived from its name; a message is one
// length-prefixed frame, and the server answers each frame with one frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2 {
  public interface IProxy {
    int StubId { get; }
    void IncreaseReferenceCount();
  }

  public interface IStub {
    int Id { get; }
    object Key { get; }
    ByteStream Receive(ByteStream data, ConnectionHandler ch);
    void IncreaseReferenceCount();
    int DecreaseReferenceCount(int amount);
  }

  public class ByteStream {
    internal ByteStream(MemoryStream stream)
    {
      Writer = new BinaryWriter(stream);
      Reader = new BinaryReader(stream);
    }

    public BinaryWriter Writer { get; }
    public BinaryReader Reader { get; }

    internal byte[] ToArray()
    {
      return ((MemoryStream)Writer.BaseStream).ToArray();
    }
  }

  public static class IntMarshaller {
    public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch)
    {
      toSend.Write(value);
    }

    public static int Decode(BinaryReader data, ConnectionHandler ch)
    {
      return data.ReadInt32();
    }
  }

  public static class ByteMarshaller {
    public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch)
    {
      toSend.Write(value);
    }

    public static byte Decode(BinaryReader data, ConnectionHandler ch)
    {
      return data.ReadByte();
    }
  }

  public static class StringMarshaller {
    public static int SizeOf(string value)
    {
      return 4 + Encoding.UTF8.GetByteCount(value);
    }

    public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
    {
      var bytes = Encoding.UTF8.GetBytes(value);
      toSend.Write(bytes.Length);
      toSend.Write(bytes);
    }

    public static string Decode(BinaryReader data, ConnectionHandler ch)
    {
      return Encoding.UTF8.GetString(data.ReadBytes(data.ReadInt32()));
    }
  }

  public class Connector {
    private TcpListener mListener;
    private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();

    public string ProtocolChksum { get; private set; }

    public void SetProtocolChksum(string chksum)
    {
      ProtocolChksum = chksum;
    }

    // The same port for a module on every host, outside the range of ports the system hands out.
    private static int PortOf(string module)
    {
      return 20000 + module.Aggregate(0, (hash, c) => (hash * 31 + c) % 12000);
    }

    public void RegisterServerImpl(string module, bool allowRemote, Type type, object instance, Func<object, int, ConnectionHandler, IStub> makeStub, List<string> modules)
    {
      var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, PortOf(module));
      listener.Start();
      mListener = listener;
      new Thread(() => {
        try {
          while (true) {
            var ch = new ConnectionHandler(listener.AcceptTcpClient(), true, modules);
            lock (mConnections) {
              mConnections.RemoveAll(c => !c.IsConnected);
              mConnections.Add(ch);
            }
            new Thread(() => ch.Serve(makeStub(instance, 0, ch))) { IsBackground = true }.Start();
          }
        }
        catch (Exception e) when (e is SocketException || e is InvalidOperationException) {
          // The listener was stopped.
        }
      }) { IsBackground = true }.Start();
    }

    public void UnregisterServerImpl()
    {
      mListener.Stop();
      lock (mConnections) {
        mConnections.ForEach(c => c.Close());
        mConnections.Clear();
      }
    }

    public ConnectionHandler ConnectImpl(string module, string host, List<string> modules)
    {
      return new ConnectionHandler(new TcpClient(host ?? "localhost", PortOf(module)), false, modules);
    }

    public void DisconnectImpl(ConnectionHandler ch)
    {
      ch.Close();
    }
  }

  public class ConnectionHandler {
    private readonly TcpClient mClient;
    private readonly BinaryReader mReader;
    private readonly BinaryWriter mWriter;
    private readonly List<string> mModules;
    private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
    // Held weakly, so that a dropped proxy is finalized; Replaced counts dropped proxies still to remove themselves.
    private readonly Dictionary<int, (WeakReference<IProxy> Proxy, int Replaced)> mProxies = new Dictionary<int, (WeakReference<IProxy> Proxy, int Replaced)>();
    private int mLastStubId;

    internal ConnectionHandler(TcpClient client, bool isServer, List<string> modules)
    {
      mClient = client;
      mReader = new BinaryReader(client.GetStream());
      mWriter = new BinaryWriter(client.GetStream());
      mModules = modules;
      IsServer = isServer;
      IsConnected = true;
    }

    public bool IsServer { get; }
    public bool IsConnected { get; private set; }

    public ByteStream Allocate(int size)
    {
      return new ByteStream(new MemoryStream(size));
    }

    public void Free(ByteStream data)
    {
      // Nothing to give back: a stream is memory that the collector frees.
    }

    public ByteStream Send(ByteStream data, bool wait)
    {
      lock (mWriter) {
        try {
          Write(data);
          var answer = Read();
          return wait ? answer : null;
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
          Close();
          return null;
        }
      }
    }

    internal void Serve(IStub connectStub)
    {
      try {
        while (true) {
          var data = Read();
          var stubId = data.Reader.ReadInt32();
          Write((stubId == 0 ? connectStub : GetStub(stubId)).Receive(data, this));
        }
      }
      catch (Exception) {
        // The client went away, or a call failed: this connection ends, the server goes on.
      }
      Close();
    }

    private ByteStream Read()
    {
      return new ByteStream(new MemoryStream(mReader.ReadBytes(mReader.ReadInt32())));
    }

    private void Write(ByteStream data)
    {
      var bytes = data.ToArray();
      mWriter.Write(bytes.Length);
      mWriter.Write(bytes);
      mWriter.Flush();
    }

    internal void Close()
    {
      IsConnected = false;
      mClient.Close();
    }

    public byte GetModuleId(string module)
    {
      return (byte)mModules.IndexOf(module);
    }

    public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> makeStub)
    {
      var stub = mStubs.Values.FirstOrDefault(s => s.Key == key);
      if (stub != null) {
        stub.IncreaseReferenceCount();
        return stub;
      }
      stub = makeStub(key, ++mLastStubId, this);
      mStubs[stub.Id] = stub;
      return stub;
    }

    public IStub GetStub(int id)
    {
      return mStubs.GetValueOrDefault(id);
    }

    public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
    {
      if (stub.DecreaseReferenceCount(amount) == 0) {
        mStubs.Remove(stub.Id);
      }
    }

    public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> makeProxy)
    {
      lock (mProxies) {
        var replaced = 0;
        if (mProxies.TryGetValue(stubId, out var entry)) {
          if (entry.Proxy.TryGetTarget(out var live)) {
            live.IncreaseReferenceCount();
            return live;
          }
          replaced = entry.Replaced + 1;
        }
        var proxy = makeProxy(stubId, this);
        mProxies[stubId] = (new WeakReference<IProxy>(proxy), replaced);
        return proxy;
      }
    }

    public void RemoveProxy(int stubId)
    {
      lock (mProxies) {
        if (mProxies.TryGetValue(stubId, out var entry) && entry.Replaced > 0) {
          mProxies[stubId] = (entry.Proxy, entry.Replaced - 1); // a dropped proxy's release: its newer one stays
        }
        else {
          mProxies.Remove(stubId);
        }
      }
    }
  }
}
