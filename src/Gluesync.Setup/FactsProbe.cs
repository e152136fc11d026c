/*
 * Collects a Facts record for preflight checks: OS identity, admin and elevation state, MSI
 * policy, Docker Desktop traces, memory, free space per drive with the roles each drive plays,
 * proxy, reachability of the Preflight endpoints, and Defender and other antivirus evidence. Most
 * probes are wrapped so that a WMI, registry or network failure leaves that fact at its default
 * instead of stopping the gather. The two Find methods combine recent Defender events with a fresh
 * Defender snapshot into one line of evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.Net;
using System.Security.Principal;
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using System.Threading;

namespace Gluesync.Setup {
    /// Gathers the machine facts the preflight evaluation consumes; the decisions are not made here.
    public static class FactsProbe {
        public static Facts Gather(string installFolder, string context, bool skipNetwork) {
            Facts f = new Facts();
            if (string.IsNullOrEmpty(installFolder)) installFolder = Paths.DefaultInstallFolder;
            // The environment variable can only turn network probing off, never back on.
            if (Environment.GetEnvironmentVariable("GLUESYNC_PREFLIGHT_SKIP_NETWORK") == "1") skipNetwork = true;

            Net.EnableTls12();

            // OS product type, caption, build and architecture.
            try {
                foreach (ManagementBaseObject os in Wmi.Query(@"root\cimv2",
                        "SELECT ProductType, Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem")) {
                    // Only the first row is read, since the query is expected to return a single
                    // operating system.
                    f.ProductType = Convert.ToInt32(os["ProductType"]);
                    f.Caption = Convert.ToString(os["Caption"]);
                    f.Build = Convert.ToString(os["BuildNumber"]);
                    f.Arch = Convert.ToString(os["OSArchitecture"]);
                    // This is a substring test on the architecture text, so an absent value gives
                    // false.
                    f.Is64 = (f.Arch ?? "").Contains("64");
                    break;
                }
            } catch { }

            bool isAdmin, isElevated;
            // When neither identity check works, the Facts keep their default admin and elevation
            // values.
            if (Identity(out isAdmin, out isElevated)) {
                f.IsAdmin = isAdmin;
                f.IsElevated = isElevated;
            }

            // Set unconditionally. An absent DisableMSI value leaves DisableMsi unchanged, and a
            // value that does not convert to a number is ignored.
            f.MsiPolicyKnown = true;
            object dm = Reg.Value(@"SOFTWARE\Policies\Microsoft\Windows\Installer",
                                  "DisableMSI", RegistryHive.LocalMachine);
            if (dm != null) {
                try { f.DisableMsi = Convert.ToInt64(dm); } catch { }
            }
            // Only an EnforcementMode whose text is exactly 1 counts as enforced; a missing value
            // becomes an empty string and false.
            f.AppLockerMsiEnforced = Convert.ToString(Reg.Value(
                @"SOFTWARE\Policies\Microsoft\Windows\SrpV2\Msi", "EnforcementMode", RegistryHive.LocalMachine) ?? "") == "1";

            // Each Docker Desktop trace found is stored with its kind and location, so the list
            // serves as evidence text; an empty list means nothing was found.
            foreach (string probe in new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Docker Desktop",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Docker Desktop",
                @"SOFTWARE\Docker Inc.\Docker Desktop" }) {
                if (Reg.KeyExists(probe)) f.DockerDesktop.Add(@"registry HKLM:\" + probe);
            }
            if (Reg.KeyExists(@"SYSTEM\CurrentControlSet\Services\com.docker.service"))
                f.DockerDesktop.Add(@"service com.docker.service");
            string ddExe = Path.Combine(Paths.ProgramFiles, @"Docker\Docker\Docker Desktop.exe");
            if (File.Exists(ddExe)) f.DockerDesktop.Add("file " + ddExe);

            try {
                foreach (ManagementBaseObject m in Wmi.Query(@"root\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) {
                    f.RamBytes = Convert.ToDouble(m["TotalPhysicalMemory"]);
                    break;
                }
            } catch { }
            // TotalPhysicalMemory above is what the OS reports, while this sums module capacities.
            // It is stored only when positive, so an empty or failing query leaves
            // RamInstalledBytes untouched.
            try { // installed DIMM capacity
                double sum = 0;
                foreach (ManagementBaseObject pm in Wmi.Query(@"root\cimv2", "SELECT Capacity FROM Win32_PhysicalMemory"))
                    sum += Convert.ToDouble(pm["Capacity"]);
                if (sum > 0) f.RamInstalledBytes = sum;
            } catch { }

            // Disk: where Docker keeps its data, plus the system drive and the install folder.
            string dockerRoot = Docker.DataRoot();
            // Ordinal Distinct removes only exact duplicates. With the default data-root the first
            // two entries match and two paths remain, but a data-root differing only in case would
            // be kept twice.
            f.DockerPaths = new string[] { dockerRoot, Path.Combine(Paths.ProgramData, "docker"), installFolder }
                .Distinct(StringComparer.Ordinal).ToList();
            var roles = new List<KeyValuePair<string, List<string>>>();
            foreach (string[] pathRole in new string[][] {
                new string[] { Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", "system drive" },
                new string[] { dockerRoot, "Docker data-root" },
                new string[] { installFolder, "install folder" } }) {
                // Only paths starting with a drive letter get a disk entry; UNC or relative paths
                // are skipped.
                Match m = Regex.Match(pathRole[0] ?? "", @"^([A-Za-z]:)");
                if (!m.Success) continue;
                string drive = m.Groups[1].Value.ToUpperInvariant();
                KeyValuePair<string, List<string>> slot = default(KeyValuePair<string, List<string>>);
                // KeyValuePair is a struct, but its Value is a shared List, so adding to
                // slot.Value updates the entry held in roles. Example: system drive C:, data-root
                // D:\docker and install folder C:\Gluesync give C: with system drive and install
                // folder, and D: with Docker data-root.
                foreach (var x in roles) if (x.Key == drive) { slot = x; break; }
                if (slot.Key == null) { slot = new KeyValuePair<string, List<string>>(drive, new List<string>()); roles.Add(slot); }
                slot.Value.Add(pathRole[1]);
            }
            // Each distinct drive is queried once.
            foreach (var pair in roles) {
                try {
                    // The drive text comes from the regex above, so only a letter and colon reach
                    // the query. A drive that WMI does not report yields no DiskFact.
                    foreach (ManagementBaseObject d in Wmi.Query(@"root\cimv2", "SELECT FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" + pair.Key + "'")) {
                        DiskFact df = new DiskFact();
                        df.Drive = pair.Key;
                        df.FreeBytes = Convert.ToDouble(d["FreeSpace"]);
                        df.Roles.AddRange(pair.Value);
                        f.Disks.Add(df);
                        break;
                    }
                } catch { }
            }

            f.Proxy = Proxy.System("https://vendor.example/gluesync-trials/");

            if (!skipNetwork) {
                HashSet<string> skippedGroups = new HashSet<string>();
                foreach (string[] ep in Preflight.Endpoints) {
                    string code = ep[0];
                    string url = ep[1];
                    // In phase2 the GS-PRE-062 entries are not probed at all, so they produce no
                    // Endpoint.
                    if (context == "phase2" && code == "GS-PRE-062") continue;
                    // Entries sharing a code act as a group. After the first failure in a group,
                    // later entries with that code are skipped, and only the failing Endpoint is
                    // recorded.
                    if (skippedGroups.Contains(code)) continue;
                    // The proxy is looked up per URL, so different endpoints can go through
                    // different proxies or none.
                    string proxy = Proxy.System(url).Uri;
                    Endpoint probed = Probe(url, proxy, 15);
                    // A failure without an HTTP status is retried once after 2 seconds.
                    if (!probed.Ok && !probed.Status.HasValue) {
                        Thread.Sleep(2000);
                        Endpoint retry = Probe(url, proxy, 15);
                        // The retry result replaces the first one, keeping the first error and
                        // counting two attempts. A failure that carried a status, such as a proxy
                        // 407, is not retried.
                        retry.Attempts = 2;
                        retry.FirstError = probed.Error;
                        probed = retry;
                    }
                    probed.Code = code;
                    f.Endpoints.Add(probed);
                    if (!probed.Ok) skippedGroups.Add(code);
                }
            }

            // Defender and AV vendors / Elastic on the host.
            f.Defender = Defender();

            var serviceHits = new List<string>();
            // Names from every vendor list and both Elastic lists are checked as registry service
            // keys, which finds registered services whether or not they are running.
            foreach (string n in Preflight.AvVendors.SelectMany(v => v.Value)
                     .Concat(Preflight.ElasticEndpointServices).Concat(Preflight.ElasticAgentServices)) {
                if (Reg.KeyExists(@"SYSTEM\CurrentControlSet\Services\" + n)) serviceHits.Add(n);
            }
            var dirHits = new List<string>();
            foreach (string d in Preflight.ElasticEndpointDirs.Concat(Preflight.ElasticAgentDirs).Select(dir => Path.Combine(Paths.ProgramFiles, dir)))
                if (Directory.Exists(d)) dirHits.Add(d);
            var avProducts = new List<string>();
            try {
                foreach (ManagementBaseObject p in Wmi.Query(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct")) {
                    string nm = Convert.ToString(p["displayName"]);
                    if (!string.IsNullOrEmpty(nm)) avProducts.Add(nm);
                }
            } catch { }
            // The three hit lists go to Preflight.AvFindings as collected; this method judges
            // nothing.
            f.Av = Preflight.AvFindings(serviceHits, dirHits, avProducts);
            return f;
        }

        /// is admin, is elevated - like [Security.Principal.WindowsPrincipal]::IsInRole; falls back
        /// to whoami /groups when that is not available. False/false when undetermined.
        public static bool Identity(out bool isAdmin, out bool isElevated) {
            // Null means the principal check itself failed, which differs from a false answer.
            bool? elevated = null;
            try {
                elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            } catch { }

            List<string> groups = null;
            try {
                // Only a zero exit with at least one output line is used as the group list.
                ProcResult r = Proc.Run(Path.Combine(Paths.System32, "whoami.exe"), "/groups /fo csv /nh", 15000, null, "native", false, null, null);
                if (r.ExitCode == 0 && r.StdOut.Count > 0) groups = r.StdOut;
            } catch { }

            bool isMember = false, isElev = false;
            if (groups != null) Preflight.ParseWhoami(groups, out isMember, out isElev);

            if (elevated == null && groups == null) {
                isAdmin = false;
                isElevated = false;
                return false;
            }
            // The principal's answer wins for elevation; whoami's flag is used only when the
            // principal check failed.
            isElevated = elevated != null ? elevated.Value : isElev;
            // A non-elevated administrator (principal false, whoami listing membership) comes out
            // with isAdmin true and isElevated false; elevation alone also implies admin.
            isAdmin = isElevated || ((groups != null) && isMember);
            return true;
        }

        /// HEAD request. An inspecting proxy answers 407 or a 5xx itself; WebException carries
        /// the response, so its status is captured the same way.
        public static Endpoint Probe(string url, string proxy, int timeoutSec) {
            Endpoint e = new Endpoint(); e.Url = url;
            HttpWebResponse resp = null;
            try {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "HEAD";
                req.Timeout = timeoutSec * 1000;
                req.ReadWriteTimeout = timeoutSec * 1000;
                req.AllowAutoRedirect = true;
                req.UserAgent = "Mozilla/5.0 (Windows NT; Windows NT 10.0) GluesyncInstaller";
                // A null Proxy forces a direct connection instead of the system default, so an
                // empty proxy string means no proxy. A given proxy authenticates with the current
                // user's credentials.
                if (!string.IsNullOrEmpty(proxy)) {
                    var webproxy = new WebProxy(proxy); webproxy.UseDefaultCredentials = true;
                    req.Proxy = webproxy;
                } else {
                    req.Proxy = null;
                }
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex) {
                    // HTTP error statuses arrive as a WebException that has a response and are
                    // judged like any other status. No response means a network-level failure with
                    // Status left null, which is what Gather retries on.
                    resp = wex.Response as HttpWebResponse;
                    if (resp == null) { e.Error = (wex.Message ?? "").Trim(); return e; }
                }
                int status = (int)resp.StatusCode;
                e.Status = status;
                // An inspecting proxy fails the probe without forwarding it: 407 (needs credentials)
                // or a 502/503/504 it answers itself - not the application.
                bool viaProxy = !string.IsNullOrEmpty(resp.Headers["X-Squid-Error"]);
                // Any other status counts as reachable, including 404 or 500 from the server. Over
                // a direct connection a 503 is Ok, but through a proxy it is reported as a proxy
                // error.
                if (status == 407) e.Error = "HTTP 407 proxy authentication required";
                else if (viaProxy || (!string.IsNullOrEmpty(proxy) && (status == 502 || status == 503 || status == 504)))
                    e.Error = "HTTP " + status + " from the proxy";
                else e.Ok = true;
                return e;
            } catch (Exception ex) {
                e.Error = (ex.Message ?? "").Trim();
                return e;
            } finally {
                // The response is closed on every path, including error responses taken from a
                // WebException.
                if (resp != null) { try { resp.Close(); } catch { } }
            }
        }

        /// Defender snapshot via the MSFT_Mp* classes, falling back to the registry keys when the
        /// classes are not available.
        public static DefenderFacts Defender() {
            try {
                DefenderFacts d = new DefenderFacts();
                // Present is set before any query, but if either query fails the whole object is
                // discarded in favour of the registry fallback.
                d.Present = true;
                bool got = false;
                foreach (ManagementBaseObject s in Wmi.Query(@"root\Microsoft\Windows\Defender",
                        "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus")) {
                    d.RealTime = Convert.ToBoolean(s["RealTimeProtectionEnabled"]);
                    got = true; break;
                }
                // An empty result is treated like an exception, so both lead to the registry
                // fallback.
                if (!got) throw new InvalidOperationException("no MSFT_MpComputerStatus");
                got = false;
                foreach (ManagementBaseObject p in Wmi.Query(@"root\Microsoft\Windows\Defender",
                        "SELECT * FROM MSFT_MpPreference")) {
                    // A missing EnableControlledFolderAccess reads as mode 0.
                    d.CfaMode = p["EnableControlledFolderAccess"] == null ? 0 : Convert.ToInt32(p["EnableControlledFolderAccess"]);
                    d.CfaProtected = Wmi.Strings(p["ControlledFolderAccessProtectedFolders"]);
                    d.CfaAllowed = Wmi.Strings(p["ControlledFolderAccessAllowedApplications"]);
                    d.AsrIds = Wmi.Strings(p["AttackSurfaceReductionRules_Ids"]);
                    d.AsrActions = Wmi.Ints(p["AttackSurfaceReductionRules_Actions"]);
                    d.ExclusionPath = Wmi.Strings(p["ExclusionPath"]);
                    d.ExclusionProcess = Wmi.Strings(p["ExclusionProcess"]);
                    got = true; break;
                }
                if (!got) throw new InvalidOperationException("no MSFT_MpPreference");
                return d;
            } catch {
                return DefenderFromRegistry();
            }
        }

        /// Fallback reading Defender's controlled folder access settings from the preference and
        /// policy registry keys; the policy key is read last, so its mode wins.
        public static DefenderFacts DefenderFromRegistry() {
            DefenderFacts d = new DefenderFacts();
            // Without the Defender key, Present stays false and every other field keeps its
            // default.
            if (!Reg.KeyExists(@"SOFTWARE\Microsoft\Windows Defender")) return d;
            d.Present = true;
            // Real-time protection cannot be read here; it is assumed on.
            d.RealTime = true;
            string[] roots = { @"SOFTWARE\Microsoft\Windows Defender", @"SOFTWARE\Policies\Microsoft\Windows Defender" };
            // Folder and application lists from both roots are appended rather than replaced, so
            // an entry present under both appears twice.
            foreach (string root in roots) {
                string cfa = root + @"\Windows Defender Exploit Guard\Controlled Folder Access";
                if (Reg.KeyExists(cfa)) {
                    object cm = Reg.Value(cfa, "EnableControlledFolderAccess", RegistryHive.LocalMachine);
                    if (cm != null) d.CfaMode = Convert.ToInt32(cm);
                    d.CfaProtected.AddRange(Reg.ValueNames(cfa + @"\ProtectedFolders"));
                    d.CfaAllowed.AddRange(Reg.ValueNames(cfa + @"\AllowedApplications"));
                }
            }
            return d;
        }

        /// Events with the given ids from the Defender operational log within the last minutes.
        public static List<Preflight.DefenderEvent> DefenderEvents(int[] ids, int minutes) {
            var acc = new List<Preflight.DefenderEvent>();
            try {
                // Minutes become milliseconds for timediff, computed in long. For ids 1123 and
                // 1124 over 30 minutes, the filter reads EventID=1123 or EventID=1124 with a bound
                // of 1800000.
                long ms = (long)minutes * 60L * 1000L;
                string q = string.Join(" or ", ids.Select(i => "EventID=" + i));
                EventLogQuery query = new EventLogQuery("Microsoft-Windows-Windows Defender/Operational",
                    PathType.LogName,
                    "*[System[(" + q + ") and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]");
                using (EventLogReader reader = new EventLogReader(query)) {
                    EventRecord evt;
                    while ((evt = reader.ReadEvent()) != null) {
                        using (evt) {
                            string msg = "";
                            try { msg = evt.FormatDescription() ?? ""; } catch { }
                            // When the formatted description is unavailable or empty, the raw
                            // property values joined by newlines become the message.
                            if (msg.Length == 0) {
                                try { msg = string.Join("\n", evt.Properties.Select(p => Convert.ToString(p.Value))); } catch { }
                            }
                            acc.Add(new Preflight.DefenderEvent {
                                Id = evt.Id,
                                TimeCreated = evt.TimeCreated ?? DateTime.Now,
                                Message = msg
                            });
                        }
                    }
                }
            } catch { } // log absent or query rejected: no evidence, not a defect
            return acc;
        }

        /// One line describing the first recent Defender event that mentions Docker or Gluesync;
        /// empty when there is none.
        public static string FindAvBlockEvent(int minutes) {
            foreach (Preflight.DefenderEvent evt in DefenderEvents(new int[] { 1116, 1117, 1121, 1123 }, minutes)) {
                // Events not mentioning docker, gluesync or windowsfilter, in any case, are passed
                // over; the first match in reader order wins.
                if (!Regex.IsMatch(evt.Message, "(?i)docker|gluesync|windowsfilter")) continue;
                // At most three message lines mentioning docker, gluesync, path or process are
                // joined with spaces into the detail.
                string detail = string.Join(" ", evt.Message.Split('\n')
                    .Where(l => Regex.IsMatch(l, "(?i)docker|gluesync|path|process")).Take(3)).Trim();
                return "Defender event " + evt.Id + " at " + evt.TimeCreated.ToString("s") + ": " + detail;
            }
            return "";
        }

        /// Controlled folder access evidence from recent events, checked against the protected
        /// folders (the Docker data folder when none are known).
        public static string FindCfaBlockEvidence(string text, int minutes) {
            List<Preflight.DefenderEvent> events = DefenderEvents(new int[] { 1123, 1124 }, minutes);
            // A fresh Defender snapshot is taken on every call.
            DefenderFacts d = Defender();
            // Without Defender the mode is 0 and the protected list starts empty; an empty list
            // falls back to the docker folder under ProgramData.
            int mode = d.Present ? d.CfaMode : 0;
            List<string> protectedFolders = d.Present ? d.CfaProtected : new List<string>();
            if (protectedFolders.Count == 0)
                protectedFolders = new List<string> { Path.Combine(Paths.ProgramData, "docker") };
            return Preflight.FindCfaBlock(events, text, mode, protectedFolders);
        }
    }
}
