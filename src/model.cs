/*
 * Records installer progress in two JSON files and runs the download, kit extraction and
 * Containers feature steps that report into them. Status.Write rebuilds status.json on every call
 * from the caller's StatusArgs, the previous status.json and the attempt and installMode values in
 * state.json. Every such file goes through JsonFile, which reads leniently and replaces files via
 * a temporary copy. Each step logs through Logger. On failure each step writes a Failed status;
 * Download and Kit add an error code and hint, and also send failure telemetry when the failure is
 * in phase1. TelemetryResult and HostFacts only carry data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Threading;

namespace Gluesync.Setup {
  // Append-only timestamped log; the marker format is configurable.
  public sealed class Logger {
    private readonly string _path;
    /// <summary>
    /// Any value outside the three named cases, including the default "ps", falls through to the
    /// dash-separated layout in Write.
    /// </summary>
    private readonly string _format; // "ps" | "pid" | "iso" | "plain"
    /// <summary>
    /// When true, Write also prints the bare message, without a timestamp, to the console; Append
    /// never echoes.
    /// </summary>
    public bool Echo;

    public string FilePath { get { return _path; } }

    public Logger(string path, string format = "ps", bool echo = false) {
      _path = path;
      _format = format;
      Echo = echo;
      // Creating the parent directory here lets the first Append succeed; a path whose directory
      // part is null or invalid throws here and is swallowed, so the problem only shows as lines
      // that Append silently drops.
      try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { }
    }

    public void Write(string msg) {
      DateTime d = DateTime.Now;          // local time
      string marker;
      // Example layouts for message "x": pid gives "<time> [1234] - x", iso gives "[<date>T<time>]
      // x", plain gives "<time> x", anything else gives "<time> - x".
      if (_format == "pid") {
        int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        marker = d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" + pid + "] - " + msg;
      } else if (_format == "iso") {
        marker = "[" + d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "] " + msg;
      } else if (_format == "plain") {
        marker = d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + msg;
      } else {
        marker = d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " - " + msg;
      }
      Append(marker);
      if (Echo) {
        try { Console.WriteLine(msg); } catch { }
      }
    }

    public void Append(string line) {
      // The encoder emits no byte-order mark, so a log file created here starts directly with
      // text.
      Encoding utf8 = new UTF8Encoding(false);
      // Up to five tries: an IOException, such as the file being held by another writer, waits 50
      // ms and retries. After the fifth failure the line is lost without an error, so the
      // worst-case delay is about 250 ms.
      for (int attempt = 0; attempt < 5; attempt++) {
        try {
          File.AppendAllText(_path, line + "\r\n", utf8);
        } catch (IOException) {
          Thread.Sleep(50);
          continue;
        } catch { }
        break;
      }
    }
  }

  // JSON file helpers: reads as UTF-8, writes atomically.
  public static class JsonFile {
    /// <summary>
    /// A missing file, an unreadable file and invalid JSON all give null, so callers treat every
    /// case as "no previous data".
    /// </summary>
    public static JObj Read(string path) {
      try {
        if (!File.Exists(path)) return null;
        // Encoding.UTF8 skips a leading byte-order mark, which matters because WriteAtomic writes
        // one.
        return Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
      } catch { return null; }
    }

    // Atomic replace with retry (antivirus mid-scan etc).
    public static void WriteAtomic(string path, object value) {
      // GetFullPath makes a bare file name still yield a directory to create.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      string txt = Json.Serialize(value, true);
      // The temporary file sits beside the target, so the replace or move stays within one
      // directory.
      string tmp = path + ".tmp";
      File.WriteAllText(tmp, txt, new UTF8Encoding(true));
      int attempt = 0;
      while (true) {
        try {
          // File.Replace needs an existing destination, so the first write of a file uses Move
          // instead; with a null backup name no backup copy is kept.
          if (File.Exists(path)) File.Replace(tmp, path, null);
          else File.Move(tmp, path);
          break;
        } catch (IOException) {
          // Ten tries in all (attempt 0 to 9), with 100 ms between them, so about 900 ms of
          // waiting before the last error reaches the caller.
          if (attempt >= 9) throw;
          Thread.Sleep(100);
        } catch (UnauthorizedAccessException) {
          if (attempt >= 9) throw;
          Thread.Sleep(100);
        }
        // Only reached after a caught exception, because a successful swap breaks out first.
        attempt++;
      }
    }
  }

  // The phase status model: state.json (durable) + status.json (GUI view).
  public sealed class StatusArgs {
    /// <summary>
    /// Status.Write throws ArgumentException for any phase or result outside these lists.
    /// </summary>
    public string Phase;   // preflight|phase1|reboot|phase2|launch|done
    public string Step;
    public string Result;  // InProgress|PendingReboot|PendingUserLaunch|Succeeded|Failed
    public string Message = "";
    /// <summary>
    /// Typed as object so it can be written as JSON null; callers in this file pass long values.
    /// </summary>
    public object LastExitCode;
    public bool RebootPending;
    /// <summary>
    /// These entries are merged over the previous status logs, so a key recorded by one step
    /// persists across later writes.
    /// </summary>
    public Dictionary<string, string> Logs = new Dictionary<string, string>();
    public List<object> Warnings;   // null keeps the previous values across writes
    public List<object> Checks;
    /// <summary>
    /// A non-empty ErrorCode is the only switch that adds the error block (errorName, severity,
    /// hint) to status.json.
    /// </summary>
    public string ErrorCode = "";
    public string ErrorName = "";
    public string Hint = "";
    // Set by download failures on the resume path: whether further attempts are pending.
    // Failures and MaxAttempts are written only together with RetryPending.
    public bool? RetryPending;
    public long? Failures;
    public long? MaxAttempts;
  }

  public static class Status {
    /// <summary>
    /// Stored as long so that the large positive entry fits; Containers treats a match as success
    /// with a pending reboot.
    /// </summary>
    public static readonly long[] RebootCodes = { 3010, 1641, -2147021886, 2147945410 };
    private static readonly string[] Phases = { "preflight", "phase1", "reboot", "phase2", "launch", "done" };
    private static readonly string[] Results = { "InProgress", "PendingReboot", "PendingUserLaunch", "Succeeded", "Failed" };

    public static bool IsRebootCode(long c) { return Array.IndexOf(RebootCodes, c) >= 0; }

    public static void Write(StatusArgs a) {
      // Validation comes before any file access, so a bad phase or result leaves status.json
      // unchanged.
      if (Array.IndexOf(Phases, a.Phase) < 0) throw new ArgumentException("phase " + a.Phase);
      if (Array.IndexOf(Results, a.Result) < 0) throw new ArgumentException("result " + a.Result);
      Paths.EnsureDirs();
      string now = Utc.Now();
      // Null when status.json is missing or unparsable; then startedUtc becomes now and nothing is
      // carried over.
      JObj prev = JsonFile.Read(Paths.StatusPath);
      // startedUtc resets at preflight and at phase1 start, unless phase1 starts while the
      // preflight is still in progress; then startedUtc stays.
      bool preflightInProgress = prev != null && prev.Str("phase") == "preflight"
                                && prev.Str("result") == "InProgress";
      // Example: the previous status is preflight/InProgress and this call is phase1/start, so
      // resetStarted is false and startedUtc is kept. If the preflight had already Succeeded,
      // startedUtc restarts at now. Other phase1 steps never reset it.
      bool resetStarted = a.Phase == "preflight"
                           || (a.Phase == "phase1" && a.Step == "start" && !preflightInProgress);
      string startedUtc = (prev != null && !string.IsNullOrEmpty(prev.Str("startedUtc")) && !resetStarted)
                          ? prev.Str("startedUtc") : now;

      // Precedence is caller entries over previous entries over this directory, so a "dir"
      // recorded earlier overrides Paths.LogDir.
      JObj logs = new JObj();
      logs["dir"] = Paths.LogDir;
      JObj prevLogs = prev != null ? prev.Obj("logs") : null;
      if (prevLogs != null) foreach (KeyValuePair<string, object> kv in prevLogs) logs[kv.Key] = kv.Value;
      foreach (KeyValuePair<string, string> kv in a.Logs) logs[kv.Key] = kv.Value;

      // attempt and installMode come only from state.json, never from the caller; attempt stays 0
      // when the key is absent or not numeric.
      long attempt = 0;
      string installMode = null;
      JObj st = JsonFile.Read(Paths.StatePath);
      if (st != null) {
        if (st.Has("attempt")) attempt = st.Long("attempt").GetValueOrDefault();
        if (!string.IsNullOrEmpty(st.Str("installMode"))) installMode = st.Str("installMode");
      }

      JObj status = new JObj();
      status["schemaVersion"] = 2L;
      status["product"] = "Gluesync platform (Windows installer)";
      status["phase"] = a.Phase;
      status["step"] = a.Step;
      status["lastExitCode"] = a.LastExitCode;
      status["rebootPending"] = a.RebootPending;
      status["result"] = a.Result;
      status["installMode"] = installMode;
      status["attempt"] = attempt;
      status["message"] = a.Message == null ? "" : a.Message;
      status["startedUtc"] = startedUtc;
      status["updatedUtc"] = now;
      // Non-terminal results write an explicit null, so a later InProgress write clears an earlier
      // finish time.
      status["finishedUtc"] = (a.Result == "Succeeded" || a.Result == "Failed") ? now : (object)null;
      status["logs"] = logs;
      // retryPending, failures and maxAttempts are emitted together when the caller set RetryPending.
      if (a.RetryPending.HasValue) {
        status["retryPending"] = a.RetryPending.Value;
        // The caller may leave Failures or MaxAttempts unset; they are then written as null beside
        // retryPending.
        status["failures"] = a.Failures;
        status["maxAttempts"] = a.MaxAttempts;
      }
      // status is rebuilt from scratch, so error fields from an earlier write disappear on the
      // next write that has no ErrorCode.
      if (!string.IsNullOrEmpty(a.ErrorCode)) {
        status["errorCode"] = a.ErrorCode;
        status["errorName"] = a.ErrorName == null ? "" : a.ErrorName;
        status["severity"] = "block";
        status["hint"] = a.Hint == null ? "" : a.Hint;
      }
      // When a preflight or fresh phase1 start resets startedUtc, nothing is carried over: old
      // warnings, checks and telemetry fields are dropped.
      bool carry = prev != null && !resetStarted;
      // A non-null but empty list replaces the previous values; only null keeps them.
      if (a.Warnings != null) status["warnings"] = a.Warnings;
      else if (carry && prev.Has("warnings")) status["warnings"] = prev["warnings"];
      if (a.Checks != null) status["checks"] = a.Checks;
      else if (carry && prev.Has("checks")) status["checks"] = prev["checks"];
      // Telemetry delivery results survive the next phase's Write.
      if (carry) {
        foreach (string field in new[] { "telemetry", "telemetryUtc", "telemetryFailed",
                                         "telemetryFailedUtc" }) {
          // Null values are not carried, so a field is either present with a value or omitted.
          if (prev.Has(field) && prev[field] != null) status[field] = prev[field];
        }
      }

      JsonFile.WriteAtomic(Paths.StatusPath, status);
    }

    // Records a telemetry delivery result in status.json:
    // field "telemetry" (installed) or "telemetryFailed" (failure event). Read-modify-write
    // per field, so cross-field order in status.json does not matter.
    public static void SetTelemetry(string result, string field = "telemetry") {
      // Bypasses Write, so there is no validation and other fields stay untouched. If status.json
      // is unreadable, the file is replaced by an object holding only these two fields.
      JObj s = JsonFile.Read(Paths.StatusPath) ?? new JObj();
      s[field] = result;
      // Example: field "telemetryFailed" writes telemetryFailed and telemetryFailedUtc, the pair
      // that Write carries forward.
      s[field + "Utc"] = Utc.Now();
      JsonFile.WriteAtomic(Paths.StatusPath, s);
    }

    public static JObj ReadStatus() { return JsonFile.Read(Paths.StatusPath); }
    public static JObj ReadState() { return JsonFile.Read(Paths.StatePath); }

    public static void SaveState(JObj values) {
      // Shallow merge: given keys overwrite, other keys survive, null values are stored rather
      // than removed, and updatedUtc is always refreshed.
      JObj s = JsonFile.Read(Paths.StatePath) ?? new JObj();
      foreach (KeyValuePair<string, object> kv in values) s[kv.Key] = kv.Value;
      s["updatedUtc"] = Utc.Now();
      JsonFile.WriteAtomic(Paths.StatePath, s);
    }

    // Convenience: alternating key/value pairs.
    public static void SaveState(params object[] kv) {
      JObj o = new JObj();
      // A trailing odd element is ignored; a non-string key throws InvalidCastException.
      for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
      SaveState(o);
    }

    // Install mode: a requested "gui"/"silent" wins, then an MSI UILevel of 4 or more means gui,
    // else silent.
    public static string ResolveInstallMode(string requested, string uiLevel) {
      // Examples: ("GUI ", "1") gives gui; (null, "5") gives gui; ("", "3") or ("", "abc") gives
      // silent.
      string r = (requested == null ? "" : requested.Trim()).ToLowerInvariant();
      if (r == "gui" || r == "silent") return r;
      int n;
      if (int.TryParse((uiLevel == null ? "" : uiLevel.Trim()), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out n) && n >= 4) return "gui";
      return "silent";
    }

    // Convenience: dictionary from alternating key/value pairs.
    public static Dictionary<string, string> Logs(params string[] kv) {
      Dictionary<string, string> d = new Dictionary<string, string>();
      // A repeated key keeps its last value; a trailing odd element is ignored.
      for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
      return d;
    }
  }

  // Kit download with curl.exe.
  public static class Download {
    public static string KitUrl(string kitId) {
      return "https://downloads.example/gluesync-trials/" + Text.NormalizeKitId(kitId) + "-trial-kit.zip";
    }

    // Marks a resume-path failure as retry pending, with the failure count and the attempt
    // limit taken from state.json.
    internal static void MarkRetryPending(StatusArgs a) {
      JObj state = Status.ReadState();
      a.RetryPending = true;
      // Read at failure time, so the count is whatever state.json held before this failure;
      // missing state or key gives 0.
      a.Failures = state != null ? (state.Long("failures") ?? 0L) : 0L;
      a.MaxAttempts = state != null && state.Long("maxAttempts") != null
                        ? state.Long("maxAttempts").GetValueOrDefault() : 3L;
    }

    // Returns 0 on success, 1 on failure (status already written).
    public static int Run(string url, string outFile, string errorCode, string kitId,
                          string step, string phase, long minBytes, Logger caller) {
      Paths.EnsureDirs();
      Logger dl = new Logger(Paths.Log("download.log"), "plain", true);
      // The download log gets every line, echoed to the console; the caller's log gets a copy only
      // when it is a different file, which avoids duplicate lines.
      Action<string> say = m => { dl.Write(m); if (caller != null && caller.FilePath != dl.FilePath) caller.Write(m); };

      string curl = Path.Combine(Paths.System32, "curl.exe");
      if (!File.Exists(curl)) curl = "curl.exe";   // fall back to PATH lookup

      ProxyInfo proxy = Proxy.System(url);
      List<string> args = new List<string>();
      // -f turns HTTP errors into exit 22 instead of saving the error page; -L follows redirects;
      // curl itself retries three times, five seconds apart.
      args.AddRange(new[] { "-f", "-L", "-sS", "--retry", "3", "--retry-delay", "5", "--connect-timeout", "30", "-o", outFile });
      // An empty user and password are passed with --proxy-anyauth, so curl chooses the proxy
      // authentication scheme itself.
      if (!string.IsNullOrEmpty(proxy.Uri)) args.AddRange(new[] { "--proxy", proxy.Uri, "--proxy-anyauth", "-U", ":" });
      args.Add(url);

      say(step + ": " + url + " -> " + outFile + " (proxy: " + (!string.IsNullOrEmpty(proxy.Uri) ? proxy.Uri + " from " + proxy.Source : proxy.Source) + ")");
      try { Directory.CreateDirectory(Path.GetDirectoryName(outFile)); } catch { }

      // The timeout of 21600000 ms is six hours.
      ProcResult r = Proc.Run(curl, Proc.Join(args.ToArray()), 21600000, null, "native", false, null, null);
      foreach (string l in r.AllLines) say("curl: " + l);

      int exit = r.ExitCode;
      long size = File.Exists(outFile) ? new FileInfo(outFile).Length : 0;
      // Success needs both exit 0 and at least minBytes on disk; a missing file counts as 0 bytes.
      if (exit == 0 && size >= minBytes) { say(step + ": OK (" + size + " bytes)"); return 0; }

      // Example: exit 22 is blamed on the server or kit ID; exit 28 counts as network/TLS; exit 0
      // with 500 bytes against a 1000-byte minimum gives "empty file (500 bytes)"; anything else
      // reports the raw exit code.
      string cause = exit == 22 ? "HTTP error from the server (wrong kit ID, or the file is not published)"
                   : new[] { 5, 6, 7, 28, 35, 56, 60 }.Contains(exit) ? "network/TLS error (curl " + exit + ")"
                   : exit == 0 ? "empty file (" + size + " bytes)" : "curl exit " + exit;
      string msg = step + " failed: " + cause + ". URL " + url + (!string.IsNullOrEmpty(proxy.Uri) ? " via proxy " + proxy.Uri : "") + ".";
      say(msg);
      // A short or partial file is removed, so a later run never mistakes it for a finished
      // download.
      try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }

      string detail;
      // An errorCode missing from Detail falls back to the kit download code.
      if (!Detail.TryGetValue(errorCode, out detail)) detail = "GS-RUN-010";
      string hint = (errorCode == "KIT_DOWNLOAD_FAILED" && exit == 22)
        ? "Check the kit ID (12 hexadecimal characters from your trial e-mail)."
        : (!string.IsNullOrEmpty(proxy.Uri)
            ? "Allow the host on the proxy " + proxy.Uri + ", or check the proxy credentials for the computer account."
            : "Check HTTPS (443) access from this server. Behind a proxy, set it machine-wide: netsh winhttp set proxy <host:port>.");

      try {
        StatusArgs a = new StatusArgs();
        a.Phase = phase; a.Step = step; a.Result = "Failed";
        // A too-short file with exit 0 is recorded as 1, so a failed status never shows exit code
        // 0.
        a.LastExitCode = (long)(exit != 0 ? exit : 1);
        a.Message = msg; a.Logs = Status.Logs("download", dl.FilePath);
        a.ErrorCode = detail; a.ErrorName = errorCode; a.Hint = hint;
        // Only phase2 failures get the retry fields.
        if (phase == "phase2") MarkRetryPending(a);
        Status.Write(a);
      } catch (Exception e) { say("status write failed: " + e.Message); }

      // Telemetry is sent only for phase1 failures.
      if (phase == "phase1") Telemetry.MsiFailure(errorCode, detail, kitId, dl);
      return 1;
    }

    private static readonly Dictionary<string, string> Detail =
      new Dictionary<string, string> {
        { "KIT_DOWNLOAD_FAILED", "GS-RUN-010" },
        { "COMPOSE_DOWNLOAD_FAILED", "GS-RUN-011" },
        { "DOCKER_INSTALL_FAILED", "GS-RUN-012" }
      };
  }

  // Kit archive extraction: unpack the downloaded kit into the chosen install folder,
  // copying the Docker folder for this host's Windows version and all shared files.
  public static class Kit {
    // Copies a directory tree, overwriting existing files.
    public static void CopyContents(string from, string to) {
      // Recurses depth-first; existing files are overwritten and existing directories are merged,
      // never emptied first.
      Directory.CreateDirectory(to);
      foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
      foreach (string d in Directory.GetDirectories(from)) CopyContents(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // Extracts gluesync-kit.zip from the install folder: the contents of the Docker folder
    // matching this host's Windows build go into the install folder, all other folders and
    // files of the kit are copied as they are, the archive is removed last. Any failure
    // (can't extract, no suitable folder, copy error) fails the phase with a per-class
    // GS-RUN-020..022 code and a failure telemetry event.
    // Returns 0 or 1.
    public static int Extract(string installFolder, string kitId) {
      installFolder = Paths.NormalizeFolder(installFolder);
      // Unlike the other steps, this log goes to the support log directory.
      Logger log = new Logger(Path.Combine(Paths.SupportLogDir, "extract-kit.log"),
                              "ps", true);
      string zip = Path.Combine(installFolder, "gluesync-kit.zip");
      string temp = Path.Combine(installFolder, "_kit_extract");
      // type tracks the stage reached: extraction and build detection count as KIT_EXTRACT_FAILED,
      // folder selection as KIT_INVALID and copying as KIT_COPY_FAILED, which decides the code and
      // hint in the catch.
      string type = "KIT_EXTRACT_FAILED";
      try {
        log.Write("Starting kit extraction from " + zip);

        // Clean stale temp directory
        if (Directory.Exists(temp)) { try { Directory.Delete(temp, true); } catch { } }
        Directory.CreateDirectory(temp);

        // Extract ZIP
        log.Write("Extracting kit archive to " + temp);
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, temp);
        log.Write("Kit archive extracted successfully");

        // Detect Windows build
        int build = Os.Build();
        log.Write("Windows build number: " + build);

        // Find suitable Docker folder
        string selected = null;
        string dock2019 = Path.Combine(temp, "gluesync-docker-windows-2019");
        string dock = Path.Combine(temp, "gluesync-docker-windows");

        // Example: with a build below 20348 and the 2019 folder present, that folder is used. With
        // a higher build, or without it, the generic folder is used if it exists; otherwise
        // selected stays null and the step fails as KIT_INVALID.
        if (Directory.Exists(dock2019) && build < 20348) {
          selected = dock2019;
          log.Write("Selected Docker folder for Server 2019: " + selected);
        } else if (Directory.Exists(dock)) {
          selected = dock;
          log.Write("Selected Docker folder: " + selected);
        }
        type = "KIT_INVALID";
        if (selected == null) {
          log.Write("ERROR: No suitable Windows Docker folder found in the kit");
          throw new InvalidDataException("No suitable Windows Docker folder found in the kit");
        }

        type = "KIT_COPY_FAILED";
        // Copy Docker files
        log.Write("Copying Docker files from " + selected + " to " + installFolder);
        // The folder's contents go to the root of the install folder, not into a subfolder.
        CopyContents(selected, installFolder);

        // Copy shared files
        log.Write("Copying shared kit files to " + installFolder);
        // All four distribution folders are left out of the shared copy: the one already copied
        // and the ones for other hosts.
        string[] dockerDirs = new string[] {
          "gluesync-docker", "gluesync-docker-windows", "gluesync-docker-windows-2019", "gluesync-kubernetes"
        };
        foreach (string f in Directory.GetFileSystemEntries(temp)) {
          string name = Path.GetFileName(f);
          bool isDockerDir = Array.Exists(dockerDirs, d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));
          if (!isDockerDir) {
            // Shared files and folders get copied into the same install destination.
            log.Write("Copying " + name + " to install folder");
            // Shared entries keep their names under the install folder and overwrite existing
            // files.
            if (Directory.Exists(f)) CopyContents(f, Path.Combine(installFolder, name));
            else File.Copy(f, Path.Combine(installFolder, name), true);
          }
        }

        // Clean up
        log.Write("Cleaning up temporary extraction directory");
        try { Directory.Delete(temp, true); } catch { }
        // The archive is deleted only here, so every failed run leaves it and the temp folder in
        // place.
        try { File.Delete(zip); } catch { }

        log.Write("Kit extraction completed successfully");
        return 0;
      } catch (Exception e) {
        log.Write("ERROR: " + e.Message);
        // One detail code and one hint per failure class.
        string detail = type == "KIT_INVALID" ? "GS-RUN-021"
                      : (type == "KIT_COPY_FAILED" ? "GS-RUN-022" : "GS-RUN-020");
        string hint = type == "KIT_INVALID"
          ? "The kit has no Windows Docker folder; check that the kit ID belongs to a Windows kit."
          : (type == "KIT_COPY_FAILED"
              ? "Files could not be copied into the install folder; check free space and antivirus exclusions for the install folder."
              : "The kit archive is damaged or incomplete; run the installer again. If it repeats, an antivirus may be quarantining files from the archive.");
        try {
          // The status and telemetry share one try block, so a failed status write also skips the
          // telemetry event.
          StatusArgs sa = new StatusArgs(); sa.Phase = "phase1"; sa.Step = "extract-kit";
          sa.Result = "Failed"; sa.LastExitCode = 1L; sa.Message = "Kit extraction failed (" + type + "): " + e.Message;
          sa.Logs = Status.Logs("extractKit", log.FilePath);
          sa.ErrorCode = detail; sa.ErrorName = type; sa.Hint = hint;
          Status.Write(sa);
          Telemetry.MsiFailure(type, detail, kitId, log);
        } catch (Exception ex) { log.Write("failure report error (ignored): " + ex.Message); }
        return 1;
      }
    }
  }

  // Windows Containers feature state and installation.
  public static class Containers {
    // The DISM state of the Containers feature ("Enabled", "Enable Pending", ...),
    // or "" when it cannot be read.
    public static string State(Logger log = null) {
      // /English keeps the "State :" label language-independent so the regex below matches; the
      // query times out after five minutes.
      ProcResult r = Proc.Run(Path.Combine(Paths.System32, "dism.exe"),
                              "/English /Online /Get-FeatureInfo /FeatureName:Containers", 300000,
                              null, "native", false, null, null);
      foreach (string raw in r.StdOut) {
        // The first matching line wins, trimmed; for example "  State : Enable Pending" gives
        // "Enable Pending".
        Match m = Regex.Match(raw, @"^\s*State\s*:\s*(.+?)\s*$");
        if (m.Success) return m.Groups[1].Value;
      }
      // Output is logged only when no State line was found.
      if (log != null) log.Write("dism Get-FeatureInfo exit " + r.ExitCode + ": " + r.OutText);
      return "";
    }

    // Enables the feature (exit 3010 = reboot required) and records it in state.json. Returns 0/1.
    public static int Install() {
      Paths.EnsureDirs();
      Logger log = new Logger(Paths.Log("install-containers.log"), "ps", true);
      try {
        // Written as phase1/start, so startedUtc resets here unless a preflight is still
        // InProgress.
        Status.Write(new StatusArgs { Phase = "phase1", Step = "start", Result = "InProgress",
                                      Message = "Phase 1 started (Containers feature)." });

        log.Write("Starting Windows Containers installation check...");
        string state = State(log);
        log.Write("Feature state: " + (state.Length > 0 ? state : "unknown"));
        if (state == "Enabled") return Complete(false, 0, "Containers already installed; no reboot needed.", log);
        if (state == "Enable Pending") return Complete(true, 3010, "Containers install already pending a reboot.", log);

        log.Write("Installing Containers feature...");
        ProcResult r = Proc.Run(Path.Combine(Paths.System32, "dism.exe"),
                                "/English /Online /Enable-Feature /FeatureName:Containers /All /NoRestart /Quiet",
                                3600000, log, "dism", false, null, null);
        log.Write("dism Enable-Feature exit " + r.ExitCode);
        // Every reboot code is recorded as 3010, whichever one dism returned.
        if (Status.IsRebootCode(r.ExitCode))
          return Complete(true, 3010, "Containers installed; reboot required (3010 treated as success-pending-reboot).", log);
        if (r.ExitCode != 0) throw new InvalidOperationException("dism /Enable-Feature Containers failed: exit " + r.ExitCode);

        // A zero exit can still leave the feature pending a reboot, so the state is read again.
        string after = State(log);
        log.Write("Feature state after install: " + after);
        if (after == "Enable Pending") return Complete(true, 3010, "Containers installed; reboot required (3010 treated as success-pending-reboot).", log);
        if (after != "Enabled") throw new InvalidOperationException("Containers feature state after install: " + (after.Length > 0 ? after : "unknown"));
        return Complete(false, 0, "Containers installed; no reboot needed.", log);
      } catch (Exception e) {
        log.Write("ERROR: " + e.Message);
        try {
          StatusArgs a = new StatusArgs();
          a.Phase = "phase1"; a.Step = "install-containers"; a.Result = "Failed";
          a.LastExitCode = 1L; a.Message = e.Message;
          a.Logs = Status.Logs("installContainers", log.FilePath);
          Status.Write(a);
        } catch (Exception ex) { log.Write("status write failed: " + ex.Message); }
        return 1;
      }
    }

    private static int Complete(bool rebootPending, long code, string message, Logger log) {
      // When no reboot is pending, rebootRequestedUtc is stored as null, clearing any earlier
      // request time.
      Status.SaveState("rebootPending", rebootPending, "rebootRequestedUtc", rebootPending ? Utc.Now() : null);
      StatusArgs a = new StatusArgs();
      // Result stays InProgress both with and without a reboot, and the method returns 0 in both
      // cases.
      a.Phase = "phase1"; a.Step = "install-containers"; a.Result = "InProgress";
      a.LastExitCode = code; a.RebootPending = rebootPending; a.Message = message;
      a.Logs = Status.Logs("installContainers", log.FilePath);
      Status.Write(a);
      log.Write(message);
      return 0;
    }
  }

  // Result of a telemetry call.
  public sealed class TelemetryResult {
    public string InstallId;
    public int? HttpStatus;
    /// <summary>
    /// Defaults describe a call that was not made: "skipped" with an empty detail.
    /// </summary>
    public string Result = "skipped";
    public string Detail = "";
  }

  // Host facts: OS identity, isolation, arch, engine and compose versions, hardware buckets, disk kind.
  public sealed class HostFacts {
    public string OsName;
    public string OsVersion;
    public string OsBuild;
    public string OsKernel;
    public string Arch;
    public string EngineVersion;
    public string ComposeVersion;
    public string DiskBucket;
    /// <summary>
    /// Defaults to process isolation until detection says otherwise.
    /// </summary>
    public string Isolation = "process";
    // Hardware class (null = not detected).
    public string CpuKind;
    public string DiskKind;
    /// <summary>
    /// Null, like the kind fields above, means the value was not detected.
    /// </summary>
    public int? CpuCores;
    public int? RamGb;
    public int? ContainerCount;
  }
}
