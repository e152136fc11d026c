using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gluesync.Setup.Tests {
  // A scratch Windows host for one test: a copy of stubs/Windows (SystemRoot), a Program Files
  // folder (ProgramW6432), a registry folder (MONO_REGISTRY_PATH) and status/state under Root.
  // The download mirror of stubs/mirror.sh is built once per run and copied into each host.
  public sealed class ScratchHost : IDisposable {
    /// <summary>
    /// Static initializers run in textual order, so Repo must stay above Mirror, whose BuildMirror
    /// reads it.
    /// </summary>
    public static readonly string Repo = FindRepo();
    static readonly string Registry = Path.Combine(Path.GetTempPath(), "gs-registry-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Built once per run because the script is slow; each host gets its own copy, so tests can
    /// change downloads freely.
    /// </summary>
    static readonly string Mirror = BuildMirror();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "gs-host-" + Guid.NewGuid().ToString("N"));
    public string SystemRoot { get { return Path.Combine(Root, "Windows"); } }
    public string ProgramFiles { get { return Path.Combine(Root, "Program Files"); } }
    public string GsRoot { get { return Path.Combine(Root, "gs"); } }

    public ScratchHost() {
      string windows = Path.Combine(Repo, "stubs", "Windows");
      Directory.CreateDirectory(SystemRoot);
      // The stub Windows tree is optional; without it SystemRoot starts empty.
      if (Directory.Exists(windows)) Kit.CopyContents(windows, SystemRoot);
      Kit.CopyContents(Mirror, Path.Combine(SystemRoot, "downloads"));
      Directory.CreateDirectory(ProgramFiles);
      Environment.SetEnvironmentVariable("SystemRoot", SystemRoot);
      Environment.SetEnvironmentVariable("ProgramW6432", ProgramFiles);
      // Mono reads its registry folder once per process: one for the whole run.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
      Environment.SetEnvironmentVariable("GLUESYNC_PREFLIGHT_SKIP_NETWORK", "1");
      // Install events go to a closed port on this machine unless a test listens.
      Environment.SetEnvironmentVariable("GLUESYNC_TELEMETRY_URL", "http://127.0.0.1:9/telemetry");
      // Paths.RootOverride and these variables are process-wide, which is why the assembly turns
      // off test parallelization.
      Paths.RootOverride = GsRoot;
    }

    public void Dispose() {
      Paths.RootOverride = null;
      // Leftover files must not fail a test, so delete errors are ignored.
      try { Directory.Delete(Root, true); } catch { }
    }

    static string BuildMirror() {
      string d = Path.Combine(Path.GetTempPath(), "gs-mirror-" + Guid.NewGuid().ToString("N"));
      // Two-minute timeout for building the mirror.
      ProcResult r = Proc.Run("bash", Proc.Join(Path.Combine(Repo, "stubs", "mirror.sh"), d), 120000, null, "", false, null, null);
      if (r.ExitCode != 0) throw new InvalidOperationException("stubs/mirror.sh failed: " + r.OutText);
      return d;
    }

    static string FindRepo() {
      string d = AppDomain.CurrentDomain.BaseDirectory;
      while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
      return d;
    }
  }
}
