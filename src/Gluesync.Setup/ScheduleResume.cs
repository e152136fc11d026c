/*
 * Finishes phase 1 of an install by caching the MSI, staging the setup host under the shared root,
 * recording install state and registering a scheduled task that runs phase 2. Run first saves the
 * full state record, then adds the boot id and the task registration time with later SaveState
 * calls. It reads the registered task back and checks it before relying on it. If a reboot is
 * pending, phase 2 is left to the startup trigger; otherwise the task is started at once. Any
 * exception is logged, written as a Failed status and turned into exit code 1.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Gluesync.Setup
{
    public static class ScheduleResume
    {
        // Files staged alongside the elevated host.
        private static readonly string[] Copies =
        {
            "gluesync-setup.exe",
            "gluesync-setup.exe.config",
        };

        /// <summary>
        /// Returns 0 once the resume task is registered and checked, and either started or left for
        /// startup; returns 1 on any exception.
        /// </summary>
        public static int Run(string msiPath, string uiLevel, string installMode,
            string userSid, string user, string installerVersion, string telemetry,
            string telemetryTest, string installFolder)
        {
            // The directories must exist before the logger is given a path under the log folder.
            Paths.EnsureDirs();
            var log = new Logger(Paths.Log("schedule-resume.log"), "ps", true);
            try
            {
                installFolder = Paths.NormalizeFolder(installFolder);
                Directory.CreateDirectory(Paths.CacheDir);
                string cachedMsi = Path.Combine(Paths.CacheDir, Path.GetFileName(msiPath));
                // Full paths are compared case-insensitively, so running from the cached MSI
                // itself does not copy the file onto itself.
                if (!string.Equals(Path.GetFullPath(msiPath), Path.GetFullPath(cachedMsi), StringComparison.OrdinalIgnoreCase))
                    File.Copy(msiPath, cachedMsi, true);
                log.Write("MSI cached: " + msiPath + " -> " + cachedMsi);

                // Stage the resume host and its .exe.config under ProgramData so they survive reboots.
                string here = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Only a missing .exe is logged; a missing .exe.config is skipped without a
                // message.
                foreach (string f in Copies)
                {
                    string src = Path.Combine(here, f);
                    if (File.Exists(src)) File.Copy(src, Path.Combine(Paths.GsRoot, f), true);
                    else if (f.EndsWith(".exe")) log.Write("not found (skipped): " + src);
                }
                string resumeHost = Path.Combine(Paths.GsRoot, "gluesync-setup.exe");

                // Phase-1 facts recorded earlier (reboot flag).
                JObj saved = Status.ReadState();
                // A missing saved state counts as no reboot pending.
                bool pendingReboot = saved != null && saved.Bool("rebootPending");
                string mode = Status.ResolveInstallMode(installMode, uiLevel);

                // GUI mode runs inside the installing user's session. If no user is passed,
                // resolve the console user now.
                if (mode == "gui" && string.IsNullOrEmpty(userSid))
                {
                    string u, sid;
                    Session.ConsoleUser(out u, out sid);
                    // An empty console user name leaves user and userSid as they were passed.
                    if (u.Length > 0) { user = u; userSid = sid; }
                    else log.Write("Could not resolve the console user.");
                }
                log.Write("installMode=" + mode + " (UILevel='" + uiLevel + "', requested='" + installMode + "', user='" + user + "', sid='" + userSid + "')");

                // Telemetry: reuse a recent installId from the saved state, otherwise make a new one.
                // Normalize the two independent switches.
                bool telemetryOn = !Text.FlagOff(telemetry);
                bool telemetryTestOn = Text.FlagOn(telemetryTest);
                string installId = null;
                // The saved installId is reused only if it passes IsInstallId and preflightUtc
                // parses to a time 0 to under 12 hours ago. For example, a preflight 3 hours ago
                // keeps the id, while 13 hours ago or a future timestamp (negative age) makes a
                // new one.
                if (saved != null && Text.IsInstallId(saved.Str("installId")))
                {
                    DateTime t;
                    if (!string.IsNullOrEmpty(saved.Str("preflightUtc")) && DateTime.TryParse(saved.Str("preflightUtc"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out t))
                    {
                        TimeSpan age = DateTime.UtcNow - t.ToUniversalTime();
                        if (age.TotalHours >= 0 && age.TotalHours < 12) installId = saved.Str("installId");
                    }
                }
                if (installId == null) installId = Text.NewInstallId();
                log.Write("installerVersion=" + installerVersion + " telemetryEnabled=" + telemetryOn + " telemetryTest=" + telemetryTestOn + " installId=" + installId);

                // This resets the attempt and failure counters to 0, caps attempts at 3 and clears
                // the phase-2 and telemetry result fields. Because preflightUtc is written as
                // null, a later Run reuses this installId only if preflightUtc is set again.
                Status.SaveState(
                    "msiPath", cachedMsi,
                    "installFolder", installFolder,
                    "attempt", 0L, "maxAttempts", 3L,
                    "phase1CompletedUtc", Utc.Now(),
                    "installMode", mode,
                    "uiLevel", uiLevel,
                    "installUser", user,
                    "installUserSid", userSid,
                    "phase2Done", false,
                    "phase2DoneUtc", null,
                    "failures", 0L,
                    "launchDoneUtc", null,
                    "lastFailureUtc", null,
                    "installId", installId,
                    "installerVersion", installerVersion,
                    "telemetryEnabled", telemetryOn,
                    "telemetryTest", telemetryTestOn,
                    "telemetryResult", null,
                    "telemetryDetail", null,
                    "telemetryUtc", null,
                    "preflightUtc", null,
                    "flavour", "setup-wizard");
                int? bootId = Boot.BootId();
                Boot.SetVolatileMarker();
                // A null BootId is stored as null; any other value is widened to long.
                Status.SaveState("phase1BootId", bootId.HasValue ? (object)(long)bootId.Value : null);
                log.Write("Boot marker set (BootId=" + bootId + ").");

                // Register the resume task that launches the elevated MSI host.
                ProcResult created = Tasks.Register(Tasks.ResumeName, Tasks.ResumeXml(resumeHost, "resume"), log);
                // A non-zero schtasks exit aborts phase 1, and its output lines are carried in the
                // exception message to the catch block.
                if (created.ExitCode != 0) throw new InvalidOperationException("schtasks /Create failed (exit " + created.ExitCode + "): " + string.Join(" ", created.AllLines));
                string taskXml = Tasks.Query(Tasks.ResumeName) ?? "";
                File.WriteAllText(Paths.Log("resume-task.xml"), taskXml);
                log.Append(taskXml);
                // The name must be followed by a space or '>', so only real BootTrigger and
                // TimeTrigger elements are counted.
                int triggers = Regex.Matches(taskXml, @"<(BootTrigger|TimeTrigger)[ >]").Count;
                bool disabled = Regex.IsMatch(taskXml, @"<Settings>[\s\S]*?<Enabled>false</Enabled>[\s\S]*?</Settings>");
                log.Write("Registered " + Tasks.Folder + Tasks.ResumeName + " (SYSTEM; AtStartup, no delay + every 5 min for 1 day); triggers=" + triggers + ".");

                // The check fails if the query returned nothing, if Settings holds Enabled false,
                // or if fewer than two triggers are found (the log expects one startup trigger and
                // one repeating trigger).
                if (taskXml.Length == 0 || disabled || triggers < 2) throw new InvalidOperationException("Resume task self-check failed (disabled=" + disabled + ", triggers=" + triggers + ").");
                Status.SaveState("resumeTaskRegisteredUtc", Utc.Now());
                // Clear the RunOnce value so a logon can not start a competing phase-2 attempt.
                try { using (var rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true)) if (rk != null) rk.DeleteValue("GluesyncInstaller", false); } catch { }

                // With a reboot pending, only the 3010 status is written and the task waits for
                // its startup trigger; otherwise the task is started straight away.
                if (pendingReboot)
                {
                    Status.Write(new StatusArgs { Phase = "reboot", Step = "schedule-resume", Result = "PendingReboot", LastExitCode = 3010L, RebootPending = true, Message = "Phase 1 done. Reboot required; phase 2 resumes automatically at startup as SYSTEM (no logon needed).", Logs = Status.Logs("resume", Paths.Log("resume.log")) });
                }
                else
                {
                    Status.Write(new StatusArgs { Phase = "phase1", Step = "schedule-resume", Result = "InProgress", LastExitCode = 0L, Message = "Phase 1 done, no reboot needed; phase 2 starts as soon as this msiexec session ends.", Logs = Status.Logs("resume", Paths.Log("resume.log")) });
                    Tasks.Run(Tasks.ResumeName, log);
                    log.Write("Started the resume task now (no reboot pending).");
                }
                return 0;
            }
            catch (Exception ex)
            {
                log.Write("ERROR: " + ex.Message);
                // A failure while writing the status is logged and swallowed, so the method still
                // returns 1.
                try { Status.Write(new StatusArgs { Phase = "phase1", Step = "schedule-resume", Result = "Failed", LastExitCode = 1L, Message = ex.Message }); } catch { log.Write("status write failed"); }
                return 1;
            }
        }
    }
}
