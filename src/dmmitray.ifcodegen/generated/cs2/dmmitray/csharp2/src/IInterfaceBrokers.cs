/*
 * Combines the broker sets of two other interface modules and adds this module's own broker.
 */
namespace Ixvera.IFace.Dmmitray {
  public interface IInterfaceBrokers : Ixvera.IFace.Dmmi.IInterfaceBrokers, Ixvera.IFace.Devicecontrol.IInterfaceBrokers {
    InterfaceBroker Dmmitray { get; }
  }
}
