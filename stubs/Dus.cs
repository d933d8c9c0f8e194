// Stand-in for the maker's diagnostics Ixvera.Proglibs.Dus, which no registry serves:
// only what the DMMITRAY code calls. A failed check throws.
using System;

namespace Ixvera.Proglibs.Dus {
  public static class Dus {
    public static void Assert(bool condition, string message)
    {
      if (!condition) {
        throw new InvalidOperationException(message);
      }
    }

    public static void Fatal(string message)
    {
      throw new InvalidOperationException(message);
    }
  }
}
