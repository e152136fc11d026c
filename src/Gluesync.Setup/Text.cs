using System;
using System.Net;

namespace Gluesync.Setup {
  // Normalised kit ids, install ids and on/off switches.
  public static class Text {
    private static readonly string[] On = { "1", "true", "yes", "on" };
    private static readonly string[] Off = { "0", "false", "no", "off" };

    public static string NormalizeKitId(string kitId) { return (kitId ?? "").Trim().ToLowerInvariant(); }
    public static string NewInstallId() { return Guid.NewGuid().ToString("D"); }

    public static bool IsInstallId(string s) {
      Guid g;
      return s != null && Guid.TryParseExact(s, "D", out g);
    }

    public static bool FlagOn(string s) { return Array.IndexOf(On, (s ?? "").Trim().ToLowerInvariant()) >= 0; }
    public static bool FlagOff(string s) { return Array.IndexOf(Off, (s ?? "").Trim().ToLowerInvariant()) >= 0; }
  }

  public static class Net {
    public static void EnableTls12() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
  }
}
