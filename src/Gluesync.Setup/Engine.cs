/*
 * Installs the Docker Engine and docker-compose: InstallEngine downloads the static zip, extracts
 * it, copies docker.exe and dockerd.exe through CopyBinary, rewrites daemon.json, registers the
 * service if needed and starts it through StartService. dockerd reads daemon.json when it starts,
 * so the logging settings are written before the start. Errors inside the install body are caught
 * once, logged and recorded as a retry-pending status before returning 1. A failed download
 * returns the downloader's own code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace Gluesync.Setup {
    /// Docker Engine + Compose install.
    public static class Engine {
        /// Download, extract, install the binaries, write daemon.json, start the service.
        /// Returns a process exit code.
        public static int InstallEngine(string installFolder, string version, Logger log) {
            installFolder = Paths.NormalizeFolder(installFolder);
            // An empty version is chosen from the OS build through Docker.VersionFor.
            if (string.IsNullOrEmpty(version)) version = Docker.VersionFor(Os.Build());
            string zipPath = Path.Combine(installFolder, "docker.zip");
            int exit = Download.Run(Docker.ZipUrl(version), zipPath, "DOCKER_INSTALL_FAILED", "",
                                  "download-docker", "phase2", 1L, log);
            // A nonzero download result is returned unchanged, without the status record written
            // in the catch below.
            if (exit != 0) return exit;
            try {
                string extractDir = Path.Combine(installFolder, "docker");
                if (Directory.Exists(extractDir)) {
                    // Best effort: a delete can fail; the extract below overwrites in place.
                    try { Directory.Delete(extractDir, true); }
                    catch (Exception de) { log.Write("could not remove the old docker folder: " + de.Message); }
                }
                log.Write("Extracting " + zipPath + " to " + installFolder);
                // The binaries are read afterwards from installFolder\docker, so the archive is
                // expected to hold a top-level docker folder.
                ExtractOverwrite(zipPath, installFolder);
                Directory.CreateDirectory(Paths.DockerDir);
                // Each binary goes to both the Docker folder and System32.
                CopyBinary(Path.Combine(extractDir, "docker.exe"),
                    new string[] { Path.Combine(Paths.DockerDir, "docker.exe"),
                                   Path.Combine(Paths.System32, "docker.exe") }, log);
                CopyBinary(Path.Combine(extractDir, "dockerd.exe"),
                    new string[] { Path.Combine(Paths.DockerDir, "dockerd.exe"),
                                   Path.Combine(Paths.System32, "dockerd.exe") }, log);
                ConfigureLogging(log);
                // Registration runs only for a missing service, so reinstalling over an existing
                // one just replaces the binaries. A nonzero registration exit becomes an exception
                // so it reaches the failure path.
                if (!Docker.ServiceExists()) {
                    log.Write("Registering the docker service (dockerd --register-service)");
                    ProcResult reg = Proc.Run(Path.Combine(Paths.DockerDir, "dockerd.exe"),
                                              "--register-service", 120000, log, "dockerd",
                                              false, null, null);
                    if (reg.ExitCode != 0) throw new InvalidOperationException("dockerd --register-service exited " + reg.ExitCode);
                }
                StartService(log);
                // The zip is deleted only on success, so a failed run leaves it in the install
                // folder.
                try { File.Delete(zipPath); } catch { }
                log.Write("Docker engine " + version + " installed and running.");
                return 0;
            } catch (Exception e) {
                log.Write("ERROR: " + e.Message);
                // Status reporting is best effort; an error while building or writing it must not
                // replace the exit code 1.
                try {
                    StatusArgs st = new StatusArgs();
                    st.Phase = "phase2"; st.Step = "install-docker"; st.Result = "Failed";
                    st.LastExitCode = 1; st.Message = "Docker engine install failed: " + e.Message;
                    st.Logs = Status.Logs("engine", log.FilePath);
                    st.ErrorCode = "GS-RUN-012";
                    st.ErrorName = "DOCKER_INSTALL_FAILED";
                    st.Hint = "See " + log.FilePath + ". If an antivirus is installed, exclude " +
                              "C:\\ProgramData\\docker (the data-root, including windowsfilter), " +
                              "C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, " +
                              "C:\\Windows\\System32\\vmcompute.exe, vmwp.exe.";
                    Download.MarkRetryPending(st);
                    Status.Write(st);
                } catch { }
                return 1;
            }
        }

        /// docker-compose into the Docker folder and System32.
        public static int InstallCompose(Logger log) {
            Directory.CreateDirectory(Paths.DockerDir);
            string dest = Path.Combine(Paths.DockerDir, "docker-compose.exe");
            int exit = Download.Run(Docker.ComposeUrl, dest,
                                  "COMPOSE_DOWNLOAD_FAILED", "", "download-compose", "phase2",
                                  1L, log);
            if (exit != 0) return exit;
            try {
                // The download lands directly in the Docker folder; only this System32 copy can
                // fail here, and that returns 1 without a status record.
                File.Copy(dest, Path.Combine(Paths.System32, "docker-compose.exe"), true);
                log.Write("docker-compose.exe copied to " + Paths.System32);
                return 0;
            } catch (Exception e) {
                log.Write("ERROR copying docker-compose.exe: " + e.Message);
                return 1;
            }
        }

        private static void ExtractOverwrite(string zip, string dest) {
            using (var archive = ZipFile.OpenRead(zip)) {
                // The trailing separator makes the containment check exact: with dest C:\inst, an
                // entry resolving into C:\install2 would otherwise pass StartsWith. An entry such
                // as ..\..\x.exe resolves outside and aborts extraction at that entry.
                string full = Path.GetFullPath(dest).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry e in archive.Entries) {
                    string target = Path.GetFullPath(Path.Combine(full, e.FullName));
                    if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("zip entry outside the target: " + e.FullName);
                    // Directory entries end with a slash. File entries get their parent folder
                    // created first, and existing files are overwritten.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) {
                        Directory.CreateDirectory(target);
                    } else {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                    }
                }
            }
        }

        private static string Sha256(string f) {
            using (var s = File.OpenRead(f))
            using (var sha = SHA256.Create()) {
                // Produces uppercase hex with the dashes removed; the value is only compared for
                // equality between files.
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            }
        }

        /// Copy with a hash check; skip when the destination already matches, and stop/restart the
        /// docker service around the copy when the destination is locked (only when that service
        /// was running to begin with). The finally logs - rather than masks - a failed restart.
        public static void CopyBinary(string source, string[] targets, Logger log) {
            if (!File.Exists(source)) throw new FileNotFoundException("not found: " + source);
            string hash = Sha256(source);
            bool stopped = false;
            try {
                foreach (string target in targets) {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Identical content is skipped, so rerunning an install does not stop the
                    // service just to copy the same bytes.
                    if (File.Exists(target) && Sha256(target) == hash) {
                        log.Write("[copy-docker-binary] " + target + " is already up to date");
                        continue;
                    }
                    try {
                        File.Copy(source, target, true);
                    } catch (IOException) when (Docker.ServiceRunning()) {
                        log.Write("[copy-docker-binary] " + target + " is in use; stopping the docker service");
                        using (var sc = new ServiceController("docker")) {
                            sc.Stop();
                            // A 120-second timeout throws before stopped is set, so no restart is
                            // attempted in that case.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
                        }
                        stopped = true;
                        File.Copy(source, target, true);
                    }
                    // Every copy, the retry included, is verified by re-hashing the destination; a
                    // mismatch throws into InstallEngine's failure path.
                    if (Sha256(target) != hash) throw new IOException("hash mismatch after copying to " + target);
                    log.Write("[copy-docker-binary] " + source + " -> " + target);
                }
            } finally {
                if (stopped) {
                    try {
                        // The start is requested but not awaited here; InstallEngine's later
                        // StartService call waits for Running.
                        using (var sc = new ServiceController("docker")) { sc.Start(); }
                    } catch (Exception e) {
                        log.Write("[copy-docker-binary] restart failed: " + e.Message);
                    }
                }
            }
        }

        /// daemon.json: json-file driver with non-blocking buffered size-bounded logs.
        public static void ConfigureLogging(Logger log) {
            string dir = Path.Combine(Paths.ProgramData, @"docker\config");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "daemon.json");
            JObj o = null;
            if (File.Exists(path)) {
                // The previous file is kept as daemon.json.backup, replacing any earlier backup.
                File.Copy(path, path + ".backup", true);
                try { o = Json.ParseObject(File.ReadAllText(path)); } catch { o = null; }
            }
            // Unparseable JSON restarts from an empty object, which drops what the old file held.
            // Parsed files keep their other keys, such as data-root.
            if (o == null) o = new JObj();
            o["log-driver"] = "json-file";
            JObj opts = new JObj();
            opts["mode"] = "non-blocking";
            opts["max-buffer-size"] = "4m";
            opts["max-size"] = "100m";
            opts["max-file"] = "10";
            // log-opts is replaced as a whole, so options set there earlier are not merged in.
            o["log-opts"] = opts;
            // Written as UTF-8 without a byte-order mark, so the file begins directly with the
            // JSON text.
            File.WriteAllText(path, Json.Serialize(o, true), new System.Text.UTF8Encoding(false));
            log.Write("daemon.json written: " + Json.Serialize(o, false));
        }

        public static void StartService(Logger log) {
            using (var sc = new ServiceController("docker")) {
                if (sc.Status == ServiceControllerStatus.Running) {
                    log.Write("docker service already running");
                    return;
                }
                // A service that is already starting is only waited on, not started again.
                // WaitForStatus throws if Running is not reached within 120 seconds.
                if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
                log.Write("docker service running");
            }
        }
    }
}
