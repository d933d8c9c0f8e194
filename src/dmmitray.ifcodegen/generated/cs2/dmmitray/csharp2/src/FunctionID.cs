/*
 * Numbers the three remote calls a stub dispatches on: connect, reference release, and Get.
 */
namespace Ixvera.IFace.Dmmitray {
  public enum FunctionID : int {
    SERVER__CONNECT = 0,
    SERVER__REMOVE_REF = 1,
    SERVER_GET = 2
  }
}
