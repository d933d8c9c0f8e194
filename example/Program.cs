/*
 * Runs as a DMMITRAY server or client, depending on its arguments. As a server it registers a
 * Server whose Get always hands back one shared TrayServer, then unregisters when Enter is
 * pressed. As a client it connects, to an optional host, calls Get twice and reports whether both
 * calls gave one proxy. It exits 0 on success, 1 on a socket error and 2 on bad arguments.
 */
using Ixvera.IFace.Dmmi;
using Ixvera.IFace.Dmmitray;
using Ixvera.Proglibs.Ipc2;
using System;
using System.Net.Sockets;

class TrayServer : ITrayServer {
}

class Server : IServer {
  private readonly ITrayServer mTrayServer = new TrayServer();

  public ITrayServer Get()
  {
    Console.WriteLine("Get() called");
    return mTrayServer;
  }
}

static class Program {
  static int Main(string[] args)
  {
    if (args.Length == 1 && args[0] == "server") {
      ServerConnector.RegisterServer(new Server(), true);
      Console.WriteLine("DMMITRAY server registered; press Enter to stop");
      Console.ReadLine();
      ServerConnector.UnregisterServer();
      return 0;
    }
    if (args.Length >= 1 && args.Length <= 2 && args[0] == "client") {
      try {
        var server = args.Length == 2 ? ServerConnector.Connect(args[1]) : ServerConnector.Connect();
        var first = server.Get();
        var second = server.Get();
        Console.WriteLine("first: tray server proxy, stub id " + ((IProxy)first).StubId);
        Console.WriteLine("second: tray server proxy, stub id " + ((IProxy)second).StubId);
        // Proxies are compared by reference, so this shows whether the client reused one proxy
        // object for the tray server.
        Console.WriteLine(first == second ? "the same proxy" : "two proxies");
        ServerConnector.Disconnect(server);
        return 0;
      }
      catch (SocketException e) {
        Console.Error.WriteLine("Cannot connect: " + e.Message);
        return 1;
      }
    }
    Console.Error.WriteLine("usage: server | client [host]");
    return 2;
  }
}
