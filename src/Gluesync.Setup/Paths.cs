/*
 * Computes every folder and file location the setup code uses, reading environment variables and
 * known Windows folders again on each access, so nothing is cached. The installer root holds the
 * logs, cache, status and state files, and RootOverride replaces it whenever it is non-null. Utc
 * gives the round-trip timestamps that are written into state and status records.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Gluesync.Setup {
  /// <summary>Installer folder locations. RootOverride, when set, replaces the ProgramData installer root.</summary>
  public static class Paths {
    public static string RootOverride;
    public static string ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
    /// <summary>
    /// ProgramW6432 is preferred so that a 32-bit process still gets the 64-bit Program Files
    /// folder; when it is unset or empty, the special-folder value is used.
    /// </summary>
    public static string ProgramFiles { get { string w = Environment.GetEnvironmentVariable("ProgramW6432"); return !string.IsNullOrEmpty(w) ? w : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } }
    public static string SystemRoot { get { return Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows"; } }
    public static string System32 { get { return Path.Combine(SystemRoot, "System32"); } }
    public static string GsRoot { get { return RootOverride ?? Path.Combine(ProgramData, @"CALVEBEX\Gluesync\Installer"); } }
    public static string LogDir { get { return Path.Combine(GsRoot, "logs"); } }
    public static string StatusPath { get { return Path.Combine(GsRoot, "status.json"); } }
    public static string StatePath { get { return Path.Combine(GsRoot, "state.json"); } }
    public static string CacheDir { get { return Path.Combine(GsRoot, "cache"); } }
    public static string SupportLogDir { get { return @"C:\GluesyncSupport\Logs"; } }
    public static string LaunchLog { get { return Path.Combine(SupportLogDir, "launch-platform.log"); } }
    public static string DefaultInstallFolder { get { return Path.Combine(ProgramFiles, "Gluesync"); } }
    public static string DockerDir { get { return Path.Combine(ProgramFiles, "Docker"); } }
    public static string Log(string name) { return Path.Combine(LogDir, name); }
    public static void EnsureDirs() { Directory.CreateDirectory(GsRoot); Directory.CreateDirectory(LogDir); }

    /// <summary>Normalizes "X:\." / trailing separators / relative paths to the canonical folder path;
    /// a blank value means the default install folder.</summary>
    public static string NormalizeFolder(string f) {
      // Example: the input ' "D:\Apps\." ' is trimmed to D:\Apps\., loses its final dot, stays
      // D:\Apps\ after GetFullPath, and ends as D:\Apps. An exception from GetFullPath is
      // swallowed and the trimmed text is kept.
      if (string.IsNullOrWhiteSpace(f)) return DefaultInstallFolder;
      f = f.Trim().Trim('"').Trim();
      if (f.EndsWith(@"\.") || f.EndsWith("/.")) f = f.Substring(0, f.Length - 1);
      if (Path.DirectorySeparatorChar == '\\') { try { f = Path.GetFullPath(f); } catch { } }
      while (f.Length > 3 && (f.EndsWith(@"\") || f.EndsWith("/"))) f = f.Substring(0, f.Length - 1);
      return f;
    }
  }

  public static class Utc {
    public static string Now() { return DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture); }
  }
}
