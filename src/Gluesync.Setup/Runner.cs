/*
 * Drives the unattended second half of an install and the visible launch window. Resume.Run takes
 * a machine-wide mutex, then Body reads state.json and status.json, returns early if the work is
 * done, waits for a pending reboot, rechecks preflight, runs phase-2 msiexec, and then either
 * hands the launch to a per-user task (gui mode) or launches and verifies the containers itself.
 * Every exit passes through Stop, which writes status, may send telemetry, and throws RunnerExit
 * for Run to return. StopFailed first counts the failure in state.json, so that repeated runs of
 * the resume task give up at the limit. UserLaunch.Run works in the user's session and writes the
 * final status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace Gluesync.Setup {

  /// <summary>The resume runner (silent reboot resume and the GUI's background retries): preflight recheck,
  /// phase 2, platform launch, failure counting, and the rules for the measured failures:
  ///   - a reboot code after msiexec means "Windows Installer wants a reboot", not a failure:
  ///     continuing is required, because Docker Desktop already started during the MSI;
  ///   - exit 1618 means the Windows Installer lock is taken: the step is retried;
  ///   - every failed run counts as a failure of the step: MaxAttempts (default 3) stops with Failed and
  ///     the resume task goes away.</summary>
  public sealed class Resume {
    Logger _log;
    JObj _state;
    string _installFolder;
    System.Threading.Mutex _mutex;
    /// <summary>
    /// True only when this process acquired the mutex, so that finally releases it only in that
    /// case.
    /// </summary>
    bool _owned;

    /// <summary>
    /// Reads the count fresh from state.json on every call, so a value just written by AddFailure
    /// or reset after phase 2 is seen at once; a missing state or key counts as 0.
    /// </summary>
    long Failures() { var s = Status.ReadState(); return s == null ? 0 : (s.Long("failures") ?? 0); }
    /// <summary>
    /// Stores the same number as both failures and attempt, with a timestamp, and returns it; with
    /// 1 stored, it writes and returns 2.
    /// </summary>
    long AddFailure() { long f = Failures() + 1; Status.SaveState("failures", f, "attempt", f, "lastFailureUtc", Utc.Now()); return f; }
    /// <summary>
    /// Uses maxAttempts from state.json when present, otherwise 3; it needs _state, which Body
    /// loads, so before that only the default applies.
    /// </summary>
    long Max() { return _state != null && _state.Long("maxAttempts").HasValue ? _state.Long("maxAttempts").Value : 3; }

    /// <summary>Maps the failing run's exit code (and, for msiexec 40, the error detail) to the catalog
    /// telemetry exit code and to the GS-PRE-084 detail. Evidence text never leaves the device: only the code does.</summary>
    public static Failure Classify(int code, string msiLog, IList<string> evidence) {
      // A null evidence list becomes empty, so the joins and searches below need no null checks.
      if (evidence == null) evidence = new List<string>();
      switch (code) {
        case 40: {  // phase-2 msiexec failed: the root detail is the failing custom action in the MSI log
          string roll = ""; string det = string.Join("\n", evidence);
          if (!string.IsNullOrEmpty(msiLog) && File.Exists(msiLog)) {
            try {
              string[] lines = File.ReadAllLines(msiLog);
              // Takes only the first custom action that ended with Return value 3 (failed). A line
              // "Action ended 12:01:02: InstallX. Return value 3" yields InstallX, and the loop
              // stops there.
              foreach (var l in lines) { var m = System.Text.RegularExpressions.Regex.Match(l, @"Action ended [\d:]+: (\w+)\. Return value 3"); if (m.Success) { roll = m.Groups[1].Value; break; } }
              // The searched text becomes the last 400 log lines plus the evidence. A read error
              // keeps the evidence-only text and an empty action name.
              det = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 400)).Concat(evidence));
            } catch { }
          }
          // Controlled Folder Access evidence wins over the action name, so the run is reported as
          // GS-PRE-084 even when a DockerCompose action also failed.
          string cfa = FactsProbe.FindCfaBlockEvidence(det, 60);
          if (cfa.Length > 0) return new Failure("AV_BLOCKED", "GS-PRE-084", "AV_BLOCK_OBSERVED", cfa);
          if (System.Text.RegularExpressions.Regex.IsMatch(roll, "DockerCompose")) return new Failure("COMPOSE_DOWNLOAD_FAILED", "GS-RUN-040", "PHASE2_MSIEXEC_FAILED", roll);
          // Without a readable log or a matching line, the action name is empty and the result is
          // DOCKER_INSTALL_FAILED with empty evidence.
          return new Failure("DOCKER_INSTALL_FAILED", "GS-RUN-040", "PHASE2_MSIEXEC_FAILED", roll); }
        case 50: {  // Docker did not come up: keep the AV-evidence rule first
          // Three sources are tried in order and the first non-empty text is used: the evidence
          // lines, then FactsProbe's event search, then Controlled Folder Access evidence in the
          // joined lines.
          string av = Preflight.FindAvBlockText(evidence);
          if (av.Length == 0) av = FactsProbe.FindAvBlockEvent(60);
          if (av.Length == 0) av = FactsProbe.FindCfaBlockEvidence(string.Join("\n", evidence), 60);
          if (av.Length > 0) return new Failure("AV_BLOCKED", "GS-PRE-084", "AV_BLOCK_OBSERVED", av);
          return new Failure("START_FAILED", "GS-RUN-050", "LAUNCH_FAILED", ""); }
        case 55: return new Failure("CONTAINERS_NOT_RUNNING", "GS-RUN-055", "NO_CONTAINERS_RUNNING", "");
        case 60: return new Failure("INSTALLER_ERROR", "GS-RUN-060", "MAX_FAILURES", "");
        case 70: return new Failure("INSTALLER_ERROR", "GS-RUN-070", "STATE_MISSING", "");
        default:
          // Codes 101 to 199 map to preflight catalog ids, so 184 becomes GS-PRE-084 through the
          // D3 format. An id that Preflight.Entry does not know, and any other unlisted code such
          // as 56, falls through to GS-RUN-090.
          if (code > 100 && code < 200) { string gs = "GS-PRE-" + (code - 100).ToString("D3");
            var en = Preflight.Entry(gs); if (en != null) return new Failure(en.Tel, gs, en.Name, ""); }
          return new Failure("INSTALLER_ERROR", "GS-RUN-090", "RUNNER_EXCEPTION", ""); }
    }

    /// <summary>
    /// Always ends the run by throwing RunnerExit, which Run turns into the return code, so no
    /// caller continues after it. The status write comes first, and a failure there is only logged,
    /// so the exit still happens.
    /// </summary>
    void Stop(int code, string phase, string step, string result, string message, bool removeTask,
              Dictionary<string, string> logs = null, Failure failure = null, string hint = "",
              bool? retryPending = null, long? failures = null, long? max = null) {
      _log.Write("EXIT " + code + " (" + result + "): " + message);
      try { Status.Write(new StatusArgs { Phase = phase, Step = step, Result = result, LastExitCode = (long)code,
              RebootPending = (result == "PendingReboot"), Message = message, Logs = logs ?? new Dictionary<string, string>(),
              ErrorCode = (failure != null ? failure.Detail : ""), ErrorName = (failure != null ? failure.Name : ""), Hint = hint,
              RetryPending = retryPending, Failures = failures, MaxAttempts = max }); }
      catch (Exception e) { _log.Write("status write failed: " + e.Message); }
      // Failure telemetry goes out only for a final failure, one that also removes the resume
      // task; failures that will be retried send nothing.
      if (result == "Failed" && removeTask) {
        if (failure == null) failure = Classify(code, "", null);
        // For the give-up code 60, the catalog code saved by the last StopFailed or exception
        // replaces the generic classification, so telemetry names the underlying cause under
        // MAX_FAILURES.
        if (code == 60) { var st = Status.ReadState();
          if (st != null && !string.IsNullOrEmpty(st.Str("failureTel"))) failure = new Failure(st.Str("failureTel"), st.Str("failureDetail"), "MAX_FAILURES", ""); }
        try { Telemetry.MsiFailure(failure.Tel, failure.Detail, "", _log); } catch (Exception e) { _log.Write("install_failed error (ignored): " + e.Message); }
      }
      if (result == "Succeeded") { try { Telemetry.MsiSuccess("silent", _log); } catch (Exception e) { _log.Write("telemetry error (ignored): " + e.Message); } }
      // Removing the resume task is what ends retries; the PendingReboot and
      // Windows-Installer-busy exits pass false, so the task runs again.
      if (removeTask) Tasks.Delete(Tasks.ResumeName, _log);
      throw new RunnerExit(code);
    }

    /// <summary>A run that did not succeed counts as a failure of the step. The exit code is always classified
    /// into a catalog failure, kept in state.json for the final failure report.</summary>
    void StopFailed(int code, string phase, string step, string what, Dictionary<string, string> logs = null,
                    Failure failure = null, string hint = "") {
      // With the default limit of 3, failures 1 and 2 keep the task and mark RetryPending, while
      // failure 3 sets gaveUp, which removes the task and lets Stop send telemetry.
      long f = AddFailure(); long mx = Max(); bool gaveUp = f >= mx;
      if (failure == null) failure = Classify(code, "", null);
      // The classification is stored so that a later give-up with code 60 can report the real
      // cause instead of a generic one.
      try { Status.SaveState("failureTel", failure.Tel, "failureDetail", failure.Detail, "failureExit", (long)code); } catch (Exception e) { _log.Write("state write failed: " + e.Message); }
      if (failure.Evidence.Length > 0) _log.Write("failure evidence: " + failure.Evidence);  // log only, never sent
      Stop(code, phase, step, "Failed", what + " (failure " + f + "/" + mx + (gaveUp ? "" : "; the resume task retries this step in about 5 min") + ").",
           gaveUp, logs, failure, hint, !gaveUp, f, mx);
    }

    /// <summary>Success when Docker is up with the platform containers running, which is the product's own
    /// verification.</summary>
    void CompleteIfPlatformUp(string why, int waitSeconds) {
      // When Docker is not up, this returns and the caller goes on; when it is up, the Stop below
      // throws, so code after a call runs only if the platform was not up. Callers pass 0 before a
      // launch and 120 after one.
      if (!Docker.PlatformUp(waitSeconds)) return;
      int n = Docker.RunningContainers(); int expected = Docker.ExpectedServices(_installFolder);
      Status.SaveState("phase2Done", true, "launchDoneUtc", Utc.Now(), "runningContainers", (long)n, "expectedServices", (long)expected);
      Stop(0, "done", "complete", "Succeeded", "Gluesync installed and started (" + why + "; " + n + " container(s) running"
           + (expected > 0 ? ", kit defines " + expected + " service(s)" : "") + ").", true);
    }

    public int Run() {
      Paths.EnsureDirs();
      _log = new Logger(Paths.Log("resume.log"), "pid", false);
      try {
        _log.Write("Resume runner started as " + Environment.UserDomainName + "\\" + Environment.UserName + " (uptime " + (Environment.TickCount / 60000) + " min)");

        // Overlap-proof: several runners can want to own the install. A second runner must not flap the
        // status or charge a failure; it yields quietly.
        _mutex = new System.Threading.Mutex(false, @"Global\GluesyncInstallerResume");
        // WaitOne(0) never blocks. An abandoned mutex still grants ownership to the waiter, so the
        // next runner takes over instead of yielding forever to a dead process.
        try { _owned = _mutex.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { _owned = true; _log.Write("Previous runner died holding the lock (abandoned mutex); taking over."); }
        if (!_owned) { _log.Write("Another resume runner is active; exiting (75, no status change, no failure counted)."); return 75; }

        return Body();
      } catch (RunnerExit x) {
        return x.Code;
      } catch (Exception e) {
        // _curPhase and _curStep are updated as Body advances, so the message names the step that
        // threw.
        string msg = "Unexpected error in the resume runner at " + _curPhase + "/" + _curStep + ": " + e.Message;
        _log.Write("EXCEPTION: " + msg + "\r\n" + e);
        // An unexpected exception is charged like a failed step, and its catalog code is saved for
        // a later give-up report. The resume task is kept, so the next run either retries or stops
        // with 60 at the limit. Each write is guarded so that 90 is still returned.
        long f = 0; try { f = AddFailure(); } catch (Exception e2) { _log.Write("failure count update failed: " + e2.Message); }
        try { Status.Write(new StatusArgs { Phase = _curPhase, Step = _curStep, Result = "Failed", LastExitCode = 90L,
                Message = msg + " (failure " + f + "; retried by the resume task unless the max is reached).",
                ErrorCode = "GS-RUN-090", ErrorName = "RUNNER_EXCEPTION" }); }
        catch (Exception e2) { _log.Write("status write failed: " + e2.Message); }
        try { Status.SaveState("failureTel", "INSTALLER_ERROR", "failureDetail", "GS-RUN-090", "failureExit", 90L); } catch { }
        return 90;
      } finally {
        // Release happens only when acquired, because releasing a mutex the thread does not own
        // throws.
        if (_owned && _mutex != null) { try { _mutex.ReleaseMutex(); } catch (Exception e) { _log.Write("mutex release: " + e.Message); } }
      }
    }

    int Body() {
      // Loads _state here, which Max and every state read below depend on.
      _state = Status.ReadState();
      // Stop throws, so a null state never reaches the reads on the following lines.
      if (_state == null || string.IsNullOrEmpty(_state.Str("msiPath"))) Stop(70, "phase2", "resume-start", "Failed", "state.json is missing or corrupt; re-run the installer.", true);
      _installFolder = !string.IsNullOrEmpty(_state.Str("installFolder")) ? _state.Str("installFolder") : Paths.DefaultInstallFolder;
      string installMode = !string.IsNullOrEmpty(_state.Str("installMode")) ? _state.Str("installMode") : "silent";
      bool phase2Done = _state.Bool("phase2Done");
      long max = Max(); JObj status = Status.ReadStatus();
      _log.Write("installMode=" + installMode + " phase2Done=" + phase2Done + " failures=" + Failures() + "/" + max
        + " status=" + (status != null ? status.Str("phase") + "/" + status.Str("step") + "/" + status.Str("result") : "none"));

      // A stale trigger finding success, or a launch already handed to the user task, only removes
      // the resume task and exits.
      if (status != null && (status.Str("result") == "Succeeded" || status.Str("result") == "PendingUserLaunch")) {  // the elevated user-launch task owns Succeeded now
        _log.Write("Nothing to do (status " + status.Str("result") + ").");
        Tasks.Delete(Tasks.ResumeName, _log);
        return 0;
      }
      // In silent mode, a finished phase 2 or a status already in launch or done is checked first,
      // so a platform that came up meanwhile ends as Succeeded before the failure limit applies.
      if (installMode == "silent" && (phase2Done || (status != null && (status.Str("phase") == "launch" || status.Str("phase") == "done"))))
        CompleteIfPlatformUp("verified: docker running with containers up", 0);
      // Reaching the limit stops with 60 and removes the task; Stop then reports the failure
      // stored by the last failed run.
      if (Failures() >= max)
        Stop(60, phase2Done ? "launch" : "phase2", "resume-start", "Failed", "Gave up after " + max + " failures. Collect diagnostics and contact support.", true);

      if (!phase2Done) {
        // If Boot.Rebooted finds the awaited restart has not happened, exit 3010 keeps the task
        // and counts no failure, so the check repeats at the next startup.
        if (_state.Bool("rebootPending")) {
          string ev; bool ok = Boot.Rebooted(_state, out ev);
          _log.Write("Reboot check: " + ev);
          if (!ok) Stop(3010, "reboot", "resume-wait-reboot", "PendingReboot", "Reboot required before phase 2; it resumes automatically at the next startup.", false);
          Status.SaveState("rebootPending", false, "rebootDoneUtc", Utc.Now(), "rebootEvidence", ev);
        }
        string msi = _state.Str("msiPath");
        // A missing cached MSI is final: code 70 removes the task without counting an attempt.
        if (!File.Exists(msi)) Stop(70, "phase2", "resume-start", "Failed", "The cached MSI is missing (" + msi + "); re-run the installer.", true);

        // Wait (bounded) for the network after a reboot: the Docker Compose plugin is fetched by the MSI.
        DateTime netDeadline = DateTime.UtcNow.AddMinutes(10); bool dns = false;
        // Resolves the host every 15 s for up to 10 minutes. The outcome is only logged, and phase
        // 2 runs even if DNS never answered.
        while (DateTime.UtcNow < netDeadline) {
          try { System.Net.Dns.GetHostAddresses("download.docker.com"); dns = true; break; } catch { System.Threading.Thread.Sleep(15000); }
        }
        _log.Write("Network wait done (DNS ok: " + dns + ").");

        // Recheck with the current facts (the world can have changed since validation); a block stops before
        // msiexec with its own code instead of reporting as an install failure.
        _curStep = "preflight-phase2";
        Report pr = null;
        // Recheck errors are swallowed and leave pr null, so only an explicit block stops the run.
        // A block is charged as a failure using the report's own exit and catalog codes.
        try {
          var acceptCodes = Preflight.AcceptList(_state.Str("accept") ?? "");
          var checks2 = Preflight.Run(FactsProbe.Gather(_installFolder, "phase2", false), "phase2", acceptCodes);
          pr = Preflight.MakeReport(checks2, "phase2");
          foreach (string ln in Preflight.FormatLines(checks2)) _log.Write("phase-2 recheck: " + ln);
          JsonFile.WriteAtomic(Paths.Log("preflight-phase2.json"), pr.ToJson());
        } catch (Exception e) { _log.Write("phase-2 recheck error (ignored, phase 2 continues): " + e.Message); pr = null; }
        if (pr != null && pr.Result == "block") StopFailed(pr.ExitCode, "phase2", "preflight-phase2", pr.ErrorCode + " " + pr.ErrorName + ": " + pr.Message,
          Status.Logs("preflight", Paths.Log("preflight-phase2.json")), new Failure(pr.TelemetryCode, pr.ErrorCode, pr.ErrorName, ""), pr.Hint);
        _log.Write("phase-2 recheck: " + (pr != null ? pr.Result : "skipped"));

        _curPhase = "phase2"; _curStep = "msiexec";
        // The log name uses local time to the second and is fixed for this run, so the busy
        // retries below all write to the same log.
        string installLog = Paths.Log("msi-phase2-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        // REINSTALL=ALL with REINSTALLMODE=vomus reinstalls every feature of the registered
        // package. /qn and /norestart keep msiexec silent and stop it from rebooting. /l*vx writes
        // the verbose log that Classify parses on failure.
        string args = "/i \"" + msi + "\" AFTERREBOOT=1 GLUESYNC_RESUMED=1 REINSTALL=ALL REINSTALLMODE=vomus /qn /norestart /l*vx \"" + installLog + "\"";
        DateTime busyDeadline = DateTime.UtcNow.AddMinutes(30);
        // If exit 1618 keeps coming back, attempts repeat every 30 s until the 30-minute deadline,
        // roughly 60 tries; any other code leaves the loop at once.
        int ec; do {
          Status.Write(new StatusArgs { Phase = "phase2", Step = "msiexec", Result = "InProgress", Message = "Phase 2 (Docker engine) running.", Logs = Status.Logs("msiPhase2", installLog, "resume", _log.FilePath) });
          _log.Write("msiexec " + args);
          ec = Proc.Run(Path.Combine(Paths.System32, "msiexec.exe"), args, -1, _log, "msiexec", false, null, null).ExitCode;
          _log.Write("phase-2 msiexec exit " + ec);
          if (ec != 1618) break;  // 1618 = Windows Installer busy: another installation runs, retry shortly
          System.Threading.Thread.Sleep(30000);
        } while (DateTime.UtcNow < busyDeadline);
        // When Windows Installer is still busy at the deadline, the run ends InProgress, keeps the
        // resume task and counts no failure.
        if (ec == 1618) Stop(1618, "phase2", "msiexec", "InProgress", "Windows Installer busy for 30 min; the resume task retries in about 5 min.", false);

        // Any non-zero exit that is not a reboot request is classified as 40 with the log, so the
        // reported cause is the failing action or Controlled Folder Access evidence rather than
        // the raw msiexec code.
        if (ec != 0 && !Status.IsRebootCode(ec)) {
          Failure fail = Classify(40, installLog, null);  // root action (AV-store rollback) or DockerCompose, never the raw 40.
          bool avFail = fail.Tel == "AV_BLOCKED";
          string hintF = avFail ? "Microsoft Defender Controlled Folder Access blocked Docker (GS-PRE-084: " + fail.Evidence
            + "). Allow it: Add-MpPreference -ControlledFolderAccessAllowedApplications 'C:\\Program Files\\Docker\\dockerd.exe','C:\\Program Files\\Docker\\docker.exe', then run the installer again." : "";
          StopFailed(40, "phase2", "msiexec", "Phase-2 msiexec failed with exit " + ec + (avFail ? ": GS-PRE-084 AV_BLOCK_OBSERVED (Controlled Folder Access)" : ""), Status.Logs("msiPhase2", installLog), fail, hintF);
        }
        if (Status.IsRebootCode(ec)) _log.Write("phase 2 returned " + ec + " (reboot requested); continuing, Docker is already started by the MSI.");

        // Saving phase2Done before the launch makes later runs skip msiexec. Resetting failures
        // and attempt to 0 gives the launch step its own full budget of attempts.
        Status.SaveState("phase2Done", true, "phase2DoneUtc", Utc.Now(), "phase2ExitCode", (long)ec, "failures", 0L, "attempt", 0L);
        phase2Done = true;
        _log.Write("phase2Done recorded; msiexec will not run again.");
      } else _log.Write("Phase 2 already done (state.phase2Done); skipping msiexec, resuming at launch/verify.");

      // In gui mode the runner never launches the platform itself: it registers the user launch
      // task, writes PendingUserLaunch and removes its own task.
      if (installMode == "gui") {                    // visible user launch
        _curPhase = "launch"; _curStep = "register-user-launch";
        // docker-compose pull/up must run in the installing user's desktop session: register GluesyncUserLaunch
        // for that user, start it at once when he is already signed in, and at his next logon otherwise.
        // The silent mode launches directly.
        string installUserSid = _state.Str("installUserSid") ?? "";
        string account = "";
        try {
          // With no stored SID, the task is registered with an empty account, and the
          // Administrators group name is then used only in the status text and state.
          account = installUserSid.Length > 0 ? Session.AccountFromSid(installUserSid) : "";
          string selfExe = Path.Combine(Paths.GsRoot, "gluesync-setup.exe");
          var reg = Tasks.Register(Tasks.UserLaunchName, Tasks.UserLaunchXml(selfExe, "user-launch", account), _log);
          // A non-zero schtasks exit becomes an exception so that the catch below charges it as
          // exit 56, which Classify maps to GS-RUN-090.
          if (reg.ExitCode != 0) throw new InvalidOperationException("schtasks /Create exited " + reg.ExitCode + ": " + string.Join(" ", reg.AllLines));
          if (account.Length == 0) account = @"BUILTIN\Administrators";
          Status.SaveState("userLaunchTask", Tasks.Folder + Tasks.UserLaunchName, "userLaunchAccount", account);
          _log.Write("Registered " + Tasks.Folder + Tasks.UserLaunchName + " for " + account + " (Interactive, AtLogOn).");
        } catch (Exception e) { StopFailed(56, "launch", "register-user-launch", "Phase 2 done, but the user launch task could not be registered: " + e.Message); }
        bool loggedOn = Session.LoggedOn(installUserSid);
        string uStep = loggedOn ? "user-launch-started" : "await-user-logon";
        string uMsg = loggedOn ? "Phase 2 done; opening the launch window in the session of " + account + "."
                                : "Phase 2 done; the launch window opens when " + account + " signs in.";
        // PendingUserLaunch makes later resume runs exit at once, which leaves Succeeded to the
        // launch window.
        Status.Write(new StatusArgs { Phase = "launch", Step = uStep, Result = "PendingUserLaunch", LastExitCode = 0L, Message = uMsg, Logs = Status.Logs("userLaunch", Paths.Log("user-launch.log")) });
        if (loggedOn) {
          if (Tasks.Run(Tasks.UserLaunchName, _log)) _log.Write("User launch task started now (user signed in).");
          else _log.Write("schtasks /Run failed; the AtLogOn trigger still fires at the next sign-in.");
        }
        _log.Write("EXIT 0 (PendingUserLaunch): " + uMsg);
        // This path returns without Stop, so the runner sends no telemetry here; the launch window
        // reports the outcome.
        Tasks.Delete(Tasks.ResumeName, _log);
        return 0;
      }
      // If phase 2 already left containers running, the run ends as Succeeded here and the launch
      // is skipped.
      CompleteIfPlatformUp("verified after phase 2: containers already up", 0);  // the common successful path: done, no launch
      _curPhase = "launch"; _curStep = "launch-platform";
      Status.Write(new StatusArgs { Phase = "launch", Step = "launch-platform", Result = "InProgress", LastExitCode = 0L, Message = "Starting the Gluesync platform (docker-compose pull/up).", Logs = Status.Logs("launch", Paths.LaunchLog) });
      int lc = Launch.Run(_installFolder, false, _log);
      _log.Write("platform launch exit " + lc);
      if (lc != 0) {
        // The last 200 lines of the launch log feed the AV evidence checks of Classify case 50.
        List<string> ltail = Tail(Paths.LaunchLog, 200);
        Failure lfail = Classify(50, "", ltail);
        string hint = (lfail.Tel == "AV_BLOCKED") ? "Security software blocked Docker (GS-PRE-084). Exclude: C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe" : "";
        StopFailed(50, "launch", "launch-platform", "Platform launch failed (exit " + lc + ")", Status.Logs("launch", Paths.LaunchLog), lfail, hint);
      }
      _curStep = "verify-containers";
      // A zero launch exit counts only once containers are seen running; otherwise the step fails
      // below with 55.
      CompleteIfPlatformUp("silent, headless launch", 120);  // a slow first start is not a failure: wait up to 2 min
      StopFailed(55, "launch", "verify-containers", "the platform start exited 0 but no container is running after 2 min",
        Status.Logs("launch", Paths.LaunchLog));
      return 55;
    }

    /// <summary>
    /// Example: with 500 lines and n = 200, it reads from index 300 and takes 200; with 50 lines it
    /// takes all 50. Any read error yields an empty list.
    /// </summary>
    public static List<string> Tail(string file, int n) { try { string[] a = File.ReadAllLines(file); return new List<string>(a).GetRange(Math.Max(0, a.Length - n), Math.Min(n, a.Length - Math.Max(0, a.Length - n))); } catch { return new List<string>(); } }
    /// <summary>
    /// These start values match the beginning of Body, so an exception before any step reports
    /// phase2/resume-start.
    /// </summary>
    string _curPhase = "phase2", _curStep = "resume-start";
  }

  /// <summary>The visible platform-launch window opened by the user launch task in the logged-on user's session.
  /// It removes its task, runs the launcher (which writes its own log), writes the authoritative visible-run
  /// status (success, or failure with AV evidence) the GUI polls, and keeps the window open until the user
  /// confirms when asked to wait.</summary>
  public static class UserLaunch {
    /// <summary>
    /// wait makes finally hold the console open on every return path, failures included.
    /// </summary>
    public static int Run(bool wait) {
      Paths.EnsureDirs();
      var log = new Logger(Paths.Log("user-launch.log"), "ps", false);
      try {
        // Stale-trigger guard: if the launch is already running or finished, a later logon must not reopen
        // the window and restart compose.
        JObj cur = Status.ReadStatus();
        // Exits only when all three match: a launch that is running or finished from this window,
        // or complete. PendingUserLaunch and Failed statuses pass, and the launch runs.
        if (cur != null && (cur.Str("result") == "Succeeded" || cur.Str("result") == "InProgress")
            && (cur.Str("phase") == "launch" || cur.Str("phase") == "done")
            && (cur.Str("step") == "user-launch" || cur.Str("step") == "complete")) {
          log.Write("Launch already " + cur.Str("result") + " (step " + cur.Str("step") + "); nothing to do.");
          Tasks.Delete(Tasks.UserLaunchName, log);
          return 0;
        }
        // The task is deleted before launching so that a later logon does not open the window
        // again.
        Tasks.Delete(Tasks.UserLaunchName, log);  // a re-run never piles another GluesyncUserLaunch on logon
        try { Console.Title = "Gluesync platform launch"; } catch { }
        JObj st = Status.ReadState(); string folder = st != null && !string.IsNullOrEmpty(st.Str("installFolder")) ? st.Str("installFolder") : Paths.DefaultInstallFolder;
        log.Write("Window opened as " + Environment.UserDomainName + "\\" + Environment.UserName + "; starting the platform in " + folder);
        Status.Write(new StatusArgs { Phase = "launch", Step = "user-launch", Result = "InProgress", Message = "Launch window open; starting the Gluesync platform (docker-compose pull/up).", Logs = Status.Logs("launch", Paths.LaunchLog, "userLaunch", log.FilePath) });
        int ec;
        // An exception from the launcher is reported as GS-RUN-090 with telemetry, and 90 is
        // returned.
        try { ec = Launch.Run(folder, true, log); }
        catch (Exception e) {
          log.Write("platform launch threw: " + e.Message);
          Status.Write(new StatusArgs { Phase = "launch", Step = "user-launch", Result = "Failed", LastExitCode = 90L, Message = "Launch window error: " + e.Message, Logs = Status.Logs("launch", Paths.LaunchLog), ErrorCode = "GS-RUN-090", ErrorName = "RUNNER_EXCEPTION" });
          Telemetry.MsiFailure("INSTALLER_ERROR", "GS-RUN-090", "", log);
          Console.WriteLine("Gluesync launch FAILED: " + e.Message);
          return 90;
        }
        log.Write("platform launch exit " + ec);
        if (ec != 0) {
          // Only the launch log text and FactsProbe's event search are tried here. No failure is
          // counted, and telemetry is sent for each failed window run.
          string av = Preflight.FindAvBlockText(Resume.Tail(Paths.LaunchLog, 200));
          if (av.Length == 0) av = FactsProbe.FindAvBlockEvent(60);
          if (av.Length > 0) {
            log.Write("AV evidence: " + av);
            Status.Write(new StatusArgs { Phase = "launch", Step = "user-launch", Result = "Failed", LastExitCode = (long)ec, Message = "Platform launch failed (exit " + ec + "): security software blocked Docker (" + av + "). See " + Paths.LaunchLog + ".", Logs = Status.Logs("launch", Paths.LaunchLog), ErrorCode = "GS-PRE-084", ErrorName = "AV_BLOCK_OBSERVED", Hint = "Exclude: C:\\ProgramData\\docker (the data-root, including windowsfilter), C:\\Program Files\\Docker\\dockerd.exe, docker.exe, docker-compose.exe, C:\\Windows\\System32\\vmcompute.exe, vmwp.exe" });
            Console.WriteLine("GS-PRE-084 AV_BLOCK_OBSERVED: security software blocked Docker. " + av);
            Telemetry.MsiFailure("AV_BLOCKED", "GS-PRE-084", "", log);
          } else {
            Status.Write(new StatusArgs { Phase = "launch", Step = "user-launch", Result = "Failed", LastExitCode = (long)ec, Message = "Platform launch failed (exit " + ec + "). See " + Paths.LaunchLog + ".", Logs = Status.Logs("launch", Paths.LaunchLog), ErrorCode = "GS-RUN-050", ErrorName = "LAUNCH_FAILED" });
            Telemetry.MsiFailure("START_FAILED", "GS-RUN-050", "", log);
          }
          Console.WriteLine("Gluesync launch FAILED (exit " + ec + "). Logs: " + Paths.LaunchLog + " and " + Paths.LogDir);
          return ec;
        }
        // A zero exit is accepted only after PlatformUp with 120 confirms containers, matching the
        // resume runner's verification.
        if (!Docker.PlatformUp(120)) {
          Status.Write(new StatusArgs { Phase = "launch", Step = "verify-containers", Result = "Failed", LastExitCode = 55L, Message = "the platform start exited 0 but no container is running.", Logs = Status.Logs("launch", Paths.LaunchLog), ErrorCode = "GS-RUN-055", ErrorName = "NO_CONTAINERS_RUNNING" });
          Telemetry.MsiFailure("CONTAINERS_NOT_RUNNING", "GS-RUN-055", "", log);
          Console.WriteLine("Gluesync launch finished but no container is running. Check docker ps and the logs.");
          return 55;
        }
        // done/complete/Succeeded is the status that both the stale-trigger guard above and the
        // resume runner treat as finished.
        Status.Write(new StatusArgs { Phase = "done", Step = "complete", Result = "Succeeded", LastExitCode = 0L, Message = "Gluesync installed and started (gui, visible launch window).", Logs = Status.Logs("launch", Paths.LaunchLog) });
        log.Write("Succeeded.");
        Telemetry.MsiSuccess("gui", log);
        Console.WriteLine("Gluesync platform is up. You can close this window.");
        return 0;
      } finally {
        if (wait) { try { Console.WriteLine(); Console.WriteLine("Press Enter to close this window."); Console.ReadLine(); } catch { } }
      }
    }
  }
}
