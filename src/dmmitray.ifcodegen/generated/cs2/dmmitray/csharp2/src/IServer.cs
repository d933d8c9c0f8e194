/*
 * Remote-callable server whose single call hands back a tray server.
 */
using Ixvera.IFace.Dmmi;

namespace Ixvera.IFace.Dmmitray {
  public interface IServer {
    ITrayServer Get();
  }
}
