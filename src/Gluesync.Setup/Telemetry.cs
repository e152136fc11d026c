using System;

namespace Gluesync.Setup {
  // PLACEHOLDER signatures (to be written for real).
  public static class Telemetry {
    public static TelemetryResult MsiFailure(string tel, string detail, string kitId, Logger log) { throw new NotImplementedException(); }
    public static TelemetryResult MsiSuccess(string mode, Logger log) { throw new NotImplementedException(); }
  }
}
