/*
 * Lets a process register a local IServer for remote callers, and lets clients connect to one,
 * through a single static connector. Registering sets the protocol checksum and hands the base
 * class a stub factory. Connecting sends a zeroed header, then decodes the server reference and
 * the version string from the reply. Overloads without a brokers argument build a new
 * InterfaceBrokers, those without a host pass null, and those without allowRemote pass false.
 */
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

internal struct Defines
{
  public const string ModuleName = "DMMITRAY";
}

namespace Ixvera.IFace.Dmmitray {
  // Connector code

  public class ServerConnector : Connector
  {
    private static ServerConnector sInstance = new ServerConnector();
    private const string CLIENT_VERSION = "18.0.0";

    public static void RegisterServer(IServer instance)
    {
      RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
    }

    public static void RegisterServer(IServer instance, bool allowRemote)
    {
      RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
    }

    public static void RegisterServerUsingBrokers(IServer instance, IInterfaceBrokers brokers)
    {
      RegisterServerUsingBrokers(instance, false, brokers);
    }

    public static void RegisterServerUsingBrokers(IServer instance, bool allowRemote, IInterfaceBrokers brokers)
    {
      // Set on every registration, before RegisterServerImpl runs.
      sInstance.SetProtocolChksum("4A02AC22460C4363508F6748DD268585");
      // The factory captures both brokers and instance, so every stub created for a connection
      // wraps this same instance. The list names this module and the two it builds on.
      sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IServer), instance, (key, id, ch) => brokers.Dmmitray.MakeServerStub(key, id, ch, brokers, instance), new List<string>{"dmmitray", "dmmi", "devicecontrol"});
    }

    public static void UnregisterServer()
    {
      sInstance.UnregisterServerImpl();
    }

    public static IServer Connect()
    {
      return ConnectUsingBrokers(null, new InterfaceBrokers());
    }

    public static IServer Connect(string host)
    {
      return ConnectUsingBrokers(host, new InterfaceBrokers());
    }

    public static IServer ConnectUsingBrokers(IInterfaceBrokers brokers)
    {
      return ConnectUsingBrokers(null, brokers);
    }

    public static IServer ConnectUsingBrokers(string host, IInterfaceBrokers brokers)
    {
      var ch = sInstance.ConnectImpl(Defines.ModuleName, host, new List<string>{"dmmitray", "dmmi", "devicecontrol"});

      // Send basic details. Segment type, method flags.
      var req = ch.Allocate(4 + 1 + 4);
      // The three fields are laid out like a proxy call (int, byte, int). ServerStub.Receive reads
      // the byte and then the last int as the function id, and 0 there is SERVER__CONNECT.
      IntMarshaller.Encode(req.Writer, 0, ch); // Segment type
      ByteMarshaller.Encode(req.Writer, 0, ch); // Method flags
      IntMarshaller.Encode(req.Writer, 0, ch); // Stub none

      // send it
      var res = ch.Send(req, true);

      // The response had different format
      var ret = ServerMarshaller.Decode(res.Reader, ch, brokers);
      var version = StringMarshaller.Decode(res.Reader, ch);
      ch.Free(res);

      // This is compared with the SERVER_VERSION constant that ServerStub sends in its connect
      // reply, so both constants must change together.
      Dus.Assert(version == CLIENT_VERSION, "Server version differs from client version ("+version+" != "+CLIENT_VERSION+")");

      return ret;
    }

    public static void Disconnect(IServer connectorProxy)
    {
      // The argument must be a ServerProxy returned by Connect, since its connection handler is
      // what gets passed to DisconnectImpl.
      sInstance.DisconnectImpl((connectorProxy as ServerProxy).GetConnectionHandler());
    }
  }
}
