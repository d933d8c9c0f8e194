/*
 * Server side of IServer: Receive gets each incoming message, reads the method flags and function
 * id, and dispatches on the id. Connect replies with a reference to the wrapped instance followed
 * by the server version. Get calls the instance and encodes the tray server it returns. Remove-ref
 * hands the client's count to the connection handler instead of changing the count here. Each
 * branch frees the request before or while building the reply, and an unknown id goes to
 * Dus.Fatal.
 */
using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Dmmitray {
  class ServerStub : IStub {
    /// <summary>
    /// Starts at 1, like a ServerProxy's count, which is the value a proxy sends when it releases.
    /// </summary>
    private int mReferenceCount = 1;
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;

    private const string SERVER_VERSION = "18.0.0";

    internal ServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
    {
      mModuleId = ch.GetModuleId("dmmitray");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;
      Instance = instance;
    }

    internal IServer Instance { get; }
    public int Id { get; }
    public object Key { get; }

    public bool LogCall(int methodId)
    {
      return true;
    }

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
      ByteStream toSend = null;

      // MethodId, Stubid and MethodFlags
      var methodFlags = ByteMarshaller.Decode(data.Reader, ch);             // method flags
      var functionId = IntMarshaller.Decode(data.Reader, ch);                // function id
      // The cast is unchecked: any int converts, and values other than the three ids reach the
      // default branch.
      var id = (FunctionID)functionId;

      switch(id) {
        case FunctionID.SERVER__CONNECT: {
          // Calculate required size
          var size = 0;
          // The size is 4 bytes for the stub id plus whatever the string marshaller needs for
          // "18.0.0".
          size += ServerMarshaller.SizeOf(Instance);
          size += StringMarshaller.SizeOf(SERVER_VERSION);

          // Copy to output
          toSend = ch.Allocate(size);
          // The request is freed only after the reply buffer has been allocated; nothing more is
          // read from it.
          ch.Free(data);
          ServerMarshaller.Encode(toSend.Writer, Instance, ch, mBrokers);
          StringMarshaller.Encode(toSend.Writer, SERVER_VERSION, ch);
        break;}
        case FunctionID.SERVER__REMOVE_REF: {
          // This is the proxy's reference count at release, so one message can remove several
          // references at once.
          var amount = IntMarshaller.Decode(data.Reader, ch);       // amount
          DecreaseReferenceCountLocked(amount);

          toSend = ch.Allocate(0);
          ch.Free(data);
        break;}
        case FunctionID.SERVER_GET: {
          // Method or function with return value.

          // Call the function
          // Get input variables. Note that we have to be careful to free our shared memory at some point!

            ch.Free(data);
            // The request can be freed before the call because Get takes no arguments.
            var trayServer = Instance.Get(); // Return value

          // Calculate required size
          var size = 0;
          size += Ixvera.IFace.Dmmi.TrayServerMarshaller.SizeOf(trayServer); // StubId

          // Encode to output
          toSend = ch.Allocate(size);
          Ixvera.IFace.Dmmi.TrayServerMarshaller.Encode(toSend.Writer, trayServer, ch, mBrokers);
        break;}
        default:
          // Unknown ids stop here, so toSend stays null if Fatal returns.
          Dus.Fatal("Unsupported method: " + functionId);
          break;
      }

      return toSend;
    }

    public void IncreaseReferenceCount()
    {
      ++mReferenceCount;
    }

    public int DecreaseReferenceCount(int amount)
    {
      mReferenceCount -= amount;
      // Example: a count of 2 less an amount of 2 gives 0, which is returned to the caller. An
      // amount of 3 would give -1 and fail the assertion.
      Dus.Assert(mReferenceCount >= 0, "Negative reference count");
      return mReferenceCount;
    }

    private void DecreaseReferenceCountLocked(int val)
    {
      // The decrease goes through the connection handler together with the interface type, rather
      // than calling DecreaseReferenceCount directly.
      mConnection.DecreaseStubReferenceCount(this, val, typeof(IServer));
    }
  }
}
