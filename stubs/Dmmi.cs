// Stand-in for the maker's generated module Ixvera.IFace.Dmmi, which no registry serves: only what
// DMMITRAY calls. ITrayServer has no members, since DMMITRAY calls none; a tray server travels as the
// id of its stub, as DMMITRAY's own marshaller carries an IServer.
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Dmmi {
  public interface ITrayServer {
  }

  public interface IInterfaceBrokers {
    InterfaceBroker Dmmi { get; }
  }

  public class InterfaceBroker {
    public virtual IProxy MakeTrayServerProxy(int id, ConnectionHandler ch)
    {
      return new TrayServerProxy(id);
    }

    public virtual IStub MakeTrayServerStub(object key, int id, ConnectionHandler ch)
    {
      return new TrayServerStub(key, id);
    }
  }

  public static class TrayServerMarshaller {
    public static int SizeOf(ITrayServer value)
    {
      return 4;
    }

    // Only a server sends a tray server here: the id of its stub.
    public static void Encode(BinaryWriter toSend, ITrayServer trayServer, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      var stub = ch.GetOrCreateStub(trayServer, typeof(ITrayServer), (key, id, handler) => brokers.Dmmi.MakeTrayServerStub(key, id, handler));
      toSend.Write(stub.Id);
    }

    // Only a client receives one here: a proxy for that stub.
    public static ITrayServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return ch.GetOrCreateProxy(data.ReadInt32(), (proxyId, handler) => brokers.Dmmi.MakeTrayServerProxy(proxyId, handler)) as ITrayServer;
    }
  }

  class TrayServerProxy : ITrayServer, IProxy {
    private int mReferenceCount = 1;

    internal TrayServerProxy(int stubId)
    {
      StubId = stubId;
    }

    public int StubId { get; }

    public void IncreaseReferenceCount()
    {
      lock (this) {
        ++mReferenceCount;
      }
    }
  }

  class TrayServerStub : IStub {
    private int mReferenceCount = 1;

    internal TrayServerStub(object key, int id)
    {
      Key = key;
      Id = id;
    }

    public int Id { get; }
    public object Key { get; }

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
      Dus.Fatal("Unsupported method on a tray server");
      return null;
    }

    public void IncreaseReferenceCount()
    {
      ++mReferenceCount;
    }

    public int DecreaseReferenceCount(int amount)
    {
      mReferenceCount -= amount;
      return mReferenceCount;
    }
  }
}
