/*
 * Turns the host facts into preflight checks and then into a report. Run appends one Check for
 * each catalog code from GS-PRE-001 to GS-PRE-083, in catalog order. Each Check is built through
 * Make, which takes the name from the catalog and drops the hint on a pass. An accept list can
 * then downgrade chosen blocks to warnings. MakeReport folds the list into one overall result and
 * takes the error details, telemetry code and exit code from the first block. Helpers parse whoami
 * output, merge security-software sightings into readable lines, and search launch logs and
 * Defender events for signs that security software stopped Docker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Gluesync.Setup {
  // One preflight finding: result is "pass", "warn" or "block".
  public sealed class Check {
    public string Code;
    public string Name;
    public string Result;
    public string Message;
    /// <summary>
    /// Make leaves this empty for a pass, and FormatLines prints it only for non-pass results.
    /// </summary>
    public string Hint;

    /// <summary>
    /// One JSON key per field, all lowercase.
    /// </summary>
    public JObj ToJson() {
      return new JObj { ["code"] = Code, ["name"] = Name, ["result"] = Result, ["message"] = Message, ["hint"] = Hint };
    }
  }

  // The preflight rules: the host's facts (FactsProbe) become one check per catalog entry and a report.
  public static class Preflight {
    public sealed class DefenderEvent {
      public int Id;
      public DateTime TimeCreated;
      public string Message;
    }

    public sealed class CatalogEntry {
      public string Code;
      public string Name;
      /// <summary>
      /// Telemetry code that MakeReport copies from the first block; several codes share one, such
      /// as the four network checks sharing NETWORK_BLOCKED.
      /// </summary>
      public string Tel;
    }

    static CatalogEntry E(string code, string name, string tel) { return new CatalogEntry { Code = code, Name = name, Tel = tel }; }

    // In check order.
    static readonly List<CatalogEntry> Catalog = new List<CatalogEntry> {
      E("GS-PRE-001", "OS_UNSUPPORTED", "OS_UNSUPPORTED"),
      E("GS-PRE-010", "NOT_ELEVATED", "NOT_ELEVATED"),
      E("GS-PRE-020", "MSI_DISABLED", "MSI_POLICY"),
      E("GS-PRE-030", "DOCKER_DESKTOP_PRESENT", "DOCKER_DESKTOP"),
      E("GS-PRE-040", "RAM_LOW", "RAM_LOW"),
      E("GS-PRE-050", "DISK_LOW", "DISK_LOW"),
      E("GS-PRE-061", "DOCKER_DOWNLOAD_BLOCKED", "NETWORK_BLOCKED"),
      E("GS-PRE-062", "KIT_DOWNLOAD_BLOCKED", "NETWORK_BLOCKED"),
      E("GS-PRE-063", "COMPOSE_DOWNLOAD_BLOCKED", "NETWORK_BLOCKED"),
      E("GS-PRE-064", "REGISTRY_BLOCKED", "NETWORK_BLOCKED"),
      E("GS-PRE-080", "DEFENDER_NO_EXCLUSION", "AV_RISK"),
      E("GS-PRE-081", "CFA_PROTECTS_DOCKER", "AV_BLOCKED"),
      E("GS-PRE-082", "ASR_BLOCK_RULES", "AV_RISK"),
      E("GS-PRE-083", "AV_PRODUCT_PRESENT", "AV_RISK"),
      E("GS-PRE-084", "AV_BLOCK_OBSERVED", "AV_BLOCKED"),  // observed during a run, not a fact check
    };

    /// <summary>
    /// Keeps only the scheme, the host and any port, plus a trailing slash, so hints name the
    /// server and not a file path. The Uri constructor throws UriFormatException on a relative or
    /// malformed URL.
    /// </summary>
    static string Host(string url) { return new Uri(url).GetLeftPart(UriPartial.Authority) + "/"; }

    // {code, url} probed by FactsProbe.
    public static readonly List<string[]> Endpoints = new List<string[]> {
      new[] { "GS-PRE-061", Host(Docker.ZipUrl(Docker.VersionFor(0))) },
      new[] { "GS-PRE-062", Download.KitUrl("").Substring(0, Download.KitUrl("").LastIndexOf('/') + 1) },
      new[] { "GS-PRE-063", Host(Docker.ComposeUrl) },
      new[] { "GS-PRE-064", "https://registry-1.docker.io/v2/" },
    };

    // Vendor to its Windows service names.
    public static readonly Dictionary<string, string[]> AvVendors = new Dictionary<string, string[]> {
      { "Symantec Endpoint Protection", new[] { "SepMasterService" } },
      { "McAfee / Trellix Endpoint Security", new[] { "mfemms", "mfefire", "McAfeeFramework" } },
      { "Trend Micro", new[] { "ds_agent", "ntrtscan", "TmCCSF" } },
      { "Sophos", new[] { "SAVService", "Sophos Endpoint Defense Service" } },
      { "CrowdStrike Falcon", new[] { "CSFalconService" } },
      { "SentinelOne", new[] { "SentinelAgent" } },
      { "VMware Carbon Black", new[] { "CbDefense", "CarbonBlack" } },
      { "ESET", new[] { "ekrn" } },
      { "Kaspersky", new[] { "kavfs", "AVP" } },
      { "Bitdefender", new[] { "EPSecurityService" } },
      { "Cylance", new[] { "CylanceSvc" } },
      { "Palo Alto Cortex XDR", new[] { "cyserver" } },
    };
    /// <summary>
    /// The Elastic names sit outside AvVendors because AvFindings tells Endpoint from Agent, by
    /// service name and by install folder.
    /// </summary>
    public static readonly string[] ElasticEndpointServices = { "ElasticEndpoint" };
    public static readonly string[] ElasticAgentServices = { "Elastic Agent" };
    public static readonly string[] ElasticEndpointDirs = { @"Elastic\Endpoint" };
    public static readonly string[] ElasticAgentDirs = { @"Elastic\Agent" };

    // One line per product: name and where it was seen.
    public static List<string> AvFindings(List<string> serviceHits, List<string> dirHits, List<string> avProducts) {
      // A list rather than a dictionary, so products come out in the order first seen: services,
      // then folders, then Security Center names.
      var found = new List<KeyValuePair<string, List<string>>>();
      Action<string, string> add = (product, where) => {
        // For a missing product, FirstOrDefault returns a default KeyValuePair whose Key is null,
        // and the next line uses that as the not-found test. The value is a List reference, so
        // adding to slot.Value updates the entry already stored in found.
        var slot = found.FirstOrDefault(x => string.Equals(x.Key, product, StringComparison.OrdinalIgnoreCase));
        if (slot.Key == null) { slot = new KeyValuePair<string, List<string>>(product, new List<string>()); found.Add(slot); }
        if (!slot.Value.Contains(where)) slot.Value.Add(where);
      };
      foreach (string s in serviceHits ?? new List<string>()) {
        // Service names compare ignoring case. A service that matches no vendor and neither
        // Elastic list is dropped.
        string vendor = AvVendors.Where(v => v.Value.Contains(s, StringComparer.OrdinalIgnoreCase)).Select(v => v.Key).FirstOrDefault();
        if (vendor == null && ElasticEndpointServices.Contains(s, StringComparer.OrdinalIgnoreCase)) vendor = "Elastic Endpoint";
        if (vendor == null && ElasticAgentServices.Contains(s, StringComparer.OrdinalIgnoreCase)) vendor = "Elastic Agent";
        if (vendor != null) add(vendor, "service " + s);
      }
      foreach (string d in dirHits ?? new List<string>()) {
        // After forward slashes become backslashes, any folder not ending in Elastic\Endpoint
        // counts as Elastic Agent.
        bool endpoint = ElasticEndpointDirs.Any(e => d.Replace('/', '\\').EndsWith(e, StringComparison.OrdinalIgnoreCase));
        add(endpoint ? "Elastic Endpoint" : "Elastic Agent", "folder " + d);
      }
      foreach (string p in avProducts ?? new List<string>()) {
        // Defender has its own checks (GS-PRE-080 to 082), so product names beginning with
        // Microsoft Defender or Windows Defender are skipped here.
        if (Regex.IsMatch(p, @"(?i)^(microsoft|windows) defender")) continue;
        add(p, "Windows Security Center");
      }
      // Example: service ekrn and a Security Center product named eset merge, ignoring case, into
      // 'ESET (service ekrn, Windows Security Center)'.
      return found.Select(x => x.Key + " (" + string.Join(", ", x.Value) + ")").ToList();
    }

    // whoami /groups /fo csv /nh: "name","type","SID","attributes" per row.
    public static void ParseWhoami(List<string> lines, out bool isMember, out bool isElevated) {
      // Both flags start false, so null or empty input reports neither membership nor elevation.
      isMember = false; isElevated = false;
      foreach (string line in lines ?? new List<string>()) {
        // Takes each double-quoted field; rows with fewer than three fields, such as blank lines,
        // are skipped.
        List<string> cols = Regex.Matches(line, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        if (cols.Count < 3) continue;
        string sid = cols[2].Trim(), attrs = cols.Count > 3 ? cols[3] : "";
        // This is the well-known BUILTIN\Administrators SID. Membership alone sets isMember. The
        // token counts as elevated only when the group is enabled and not marked deny only, which
        // is how a UAC-filtered token carries it.
        if (sid == "S-1-5-32-544") {
          isMember = true;
          if (attrs.IndexOf("Enabled group", StringComparison.OrdinalIgnoreCase) >= 0
              && attrs.IndexOf("deny only", StringComparison.OrdinalIgnoreCase) < 0) isElevated = true;
        }
        // The High and System mandatory integrity levels also mark an elevated token, whatever the
        // group rows say.
        if (sid == "S-1-16-12288" || sid == "S-1-16-16384") isElevated = true;
      }
    }

    const double GiB = 1024.0 * 1024 * 1024;
    /// <summary>
    /// Uses invariant culture and one decimal: 6442450944 bytes gives '6.0 GiB'.
    /// </summary>
    static string Gb(double bytes) { return (bytes / GiB).ToString("0.0", CultureInfo.InvariantCulture) + " GiB"; }

    static Check Make(string code, string result, string message, string hint) {
      CatalogEntry e = Entry(code);
      // The code must be in Catalog, since Entry returns null for any other code.
      return new Check { Code = code, Name = e.Name, Result = result, Message = message, Hint = result == "pass" ? "" : hint };
    }

    // Case-insensitive "path is the folder or lies under it", either separator.
    static bool Under(string path, string folder) {
      Func<string, string> n = s => (s ?? "").Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
      string p = n(path), f = n(folder);
      // Comparing against the folder plus a backslash keeps C:\DockerData from counting as under
      // C:\Docker. An empty or null folder never matches.
      return f.Length > 0 && (p == f || p.StartsWith(f + "\\"));
    }

    /// <summary>
    /// Produces 'a','b' for the PowerShell list arguments in the hints.
    /// </summary>
    static string Quoted(IEnumerable<string> items) { return string.Join(",", items.Select(i => "'" + i + "'")); }

    /// <summary>
    /// With context 'report', a missing elevation is a warning instead of a block. Codes in accept
    /// are downgraded only after all checks are built.
    /// </summary>
    public static List<Check> Run(Facts facts, string context, List<string> accept) {
      Facts f = facts;
      var checks = new List<Check>();
      string dockerd = Path.Combine(Paths.DockerDir, "dockerd.exe");
      // Shared hint for GS-PRE-083: every Docker path from the facts, plus the Docker executables,
      // vmcompute.exe and vmwp.exe.
      string avExclude = "Exclude: " + string.Join(", ", f.DockerPaths) + " (the Docker data-root, including windowsfilter, and the install folder), "
        + dockerd + ", docker.exe, docker-compose.exe, " + Path.Combine(Paths.System32, "vmcompute.exe") + ", vmwp.exe.";

      // GS-PRE-001
      int build = 0;
      // ProductType 0, or a missing or non-numeric build, counts as unread and gives a warn rather
      // than a block. 17763 is the minimum build named in the hints.
      bool osRead = f.ProductType != 0 && int.TryParse(f.Build ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out build);
      string os = (f.Caption ?? "Windows") + ", build " + f.Build + ", " + (f.Arch ?? "");
      string osHint = "Install on Windows Server 2019 (build 17763) or later, 64-bit.";
      if (!osRead) checks.Add(Make("GS-PRE-001", "warn", "The Windows version could not be read (WMI Win32_OperatingSystem).",
        "Check that the WMI service (winmgmt) is running. Gluesync needs Windows Server 2019 (build 17763) or later, 64-bit."));
      else if (build < 17763 || !f.Is64) checks.Add(Make("GS-PRE-001", "block", os + " is not supported.", osHint));
      else if (f.ProductType == 1) checks.Add(Make("GS-PRE-001", "warn", os + " is a client edition; Gluesync supports Windows Server.", osHint));
      else checks.Add(Make("GS-PRE-001", "pass", os + ".", ""));

      // GS-PRE-010
      if (f.IsElevated) checks.Add(Make("GS-PRE-010", "pass", "Running elevated.", ""));
      else checks.Add(Make("GS-PRE-010", context == "report" ? "warn" : "block",
        "Not running elevated" + (f.IsAdmin ? " (member of Administrators, but the token is filtered by UAC)." : " (not an administrator)."),
        context == "report" ? "Run the report from an elevated prompt (Run as administrator) for complete results."
                            : "Run the installer as an administrator (right-click, Run as administrator)."));

      // GS-PRE-020
      string msiHint = "Ask your administrator to allow Windows Installer: the DisableMSI policy (Computer Configuration > Administrative Templates > Windows Components > Windows Installer) and AppLocker's Windows Installer rules.";
      // DisableMSI=2 blocks outright. DisableMSI=1 or enforced AppLocker installer rules only
      // warn, and the message notes that phase 2 runs msiexec again.
      if (f.DisableMsi == 2) checks.Add(Make("GS-PRE-020", "block", "Windows Installer is disabled by policy (DisableMSI=2).", msiHint));
      else if (f.DisableMsi == 1 || f.AppLockerMsiEnforced) checks.Add(Make("GS-PRE-020", "warn",
        (f.DisableMsi == 1 ? "Windows Installer is restricted by policy (DisableMSI=1)" : "AppLocker enforces Windows Installer rules")
        + "; phase 2 runs msiexec again after the reboot.", msiHint));
      else checks.Add(Make("GS-PRE-020", "pass", "Windows Installer is allowed.", ""));

      // GS-PRE-030
      if (f.DockerDesktop.Count > 0) checks.Add(Make("GS-PRE-030", "block", "Docker Desktop is installed: " + string.Join("; ", f.DockerDesktop) + ".",
        "Uninstall Docker Desktop (Settings > Apps), reboot, then run the installer again; Gluesync installs the Docker engine as a Windows service."));
      else checks.Add(Make("GS-PRE-030", "pass", "Docker Desktop is not installed.", ""));

      // GS-PRE-040
      string ram = Gb(f.RamBytes) + (f.RamInstalledBytes > 0 && Gb(f.RamInstalledBytes) != Gb(f.RamBytes) ? " usable, " + Gb(f.RamInstalledBytes) + " installed" : "");
      // The installed size is shown only when it is known and differs at one decimal, e.g. '7.8
      // GiB usable, 8.0 GiB installed'.
      string ramHint = "Give this server at least 8 GiB of memory (4 GiB is the minimum).";
      // Zero or less means the size was not read, which warns. Below 4 GiB blocks; from 4 to just
      // under 8 GiB warns, so 6 GiB gives 'Memory 6.0 GiB; 8 GiB is recommended.'
      if (f.RamBytes <= 0) checks.Add(Make("GS-PRE-040", "warn", "The memory size could not be read.", ramHint));
      else if (f.RamBytes < 4 * GiB) checks.Add(Make("GS-PRE-040", "block", "Memory " + ram + "; at least 4 GiB is needed.", ramHint));
      else if (f.RamBytes < 8 * GiB) checks.Add(Make("GS-PRE-040", "warn", "Memory " + ram + "; 8 GiB is recommended.", ramHint));
      else checks.Add(Make("GS-PRE-040", "pass", "Memory " + ram + ".", ""));

      // GS-PRE-050
      Func<DiskFact, string> disk = d => d.Drive + " (" + string.Join(", ", d.Roles) + ") has " + Gb(d.FreeBytes) + " free";
      string diskHint = "Free disk space: at least 40 GiB on the drives of the Docker data-root and the install folder (20 GiB is the minimum).";
      // A drive below 20 GiB is also below 40 GiB, so low is tested first and only the drives of
      // the worst group are listed. Example: drives with 15 and 30 GiB free block, and the message
      // names only the 15 GiB drive.
      var low = f.Disks.Where(d => d.FreeBytes < 20 * GiB).ToList();
      var tight = f.Disks.Where(d => d.FreeBytes < 40 * GiB).ToList();
      if (f.Disks.Count == 0) checks.Add(Make("GS-PRE-050", "warn", "The free disk space could not be read.", diskHint));
      else if (low.Count > 0) checks.Add(Make("GS-PRE-050", "block", string.Join("; ", low.Select(disk)) + "; at least 20 GiB is needed.", diskHint));
      else if (tight.Count > 0) checks.Add(Make("GS-PRE-050", "warn", string.Join("; ", tight.Select(disk)) + "; 40 GiB is recommended.", diskHint));
      else checks.Add(Make("GS-PRE-050", "pass", string.Join("; ", f.Disks.Select(disk)) + ".", ""));

      // GS-PRE-061..064
      string proxy = !string.IsNullOrEmpty(f.Proxy.Uri) ? "proxy " + f.Proxy.Uri + " (" + f.Proxy.Source + ")" : "no proxy";
      // A code may have several probed URLs. It passes only if all of them are Ok, and only the
      // first failure is reported. A code with no probes means the network checks were skipped,
      // and it counts as a pass.
      foreach (string code in new[] { "GS-PRE-061", "GS-PRE-062", "GS-PRE-063", "GS-PRE-064" }) {
        var probed = f.Endpoints.Where(e => e.Code == code).ToList();
        Endpoint bad = probed.FirstOrDefault(e => !e.Ok);
        if (probed.Count == 0) { checks.Add(Make(code, "pass", "Not probed (network checks skipped).", "")); continue; }
        if (bad == null) { checks.Add(Make(code, "pass", string.Join(", ", probed.Select(e => e.Url)) + " reachable.", "")); continue; }
        // Error text wins over the status. A status alone reads e.g. 'HTTP 403 (status 403)'.
        string why = !string.IsNullOrEmpty(bad.Error) ? bad.Error : "HTTP " + bad.Status;
        // With more than one attempt, the first try's error is added, so both failures show.
        string msg = bad.Url + " is not reachable: " + why + (bad.Status.HasValue ? " (status " + bad.Status + ")" : "")
          + (bad.Attempts > 1 ? ", also on the retry (first try: " + bad.FirstError + ")" : "") + "; " + proxy + ".";
        // A failed probe with a status was answered by the proxy (FactsProbe.Probe).
        string hint = bad.Status.HasValue
          ? "Allow " + Host(bad.Url) + " on the proxy" + (!string.IsNullOrEmpty(f.Proxy.Uri) ? " " + f.Proxy.Uri : "") + ", or check the proxy credentials for the computer account."
          : !string.IsNullOrEmpty(f.Proxy.Uri) ? "Check that this server reaches the proxy " + f.Proxy.Uri + " and that it allows HTTPS (443) to " + Host(bad.Url) + "."
          : "Check HTTPS (443) access from this server to " + Host(bad.Url) + ". Behind a proxy, set it machine-wide: netsh winhttp set proxy <host:port>.";
        checks.Add(Make(code, "block", msg, hint));
      }

      // GS-PRE-080
      DefenderFacts df = f.Defender;
      // Keeps the paths that fall under no exclusion. Since Under is used, excluding a parent
      // folder covers everything below it.
      var open = f.DockerPaths.Where(p => !df.ExclusionPath.Any(x => Under(p, x))).ToList();
      // Warns only when Defender is present, real-time protection is on, and at least one Docker
      // path is unexcluded.
      if (df.Present && df.RealTime && open.Count > 0) checks.Add(Make("GS-PRE-080", "warn",
        "Microsoft Defender real-time protection scans " + string.Join(", ", open) + " (no exclusion); it slows Docker and can lock its files.",
        "Add Defender exclusions: Add-MpPreference -ExclusionPath " + Quoted(open) + "."));
      else checks.Add(Make("GS-PRE-080", "pass", !df.Present || !df.RealTime ? "Defender real-time protection is off or absent." : "The Docker paths are excluded from Defender scans.", ""));

      // GS-PRE-081
      var guarded = f.DockerPaths.Where(p => df.CfaProtected.Any(x => Under(p, x))).ToList();
      // Matches by file name alone. The regex strips everything up to the last slash or backslash,
      // so dockerd.exe allowed from any folder counts.
      bool allowed = df.CfaAllowed.Any(a => string.Equals(Regex.Replace(a ?? "", @"^.*[\\/]", ""), "dockerd.exe", StringComparison.OrdinalIgnoreCase));
      // Mode 1 (block) blocks and mode 2 (audit) warns. Any other mode, no guarded Docker path, or
      // an allowed dockerd.exe gives a pass.
      if (df.Present && (df.CfaMode == 1 || df.CfaMode == 2) && guarded.Count > 0 && !allowed) checks.Add(Make("GS-PRE-081", df.CfaMode == 1 ? "block" : "warn",
        "Controlled Folder Access (" + (df.CfaMode == 1 ? "block" : "audit") + " mode) protects " + string.Join(", ", guarded) + " and dockerd.exe is not an allowed application.",
        "Allow Docker: Add-MpPreference -ControlledFolderAccessAllowedApplications " + Quoted(new[] { dockerd, Path.Combine(Paths.DockerDir, "docker.exe") }) + ", then run the installer again."));
      else checks.Add(Make("GS-PRE-081", "pass", "Controlled Folder Access does not stand in Docker's way.", ""));

      // GS-PRE-082
      var asr = df.AsrIds.Where((id, i) => i < df.AsrActions.Count && df.AsrActions[i] == 1).ToList();
      // AsrIds and AsrActions are paired by index. Ids without a matching action are ignored, and
      // only action 1 counts as block mode.
      if (asr.Count > 0) checks.Add(Make("GS-PRE-082", "warn", "Attack surface reduction rules in block mode: " + string.Join(", ", asr) + ".",
        "Check that these rules do not block Docker; if they do, exclude it: Add-MpPreference -AttackSurfaceReductionOnlyExclusions " + Quoted(new[] { dockerd }) + "."));
      else checks.Add(Make("GS-PRE-082", "pass", "No attack surface reduction rule in block mode.", ""));

      // GS-PRE-083
      if (f.Av.Count > 0) checks.Add(Make("GS-PRE-083", "warn", "Security software found: " + string.Join("; ", f.Av) + ".", avExclude));
      else checks.Add(Make("GS-PRE-083", "pass", "No other security software found.", ""));

      // Accepted blocks stay in the list as warnings with a note. The comparison is
      // case-sensitive; AcceptList upper-cases its entries to match the catalog codes.
      foreach (Check c in checks)
        if (c.Result == "block" && accept != null && accept.Contains(c.Code)) {
          c.Result = "warn";
          c.Message += " Accepted (" + c.Code + " is in the accept list); setup continues.";
        }
      return checks;
    }

    public static List<string> AcceptList(string text) {
      // Example: ' gs-pre-040, ,GS-PRE-040,gs-pre-050' gives GS-PRE-040 and GS-PRE-050. Null gives
      // an empty list.
      return (text ?? "").Split(',').Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToList();
    }

    public static Report MakeReport(List<Check> checks, string context) {
      var r = new Report { Context = context, Checks = checks, TimestampUtc = Utc.Now() };
      Check block = checks.FirstOrDefault(c => c.Result == "block");
      // Any block wins, then any warn. An empty list is a pass and leaves the error fields and
      // exit code unset.
      r.Result = block != null ? "block" : checks.Any(c => c.Result == "warn") ? "warn" : "pass";
      if (block != null) {
        r.ErrorCode = block.Code; r.ErrorName = block.Name; r.Message = block.Message; r.Hint = block.Hint;
        r.TelemetryCode = Entry(block.Code).Tel;
        // The exit code is 100 plus the number after 'GS-PRE-' (Substring(7)): GS-PRE-050 gives
        // 150, GS-PRE-001 gives 101.
        r.ExitCode = 100 + int.Parse(block.Code.Substring(7), CultureInfo.InvariantCulture);
      }
      return r;
    }

    public static List<string> FormatLines(List<Check> checks) {
      // PadRight(5) lines PASS and WARN up with BLOCK: 'WARN  GS-PRE-040 RAM_LOW: ... Fix: ...'.
      return checks.Select(c => c.Result.ToUpperInvariant().PadRight(5) + " " + c.Code + " " + c.Name + ": " + c.Message
        + (c.Result != "pass" && !string.IsNullOrEmpty(c.Hint) ? " Fix: " + c.Hint : "")).ToList();
    }

    public static CatalogEntry Entry(string code) {
      // Returns null for a code that is not in the catalog.
      return Catalog.FirstOrDefault(e => e.Code == code);
    }

    // Evidence from a launch log that security software is in the way.
    public static string FindAvBlockText(IEnumerable<string> lines) {
      // Returns only the first matching line. The lookbehind keeps 'pull access denied' out, while
      // other access-denied, virus, quarantine and blocked-by-antivirus texts count. No match
      // gives an empty string.
      foreach (string l in lines ?? new string[0])
        if (Regex.IsMatch(l ?? "", @"(?i)(?<!pull )access (is )?denied|access to the path .* is denied|virus|quarantin|blocked by (your |the )?(antivirus|anti-virus|security software)"))
          return "launch log: " + l.Trim();
      return "";
    }

    // Evidence that Controlled Folder Access blocked Docker: a 1123 (blocked) or 1124 (audited) event
    // naming Docker, Gluesync, windowsfilter or a protected folder; in block mode, also the failure text.
    public static string FindCfaBlock(List<DefenderEvent> events, string text, int mode, List<string> protectedFolders) {
      // Trailing separators are trimmed so a folder also matches text that names it without one.
      // Empty entries are dropped so they cannot match every message.
      var folders = (protectedFolders ?? new List<string>()).Select(p => (p ?? "").TrimEnd('\\', '/')).Where(p => p.Length > 0).ToList();
      Func<string, bool> namesFolder = s => folders.Any(p => s.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
      foreach (DefenderEvent e in events ?? new List<DefenderEvent>()) {
        string msg = e.Message ?? "";
        // Only events 1123 and 1124 count, and only when the message names Docker, Gluesync,
        // windowsfilter or a protected folder. The first such event in list order wins.
        if ((e.Id != 1123 && e.Id != 1124) || !(Regex.IsMatch(msg, "(?i)docker|gluesync|windowsfilter") || namesFolder(msg))) continue;
        // Takes up to three message lines that name a process, a path or a Docker-related term,
        // trims them and joins them with spaces.
        string detail = string.Join(" ", msg.Split('\n').Where(l => Regex.IsMatch(l, "(?i)docker|gluesync|windowsfilter|path|process") || namesFolder(l)).Take(3).Select(l => l.Trim()));
        // "s" is the sortable date-time pattern, without a time zone.
        return "Controlled Folder Access event " + e.Id + (e.Id == 1123 ? " (blocked)" : " (audited)") + " at " + e.TimeCreated.ToString("s") + ": " + detail;
      }
      // Without a matching event, the log text is searched only in mode 1.
      if (mode != 1) return "";
      foreach (string l in (text ?? "").Split('\n')) {
        // A line naming Controlled Folder Access counts on its own. An access-denied line counts
        // only if it also names a protected folder.
        if (Regex.IsMatch(l, "(?i)controlled folder access") || (Regex.IsMatch(l, @"(?i)access (is |to the path .* is )?denied") && namesFolder(l)))
          return "Controlled Folder Access (block mode): " + l.Trim();
      }
      return "";
    }
  }
}
