// Stand-in for the maker's generated module Ixvera.IFace.Devicecontrol, which no registry serves:
// DMMITRAY uses none of its interfaces, so its brokers have no member.
namespace Ixvera.IFace.Devicecontrol {
  public interface IInterfaceBrokers {
  }
}
