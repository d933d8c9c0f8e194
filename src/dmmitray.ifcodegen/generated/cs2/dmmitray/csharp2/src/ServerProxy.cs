using Ixvera.IFace.Dmmi;
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;
using System;

namespace Ixvera.IFace.Dmmitray {
  /// <summary>
  /// Each call sends a blocking request to the remote stub identified by StubId.
  /// </summary>
  class ServerProxy : IServer, IProxy {
    /// <summary>
    /// Starts at 1 for the reference that created the proxy, and the whole count is returned in one
    /// REMOVE_REF.
    /// </summary>
    private int mReferenceCount = 1;
    private bool mDisposed = false;

    internal ServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
    {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;

      // Looked up once here and then sent with every request.
      mModuleId = mConnectionHandler.GetModuleId("dmmitray");
    }

    /// <summary>
    /// Hands the references back only if ReleaseReferences was never called.
    /// </summary>
    ~ServerProxy()
    {
      try {
        if (!mDisposed) {
          ReleaseReferences();
        }
      }
      catch (Exception) {
        // Throwing exceptions in a finalizer can cause the process to exit. Since we are
        // likely to be disconnected at this point, swallow exceptions here.
      }
    }

    public int StubId { get; }

    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    private byte mModuleId;

    public void ReleaseReferences()
    {
      // Set first so that the finalizer does not release a second time.
      mDisposed = true;
      if (mConnectionHandler.IsConnected) { // If connection is lost by server we cant send anything not even this message
        var toSend = mConnectionHandler.Allocate(4 + 1 + 4 + 4); // StubId, ModuleId, FunctionId, ReferenceCount
        IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);    // stub id
        ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler); // method flags
        IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVER__REMOVE_REF, mConnectionHandler);   // method id
        IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);   // ref count
        var toReceive = mConnectionHandler.Send(toSend, true);
        mConnectionHandler.Free(toReceive);
      }
      // The proxy is dropped locally even when the remove message could not be sent.
      mConnectionHandler.RemoveProxy(StubId);
    }

    public void IncreaseReferenceCount() {
      // Locked because references may be added from several threads.
      lock (this) {
        ++mReferenceCount;
      }
    }
    public ConnectionHandler GetConnectionHandler()
    {
      return mConnectionHandler;
    }
    public Ixvera.IFace.Dmmi.ITrayServer Get()
    {
      var toSend = mConnectionHandler.Allocate(4 + 1 + 4); // StubId, ModuleId, FunctionId
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler); // stub id
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler); // method flags
      IntMarshaller.Encode(toSend.Writer, (int) FunctionID.SERVER_GET, mConnectionHandler); // method id
      var toReceive = mConnectionHandler.Send(toSend, true);
      // Get cannot return anything without a reply.
      Dus.Assert(toReceive != null, "The connection was lost unexpectedly during method call but 'Server.Get' has a return value or out params!");

      var trayServer = Ixvera.IFace.Dmmi.TrayServerMarshaller.Decode(toReceive.Reader, mConnectionHandler, mBrokers);
      mConnectionHandler.Free(toReceive);
      // Keeps the proxy reachable until the reply is decoded, so the finalizer cannot release the
      // stub mid-call.
      GC.KeepAlive(this);
      return trayServer;
    }
  }
}
