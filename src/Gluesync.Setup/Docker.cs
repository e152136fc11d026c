/*
 * Answers the installer's questions about Docker on this host: which Engine archive and Compose
 * binary to fetch, where the executables and data live, whether the docker service exists or runs,
 * and how many containers run versus how many Compose services a folder defines. IO, service and
 * parse errors become null, false, zero or the default path instead of exceptions, so callers can
 * probe before Engine has installed anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace Gluesync.Setup {
    /// Docker Engine and Compose version selection, data-root detection, service inspection, and
    /// compose-project discovery.
    public static class Docker {
        public const string ComposeUrl = "https://github.com/docker/compose/releases/download/v2.39.3/docker-compose-windows-x86_64.exe";

        public static string ZipUrl(string version) {
            return "https://download.docker.com/win/static/stable/x86_64/docker-" + version + ".zip";
        }

        public static string VersionFor(int build) {
            // Builds 1 through 20347 get 28.5.2, while zero, negative or 20348 and above get
            // 29.2.1. So VersionFor(17763) is 28.5.2 and VersionFor(0) is 29.2.1.
            return build > 0 && build < 20348 ? "28.5.2" : "29.2.1";
        }

        /// Absolute path of the first existing docker.exe or dockerd.exe, else null.
        public static string Exe(string name) {
            // System32 is checked before the Docker folder, so when Engine has copied a binary to
            // both places, the System32 copy is returned.
            foreach (string c in new string[] { Path.Combine(Paths.System32, name + ".exe"),
                                                Path.Combine(Paths.DockerDir, name + ".exe") }) {
                if (File.Exists(c)) return c;
            }
            return null;
        }

        /// data-root from daemon.json, else C:\ProgramData\docker.
        public static string DataRoot() {
            string root = Path.Combine(Paths.ProgramData, "docker");
            try {
                string daemon = Path.Combine(Paths.ProgramData, @"docker\config\daemon.json");
                if (File.Exists(daemon)) {
                    JObj o = Json.ParseObject(File.ReadAllText(daemon));
                    if (o != null && !string.IsNullOrEmpty(o.Str("data-root"))) root = o.Str("data-root");
                }
            } catch { }
            return root;
        }

        /// Compose files under a folder, bounded depth (default 2).
        /// Depth is measured from the folder itself, so ".\docker-compose-1-node.yml" is depth 0
        /// even though its full path is ".\folder\docker-compose-1-node.yml".
        public static IEnumerable<string> ComposeFiles(string folder, string namePattern, int maxDepth = 2) {
            var acc = new List<string>();
            Walk(folder, 0, maxDepth, namePattern, acc);
            return acc;
        }

        /// <summary>
        /// Files of each folder are matched by name before recursing, so with maxDepth 2 the
        /// folder, its children and its grandchildren are scanned. A folder that cannot be listed
        /// is skipped silently along with everything beneath it.
        /// </summary>
        private static void Walk(string dir, int depth, int maxDepth, string pattern, List<string> acc) {
            try {
                foreach (string f in Directory.GetFiles(dir)) {
                    if (Regex.IsMatch(Path.GetFileName(f), pattern, RegexOptions.IgnoreCase)) acc.Add(f);
                }
                if (depth >= maxDepth) return;
                foreach (string d in Directory.GetDirectories(dir)) Walk(d, depth + 1, maxDepth, pattern, acc);
            } catch { }
        }

        public static bool ServiceRunning() {
            try {
                using (var sc = new ServiceController("docker")) {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            } catch { return false; }
        }

        public static bool ServiceExists() {
            try {
                using (var sc = new ServiceController("docker")) {
                    // Reading Status makes the controller look the service up, which throws when
                    // no service named docker is registered; that exception is what yields false.
                    var s = sc.Status; return true;
                }
            } catch { return false; }
        }

        /// Number of running containers; 0 when docker is not available.
        public static int RunningContainers() {
            string exe = Exe("docker");
            // Also zero when the service is stopped or docker ps exits nonzero; each non-blank
            // output line is one container id.
            if (exe == null || !ServiceRunning()) return 0;
            ProcResult r = Proc.Run(exe, "ps -q --filter status=running", 60000, null, "native", false, null, null);
            if (r.ExitCode != 0) return 0;
            int n = 0;
            foreach (string l in r.StdOut) if (l.Trim().Length > 0) n++;
            return n;
        }

        /// Count Compose services defined in the Compose files under the folder.
        public static int ExpectedServices(string folder) {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 0;
            int count = 0;
            foreach (string file in ComposeFiles(folder, @"^docker-compose.*\.yml$")) {
                bool inServices = false;
                string[] lines;
                try { lines = File.ReadAllLines(file); } catch { continue; } // unreadable file contributes nothing
                foreach (string l in lines) {
                    // This is a line scan, not a YAML parse: a top-level services: line opens the
                    // section, any later unindented line closes it, and keys indented by exactly
                    // two spaces are counted. For services:, two-space web:, four-space image:,
                    // two-space db:, then volumes:, the count is 2.
                    if (Regex.IsMatch(l, @"^services:\s*$")) { inServices = true; continue; }
                    if (inServices && Regex.IsMatch(l, @"^\S")) inServices = false;
                    if (inServices && Regex.IsMatch(l, @"^  [A-Za-z0-9_.-]+:\s*$")) count++;
                }
            }
            return count;
        }

        /// Whether any container is running, polling every 10 seconds until the timeout.
        public static bool PlatformUp(int timeoutSeconds) {
            // Returns as soon as a container is seen, and a timeout of zero or less means one
            // check only. With 25 seconds, checks run at about 0, 10 and 20 seconds, and the check
            // after the 30-second sleep is final.
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true) {
                if (RunningContainers() > 0) return true;
                if (timeoutSeconds <= 0) return false;
                Thread.Sleep(10000);
                if (DateTime.UtcNow >= deadline) return RunningContainers() > 0;
            }
        }
    }
}
