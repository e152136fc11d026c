using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gluesync.Setup.Tests {
  // A scratch Windows host for one test: a copy of stubs/Windows (SystemRoot), a Program Files
  // folder (ProgramW6432), a registry folder (MONO_REGISTRY_PATH) and status/state under Root.
  public sealed class ScratchHost : IDisposable {
    public static readonly string Repo = FindRepo();
    static readonly string Registry = Path.Combine(Path.GetTempPath(), "gs-registry-" + Guid.NewGuid().ToString("N"));
    public readonly string Root = Path.Combine(Path.GetTempPath(), "gs-host-" + Guid.NewGuid().ToString("N"));
    public string SystemRoot { get { return Path.Combine(Root, "Windows"); } }
    public string ProgramFiles { get { return Path.Combine(Root, "Program Files"); } }
    public string GsRoot { get { return Path.Combine(Root, "gs"); } }

    public ScratchHost() {
      string windows = Path.Combine(Repo, "stubs", "Windows");
      Directory.CreateDirectory(SystemRoot);
      if (Directory.Exists(windows)) Kit.CopyContents(windows, SystemRoot);
      Directory.CreateDirectory(ProgramFiles);
      Environment.SetEnvironmentVariable("SystemRoot", SystemRoot);
      Environment.SetEnvironmentVariable("ProgramW6432", ProgramFiles);
      // Mono reads its registry folder once per process: one for the whole run.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
      Environment.SetEnvironmentVariable("GLUESYNC_PREFLIGHT_SKIP_NETWORK", "1");
      // Install events go to a closed port on this machine unless a test listens.
      Environment.SetEnvironmentVariable("GLUESYNC_TELEMETRY_URL", "http://127.0.0.1:9/telemetry");
      Paths.RootOverride = GsRoot;
    }

    public void Dispose() {
      Paths.RootOverride = null;
      try { Directory.Delete(Root, true); } catch { }
    }

    static string FindRepo() {
      string d = AppDomain.CurrentDomain.BaseDirectory;
      while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
      return d;
    }
  }
}
