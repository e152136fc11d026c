using System;
using System.IO;
using System.Linq;

namespace Gluesync.Setup {
  // Starts the platform from the kit's Compose file: docker-compose pull, then up -d.
  public static class Launch {
    // 0 when both steps exit 0, else the failing step's exit code; 1 without a Compose file or docker-compose.
    public static int Run(string installFolder, bool echo, Logger caller) {
      string folder = Paths.NormalizeFolder(installFolder);
      Logger log = new Logger(Paths.LaunchLog, "ps", echo);
      Action<string> say = m => { log.Write(m); if (caller != null) caller.Write(m); };

      string file = Docker.ComposeFiles(folder, @"^docker-compose.*\.yml$").FirstOrDefault();
      if (file == null) { say("Platform launch failed: no Compose file (docker-compose*.yml) in " + folder + "."); return 1; }
      string exe = Docker.Exe("docker-compose");
      if (exe == null) { say("Platform launch failed: docker-compose.exe not found in " + Paths.System32 + " or " + Paths.DockerDir + "."); return 1; }

      foreach (string[] step in new[] { new[] { "pull" }, new[] { "up", "-d" } }) {
        string args = Proc.Join(new[] { "-f", file }.Concat(step).ToArray());
        say("docker-compose " + args);
        int ec = Proc.Run(exe, args, -1, log, "compose", false, Path.GetDirectoryName(file), null).ExitCode;
        if (ec != 0) { say("Platform launch failed: docker-compose " + string.Join(" ", step) + " exited " + ec + "."); return ec; }
        say("docker-compose " + string.Join(" ", step) + " exited 0.");
      }
      say("Platform launch done (" + file + ").");
      return 0;
    }
  }
}
