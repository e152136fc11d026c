/*
 * Runs the setup executable's subcommands. The first argument, with leading dashes stripped and
 * lowercased, picks a case in Main. The remaining arguments become a case-insensitive option map
 * that each case reads through Get with a default. Most cases hand off to other classes. The
 * preflight, report and preflightonly cases run PreflightCmd, which gathers facts, runs the checks
 * and writes logs and JSON; on the wizard path it also saves state and status. Any exception that
 * escapes a case is written to stderr and a log, and becomes exit 1, or 91 for preflight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gluesync.Setup
{
    public static class Program
    {
        /// <summary>
        /// Builds the option map from argv, starting at index from. Only tokens that start with '-'
        /// become keys, with all their leading dashes removed. Any other token that is not taken as
        /// a value is ignored. When a key repeats, the later value overwrites the earlier one.
        /// </summary>
        static Dictionary<string, string> Args(string[] a, int from)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = from; i < a.Length; i++)
            {
                string k = a[i];
                if (k.StartsWith("-"))
                {
                    k = k.TrimStart('-');
                    string v = "true";
                    // The next token is taken as the value unless it starts with "--" and is
                    // longer than two characters. For example, "--mode msi" gives mode=msi and
                    // "--json --out-file x" gives json=true. A following "-x" or bare "--" is
                    // consumed as a value, and a key at the end of argv gets "true".
                    if (i + 1 < a.Length && (!a[i + 1].StartsWith("--") || a[i + 1].Length <= 2)) { v = a[i + 1]; i++; }
                    d[k] = v;
                }
            }
            return d;
        }

        /// <summary>
        /// A missing key yields def. A key given with no value reads as "true".
        /// </summary>
        static string Get(Dictionary<string, string> d, string k, string def = "") { string v; return d.TryGetValue(k, out v) ? v : def; }

        public static int Main(string[] argv)
        {
            // A failure to switch console output to UTF-8 without a BOM is ignored, so it cannot
            // stop the command.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            Net.EnableTls12();
            // With no subcommand, usage is printed and 2 is returned, the same as for an unknown
            // subcommand.
            if (argv.Length == 0) { Usage(); return 2; }
            // Stripping leading dashes lets "--preflight" and "preflight" select the same case.
            string cmd = argv[0].TrimStart('-').ToLowerInvariant();
            var args = Args(argv, 1);
            try
            {
                switch (cmd)
                {
                    case "preflight":
                        return PreflightCmd(Get(args, "mode", "msi"), Get(args, "install-folder", ""), Get(args, "kit-id", ""),
                            Get(args, "accept", ""), Get(args, "installer-version", ""), Get(args, "telemetry", ""),
                            Get(args, "telemetry-test", ""), Get(args, "out-file", ""), false);
                    // Both names run the checks in report mode with no kit id or telemetry. JSON
                    // output is requested only when --json is exactly "true", which includes a
                    // bare --json with no value.
                    case "report":
                    case "preflightonly":
                        return PreflightCmd("report", Get(args, "install-folder", ""), "", Get(args, "accept", ""),
                            Get(args, "installer-version", ""), "", "", Get(args, "out-file", ""), Get(args, "json", "") == "true");
                    case "download":
                        // min-bytes goes through Int64.Parse, so a non-numeric value throws and
                        // the catch below turns it into exit 1.
                        return Download.Run(Get(args, "url", ""), Get(args, "out", ""), Get(args, "error-code", "KIT_DOWNLOAD_FAILED"),
                            Get(args, "kit-id", ""), Get(args, "step", "download"), Get(args, "phase", "phase1"),
                            Int64.Parse(Get(args, "min-bytes", "1")), null);
                    case "download-kit":
                    {
                        // The kit archive is always saved as gluesync-kit.zip in the normalized
                        // install folder. Its URL comes from the normalized kit id, and min-bytes
                        // is fixed at 1, the same as the download default.
                        string folder = Paths.NormalizeFolder(Get(args, "install-folder", ""));
                        string kitId = Text.NormalizeKitId(Get(args, "kit-id", ""));
                        string zip = Path.Combine(folder, "gluesync-kit.zip");
                        return Download.Run(Download.KitUrl(kitId), zip, "KIT_DOWNLOAD_FAILED", kitId, "download-kit", "phase1", 1, null);
                    }
                    case "extract-kit":
                        return Kit.Extract(Get(args, "install-folder", ""), Get(args, "kit-id", ""));
                    case "containers":
                        return Containers.Install();
                    case "schedule-resume":
                        return ScheduleResume.Run(Get(args, "msi-path", ""), Get(args, "ui-level", ""), Get(args, "install-mode", ""),
                            Get(args, "user-sid", ""), Get(args, "user", ""), Get(args, "installer-version", ""),
                            Get(args, "telemetry", ""), Get(args, "telemetry-test", ""), Get(args, "install-folder", ""));
                    case "resume":
                        return new Resume().Run();
                    case "engine":
                        return Engine.InstallEngine(Get(args, "install-folder", ""), Get(args, "docker-version", ""),
                            new Logger(Paths.Log("engine.log"), "ps", true));
                    case "compose":
                        return Engine.InstallCompose(new Logger(Paths.Log("engine.log"), "ps", true));
                    case "user-launch":
                        // Waiting is on by default. Only --no-wait with the value true, or a bare
                        // --no-wait, passes false.
                        return UserLaunch.Run(Get(args, "no-wait", "") != "true");
                    case "launch":
                        return Launch.Run(Get(args, "install-folder", ""), true, null);
                    case "version":
                        Console.WriteLine(typeof(Program).Assembly.GetName().Version);
                        return 0;
                    default:
                        Usage();
                        return 2;
                }
            }
            catch (Exception ex)
            {
                // Each report sits in its own try, so a failing console or log write cannot
                // replace the exit code.
                try { Console.Error.WriteLine("gluesync-setup " + cmd + ": " + ex); } catch { }
                try { new Logger(Paths.Log("gluesync-setup.log"), "ps", false).Write(cmd + " failed: " + ex); } catch { }
                // A failing preflight returns 91, the same code PreflightCmd returns when its own
                // check throws.
                return cmd == "preflight" ? 91 : 1;
            }
        }

        static void Usage()
        {
            Console.WriteLine("gluesync-setup <preflight|report|download|download-kit|extract-kit|containers|schedule-resume|resume|engine|compose|user-launch|launch|version> [--option value ...]");
        }

        // ---------------------------------------------------- preflight
        public static int PreflightCmd(string mode, string installFolder, string kitId, string accept, string installerVersion,
                                       string telemetry, string telemetryTest, string outFile, bool jsonOut = false)
        {
            Paths.EnsureDirs();
            var log = new Logger(Paths.Log("preflight.log"), "plain", !jsonOut);
            // This text file holds the readable result on the MSI path: the findings, or a block
            // report, or the exception message.
            string msiFail = Paths.Log("preflight-msi.txt");
            try
            {
                // When no folder is given, the folder holding this executable is used.
                if (String.IsNullOrEmpty(installFolder)) installFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                installFolder = Paths.NormalizeFolder(installFolder);
                // Accepted items come from --accept and the GLUESYNC_ACCEPT environment variable,
                // joined by a comma. When the variable is unset, only a trailing comma is added,
                // and AcceptList receives that as is.
                var acceptList = Preflight.AcceptList(accept + "," + Environment.GetEnvironmentVariable("GLUESYNC_ACCEPT"));
                // Every mode other than "report" runs the checks in msi context, including the
                // default "msi" and any unknown value.
                string context = mode == "report" ? "report" : "msi";
                log.Write("Gluesync preflight (" + mode + ", setup wizard) " + installerVersion + ", install folder " + installFolder +
                    (acceptList.Count > 0 ? ", accepted: " + String.Join(",", acceptList) : ""));
                var checks = Preflight.Run(FactsProbe.Gather(installFolder, context, false), context, acceptList);
                var rep = Preflight.MakeReport(checks, context);
                foreach (var line in Preflight.FormatLines(checks)) log.Write(line);
                log.Write("Preflight result: " + rep.Result + (rep.ErrorCode != null ? " (" + rep.ErrorCode + " " + rep.ErrorName + ", exit " + rep.ExitCode + ")" : ""));
                JObj json = rep.ToJson();
                // The caller's out-file is written in both modes. A failed write is ignored, so it
                // cannot change the result.
                if (!String.IsNullOrEmpty(outFile)) { try { JsonFile.WriteAtomic(outFile, json); } catch { } }
                // Report mode ends here. It prints indented JSON only when asked and returns the
                // report's own exit code. It writes no state, status, text file or telemetry.
                if (mode == "report")
                {
                    if (jsonOut) Console.Out.Write(Json.Serialize(json, true));
                    return rep.ExitCode;
                }
                try { JsonFile.WriteAtomic(Paths.Log("preflight.json"), json); } catch { }
                var lines = Preflight.FormatLines(checks);
                // On block, the text file starts with the code, name, message and fix, then lists
                // all findings, then points to where the details are kept.
                if (rep.Result == "block")
                {
                    var report = new List<string>();
                    report.Add(rep.ErrorCode + " " + rep.ErrorName + ": " + rep.Message);
                    report.Add("Fix: " + rep.Hint);
                    report.Add(""); report.Add("All findings:"); report.AddRange(lines);
                    report.Add(""); report.Add("Details: " + Paths.Log("preflight.json") + " and status.json");
                    lines = report;
                }
                try { File.WriteAllLines(msiFail, lines, new UTF8Encoding(true)); } catch { }
                // State is saved before status on both the block and pass paths, with a fresh
                // install id for session phase1. Telemetry is enabled unless the telemetry flag is
                // off, and test mode is on only when its flag is on.
                Status.SaveState(new object[] {
                    "installId", Text.NewInstallId(), "installIdSession", "phase1",
                    "installerVersion", installerVersion, "telemetryEnabled", !Text.FlagOff(telemetry),
                    "telemetryTest", Text.FlagOn(telemetryTest), "installFolder", installFolder,
                    "telemetryResult", null, "telemetryFailedResult", null, "telemetryFailedCode", null,
                    "preflightResult", rep.Result, "preflightUtc", rep.TimestampUtc,
                    "accept", String.Join(",", acceptList), "flavour", "setup-wizard"
                });
                var logs = Status.Logs("preflight", Paths.Log("preflight.json"), "preflightLog", log.FilePath);
                // A block writes Failed status, sends a failure telemetry event and returns 99.
                // That code is distinct from the 91 used when the check itself throws.
                if (rep.Result == "block")
                {
                    Status.Write(new StatusArgs {
                        Phase = "preflight", Step = "preflight", Result = "Failed", LastExitCode = (long)rep.ExitCode,
                        Message = rep.Message, Logs = logs, ErrorCode = rep.ErrorCode, ErrorName = rep.ErrorName,
                        Hint = rep.Hint, Warnings = rep.WarningsJson(), Checks = rep.ChecksJson()
                    });
                    log.Write(rep.ErrorCode + " " + rep.ErrorName + ": " + rep.Message + " Fix: " + rep.Hint);
                    Telemetry.MsiFailure(rep.TelemetryCode, rep.ErrorCode, kitId, log);
                    return 99;
                }
                int warnN = rep.Warnings.Count;
                // Passing checks leave the status InProgress. For example, two warnings give
                // "Prerequisite checks passed with 2 warning(s)."
                Status.Write(new StatusArgs {
                    Phase = "preflight", Step = "preflight", Result = "InProgress", LastExitCode = 0L,
                    Message = "Prerequisite checks passed" + (warnN > 0 ? " with " + warnN + " warning(s)" : "") + ".",
                    Logs = logs, Warnings = rep.WarningsJson(), Checks = rep.ChecksJson()
                });
                return 0;
            }
            catch (Exception ex)
            {
                string msg = "GS-RUN-091 PREFLIGHT_EXCEPTION: the check itself failed: " + ex.Message;
                log.Write(msg);
                // Only msi mode records the exception in the text file. Both modes log it and
                // print it to stderr.
                if (mode == "msi") { try { File.WriteAllText(msiFail, msg, new UTF8Encoding(true)); } catch { } }
                try { Console.Error.WriteLine(msg); } catch { }
                return 91;
            }
        }
    }
}
