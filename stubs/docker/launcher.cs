// Stand-in for the downloaded Docker tools (docker.exe and dockerd.exe of the engine zip, the compose
// download): one managed launcher that carries the scripts of stubs/docker as resources and runs the one
// of its own file name with bash. A download has no exec bit; Mono starts a managed .exe without it.
// stubs/mirror.sh builds it.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

/// <summary>
/// Runs a bundled bash script, unlike the real Docker executables.
/// </summary>
static class Launcher {
  static int Main(string[] args) {
    Assembly self = Assembly.GetEntryAssembly();
    string name = Path.GetFileName(self.Location);
    string script = Path.GetTempFileName();
    try {
      using (Stream s = self.GetManifestResourceStream(name)) {
        if (s == null) { Console.Error.WriteLine(name + ": no stand-in of this name"); return 1; }
        using (FileStream f = File.Create(script)) s.CopyTo(f);
      }
      // Mono splits the argument line like a shell: single quotes keep each argument whole.
      string line = "'" + script + "'";
      foreach (string a in args) line += " '" + a.Replace("'", "'\\''") + "'";
      using (Process p = Process.Start(new ProcessStartInfo("bash", line) { UseShellExecute = false })) {
        p.WaitForExit();
        return p.ExitCode;
      }
    } finally {
      File.Delete(script);
    }
  }
}
