using System;

namespace Gluesync.Setup {
  // PLACEHOLDER signatures (to be written for real).
  public static class Launch {
    public static int Run(string installFolder, bool echo, Logger caller) { throw new NotImplementedException(); }
  }
}
