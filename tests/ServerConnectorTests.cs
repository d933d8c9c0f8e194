/*
 * Tests ServerConnector end to end over real local connections: registering and unregistering,
 * connecting and disconnecting, how Get's results map to proxies, a dropped proxy releasing its
 * server stub, and a failing call ending only its own connection. Each test registers a Server,
 * and Dispose unregisters it after every test so that the next test can listen on the module's
 * port again.
 */
using Ixvera.IFace.Dmmi;
using Ixvera.Proglibs.Ipc2;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

namespace Ixvera.IFace.Dmmitray.Tests {
  // All through one module's port, so the tests of this class run one after another.
  public class ServerConnectorTests : IDisposable {
    class TrayServer : ITrayServer {
    }

    class Server : IServer {
      public ITrayServer Tray = new TrayServer();
      public int Calls;

      public ITrayServer Get()
      {
        ++Calls;
        return Tray ?? throw new InvalidOperationException("No tray server");
      }
    }

    /// <summary>
    /// Keeps the ConnectionHandler that the server side passes to MakeServerStub, so that a test
    /// can look up that connection's stubs by id.
    /// </summary>
    class RecordingBroker : InterfaceBroker {
      public ConnectionHandler Connection;

      public override IStub MakeServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
      {
        Connection = ch;
        return base.MakeServerStub(key, id, ch, brokers, instance);
      }
    }

    class Brokers : IInterfaceBrokers {
      public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; } = new Ixvera.IFace.Dmmi.InterfaceBroker();
      public InterfaceBroker Dmmitray { get; } = new RecordingBroker();
    }

    public void Dispose()
    {
      ServerConnector.UnregisterServer();
    }

    [Fact]
    public void RegisteredServerIsServedUntilUnregistered()
    {
      ServerConnector.RegisterServer(new Server());
      ServerConnector.Disconnect(ServerConnector.Connect());
      ServerConnector.UnregisterServer();
      Assert.Throws<SocketException>(() => ServerConnector.Connect());
    }

    [Fact]
    public void ConnectToHostGivesAProxyUntilDisconnected()
    {
      ServerConnector.RegisterServer(new Server(), true);
      var server = ServerConnector.Connect("localhost");
      Assert.IsType<ServerProxy>(server);
      ServerConnector.Disconnect(server);
      var e = Assert.Throws<InvalidOperationException>(() => server.Get());
      Assert.Contains("connection was lost", e.Message);
    }

    [Fact]
    public void GetGivesOneProxyForEachTrayServer()
    {
      var server = new Server();
      ServerConnector.RegisterServer(server);
      var client = ServerConnector.Connect();
      var first = client.Get();
      Assert.IsAssignableFrom<IProxy>(first);
      Assert.Same(first, client.Get());
      server.Tray = new TrayServer();
      Assert.NotSame(first, client.Get());
      // The server received all three calls, from the first Get, the Same check and the NotSame
      // check, so no client-side Get was answered without a server call.
      Assert.Equal(3, server.Calls);
      ServerConnector.Disconnect(client);
    }

    [Fact]
    public void DroppedProxyReleasesItsServerStub()
    {
      var brokers = new Brokers();
      ServerConnector.RegisterServerUsingBrokers(new Server(), brokers);
      var client = ConnectAndDrop(brokers, out var stubId);
      // Collecting and then waiting for finalizers lets the dropped proxy be finalized before its
      // stub is looked up.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      Assert.Null(((RecordingBroker)brokers.Dmmitray).Connection.GetStub(stubId));
      // Keeps the client connection reachable until the check, so that only the proxy has been
      // dropped.
      GC.KeepAlive(client);
    }

    // Drops the proxy but hands back its connection, which the caller still holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ConnectionHandler ConnectAndDrop(Brokers brokers, out int stubId)
    {
      // This method is not inlined, so the proxy is held only in its frame and becomes unreachable
      // once the method returns.
      var proxy = (ServerProxy)ServerConnector.ConnectUsingBrokers(brokers);
      stubId = proxy.StubId;
      Assert.NotNull(((RecordingBroker)brokers.Dmmitray).Connection.GetStub(stubId));
      return proxy.GetConnectionHandler();
    }

    [Fact]
    public void FailedCallEndsOnlyItsConnection()
    {
      // A null tray makes Get throw on the server, and the client sees its connection lost. After
      // the tray is restored, a new connection still gets an answer.
      var server = new Server { Tray = null };
      ServerConnector.RegisterServer(server);
      var e = Assert.Throws<InvalidOperationException>(() => ServerConnector.Connect().Get());
      Assert.Contains("connection was lost", e.Message);
      server.Tray = new TrayServer();
      Assert.NotNull(ServerConnector.Connect().Get());
    }
  }
}
