// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Dus): only what the logi module calls.
namespace Ixvera.Proglibs.Dus {
  using System;
  /// <summary>
  /// The runtime's checks: a failed one throws with its message.
  /// </summary>
  public static class Dus {
    public static void Assert(bool condition, string message) {
      if (!condition) {
        Fatal(message);
      }
    }
    public static void Fatal(string message) {
      throw new InvalidOperationException(message);
    }
  }
}
