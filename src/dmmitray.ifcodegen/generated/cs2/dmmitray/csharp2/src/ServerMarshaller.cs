using Ixvera.Proglibs.Ipc2;
using System.IO;

namespace Ixvera.IFace.Dmmitray {
  public static class ServerMarshaller {
    public static int SizeOf(IServer value)
    {
      // The value is always a four-byte stub id, on both client and server.
      return 4;
    }

    public static void Encode(BinaryWriter toSend, IServer server, ConnectionHandler ch, IInterfaceBrokers brokers) {
      // The client sends the existing proxy's stub id, and only the server side creates stubs.
      if (!ch.IsServer) {
        // we're in the client so send the proxy's stub id.
        var proxy = server as IProxy;
        toSend.Write (proxy.StubId);
        return;
      }
      // create a stub if it doesnt existing, return it.
      var stub = ch.GetOrCreateStub(server, typeof (IServer), (key, id, handler) => brokers.Dmmitray.MakeServerStub(key, id, handler, brokers, server));
      // Reusing an existing stub keeps a single id per server object on this connection.
      toSend.Write(stub.Id);
    }
    public static IServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
      IServer ret = null;
      var stubId = data.ReadInt32();
      // On the client the id names the peer's stub, and on the server it names one of our own
      // stubs.
      if (!ch.IsServer) {
        // we're in the client so return a proxy.
        ret = ch.GetOrCreateProxy(stubId, (proxyId, connectionHandler) => brokers.Dmmitray.MakeServerProxy(proxyId, connectionHandler, brokers)) as IServer;
      }
      else {
        // The message is for us. Return the 'real' object.
        var stub = ch.GetStub (stubId);
        ret = brokers.Dmmitray.GetServerInstance(stub);
      }

      return ret;
    }
  }
}
