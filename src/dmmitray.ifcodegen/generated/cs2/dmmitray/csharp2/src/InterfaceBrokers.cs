/*
 * Default broker set. Each constructor call creates a new Dmmi broker and a new Dmmitray broker.
 * Connector overloads that take no brokers argument build a new instance of this class.
 */
namespace Ixvera.IFace.Dmmitray {
  public class InterfaceBrokers : IInterfaceBrokers, Ixvera.IFace.Dmmi.IInterfaceBrokers, Ixvera.IFace.Devicecontrol.IInterfaceBrokers {
    public InterfaceBrokers()
    {
      Dmmi = new Ixvera.IFace.Dmmi.InterfaceBroker();
      Dmmitray = new InterfaceBroker();
    }

    public Ixvera.IFace.Dmmi.InterfaceBroker Dmmi { get; }
    public InterfaceBroker Dmmitray { get; }
  }
}
