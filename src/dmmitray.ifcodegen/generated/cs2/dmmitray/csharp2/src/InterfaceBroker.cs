/*
 * Factory that the connector and the marshallers use to build this interface's proxies and stubs,
 * and to reach the local object behind a stub. Its methods are virtual, so a derived broker can
 * supply other proxy or stub types.
 */
namespace Ixvera.IFace.Dmmitray
{
  public class InterfaceBroker
  {
    public virtual Ixvera.Proglibs.Ipc2.IProxy MakeServerProxy(int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return new ServerProxy(id, ch, brokers);
    }

    public virtual Ixvera.Proglibs.Ipc2.IStub MakeServerStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IServer instance)
    {
      return new ServerStub(key, id, ch, brokers, instance);
    }

    public virtual IServer GetServerInstance(Ixvera.Proglibs.Ipc2.IStub stub)
    {
      return (stub as ServerStub).Instance;
    }

  }

}
