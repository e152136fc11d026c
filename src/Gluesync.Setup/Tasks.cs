/*
 * Builds Task Scheduler XML for a resume task and a user-launch task, and drives schtasks.exe to
 * create, run, delete and export tasks under the Folder prefix. The resume task runs as S-1-5-18
 * (LocalSystem) at boot and also repeats every five minutes for a day. The user-launch task runs
 * at logon. Register first writes the XML to a file in the log directory, then creates or replaces
 * the task from that file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Gluesync.Setup
{
    // Scheduled tasks under \MOLO17\.
    public static class Tasks
    {
        public const string Folder = "\\CALVEBEX\\";
        public const string ResumeName = "GluesyncInstallerResume";
        public const string UserLaunchName = "GluesyncUserLaunch";

        /// <summary>
        /// Escapes XML special characters so that paths and arguments keep the task document well
        /// formed. A null input becomes an empty string.
        /// </summary>
        static string Esc(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }
        /// <summary>
        /// Formats local time with no zone suffix, the form written into StartBoundary.
        /// </summary>
        static string Local(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }

        // Boot trigger plus a 5 minute repetition fallback for 24h.
        public static string ResumeXml(string exe, string args)
        {
            // The repetition starts two minutes from now and fires every PT5M for P1D.
            // StartWhenAvailable lets a missed run start late, and IgnoreNew stops a second
            // instance while one is running.
            string boundary = Local(DateTime.Now.AddMinutes(2));
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><Author>CALVEBEX</Author><Description>Gluesync installer: resumes the installation after the restart (phase 2) and starts the platform.</Description></RegistrationInfo>\r\n" +
"  <Triggers>\r\n" +
"    <BootTrigger><Enabled>true</Enabled></BootTrigger>\r\n" +
"    <TimeTrigger><Repetition><Interval>PT5M</Interval><Duration>P1D</Duration><StopAtDurationEnd>false</StopAtDurationEnd></Repetition><StartBoundary>" + boundary + "</StartBoundary><Enabled>true</Enabled></TimeTrigger>\r\n" +
"  </Triggers>\r\n" +
"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
"  <Settings>\r\n" +
"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
"    <AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n" +
"    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\r\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n" +
"    <DisallowStartOnRemoteAppSession>false</DisallowStartOnRemoteAppSession><UseUnifiedSchedulingEngine>true</UseUnifiedSchedulingEngine><WakeToRun>false</WakeToRun>\r\n" +
"    <ExecutionTimeLimit>PT2H</ExecutionTimeLimit><Priority>7</Priority>\r\n" +
"  </Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + Esc(exe) + "</Command><Arguments>" + Esc(args) + "</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
        }

        public static string UserLaunchXml(string exe, string args, string account)
        {
            string principal, logon;
            // With an account, the task runs in that user's interactive session and fires only at
            // their logon. Without one, it runs under the group S-1-5-32-544 (Administrators) and
            // fires at any logon.
            if (!String.IsNullOrEmpty(account))
            {
                principal = "<Principal id=\"Author\"><UserId>" + Esc(account) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal>";
                logon = "<LogonTrigger><Enabled>true</Enabled><UserId>" + Esc(account) + "</UserId></LogonTrigger>";
            }
            else
            {
                principal = "<Principal id=\"Author\"><GroupId>S-1-5-32-544</GroupId><RunLevel>HighestAvailable</RunLevel></Principal>";
                logon = "<LogonTrigger><Enabled>true</Enabled></LogonTrigger>";
            }
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
"  <RegistrationInfo><Author>CALVEBEX</Author><Description>Gluesync installer: opens the platform launch window in the installing user's session.</Description></RegistrationInfo>\r\n" +
"  <Triggers>" + logon + "</Triggers>\r\n" +
"  <Principals>" + principal + "</Principals>\r\n" +
"  <Settings>\r\n" +
"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
"    <AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n" +
"    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\r\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun>\r\n" +
"    <ExecutionTimeLimit>PT6H</ExecutionTimeLimit><Priority>7</Priority>\r\n" +
"  </Settings>\r\n" +
"  <Actions Context=\"Author\"><Exec><Command>" + Esc(exe) + "</Command><Arguments>" + Esc(args) + "</Arguments></Exec></Actions>\r\n" +
"</Task>\r\n";
        }

        /// <summary>
        /// Uses the full System32 path instead of a PATH lookup.
        /// </summary>
        static string Schtasks { get { return Path.Combine(Paths.System32, "schtasks.exe"); } }

        public static ProcResult Register(string name, string xml, Logger log)
        {
            Paths.EnsureDirs();
            string xmlFile = Path.Combine(Paths.LogDir, name + "-task.xml");
            // Encoding.Unicode writes UTF-16 with a byte order mark, matching the encoding named
            // in the XML declaration.
            File.WriteAllText(xmlFile, xml, System.Text.Encoding.Unicode);
            // /F replaces an existing task of the same name, so registering twice overwrites it.
            // Each schtasks call here is bounded by a 60-second timeout.
            var r = Proc.Run(Schtasks, Proc.Join("/Create", "/TN", Folder + name, "/XML", xmlFile, "/F"), 60000, log, "schtasks", false, null, null);
            if (log != null) log.Write("schtasks /Create " + Folder + name + " exit " + r.ExitCode);
            return r;
        }

        public static bool Run(string name, Logger log)
        {
            var r = Proc.Run(Schtasks, Proc.Join("/Run", "/TN", Folder + name), 60000, log, "schtasks", false, null, null);
            return r.ExitCode == 0;
        }

        public static void Delete(string name, Logger log)
        {
            // The result is only logged, never returned, so callers cannot tell whether the task
            // was removed.
            var r = Proc.Run(Schtasks, Proc.Join("/Delete", "/TN", Folder + name, "/F"), 60000, null, "native", false, null, null);
            if (log != null) log.Write(r.ExitCode == 0 ? "Task " + Folder + name + " removed." : "Could not remove the task " + Folder + name + " (exit " + r.ExitCode + ").");
        }

        // Exported task XML (null when the task does not exist).
        public static string Query(string name)
        {
            var r = Proc.Run(Schtasks, Proc.Join("/Query", "/TN", Folder + name, "/XML"), 60000, null, "native", false, null, null);
            // Any nonzero exit yields null, not only a missing task.
            if (r.ExitCode != 0) return null;
            // The captured output lines are rejoined with CRLF into one XML string.
            return String.Join("\r\n", new List<string>(r.StdOut).ToArray());
        }
    }
}
