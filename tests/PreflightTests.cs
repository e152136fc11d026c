/*
 * Covers the preflight checks end to end and one check at a time. The end-to-end tests run
 * Program.Main inside a ScratchHost, set the MSI policy in the shared registry folder, and read
 * back the status, state and report files the command writes. The unit tests start from Good(), a
 * set of Facts that passes all fourteen checks. They change one fact and look up a single check by
 * code through Run. Further tests feed fixed text to the whoami, antivirus and Controlled Folder
 * Access parsers, and give exit codes and an MSI log to Resume.Classify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Gluesync.Setup.Tests {
  public class PreflightTests {
    /// <summary>
    /// One GiB in bytes, so memory and disk sizes in the facts can be written as multiples of it.
    /// </summary>
    const double G = 1024.0 * 1024 * 1024;

    // DisableMSI under HKLM for one run; the registry folder is shared by the whole test run.
    static int WithDisableMsi(int value, Func<int> run) {
      // The value is deleted in finally, with throwOnMissing false, so a run that throws still
      // leaves no policy behind for later tests.
      const string key = @"SOFTWARE\Policies\Microsoft\Windows\Installer";
      using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
        using (var k = hklm.CreateSubKey(key)) k.SetValue("DisableMSI", value, RegistryValueKind.DWord);
        try { return run(); }
        finally { using (var k = hklm.OpenSubKey(key, true)) k.DeleteValue("DisableMSI", false); }
      }
    }

    [Fact]
    public void PreflightPassesWithTheWarningsInStatus() {
      using (var h = new ScratchHost()) {
        string outFile = Path.Combine(h.Root, "out.json");
        // DisableMSI 1 makes GS-PRE-020 a warning. Preflight therefore exits 0, the status stays
        // InProgress with the warning listed, and the state records preflightResult warn.
        Assert.Equal(0, WithDisableMsi(1, () => Program.Main(new[] { "preflight", "--install-folder", h.Root, "--out-file", outFile })));
        JObj s = Status.ReadStatus();
        Assert.Equal("InProgress", s.Str("result"));
        Assert.Contains(((List<object>)s["warnings"]).Cast<JObj>(), w => w.Str("code") == "GS-PRE-020");
        Assert.Equal("warn", Status.ReadState().Str("preflightResult"));
        JObj rep = JsonFile.Read(Paths.Log("preflight.json"));
        // The report in the log folder lists all fourteen checks. The --out-file copy carries no
        // errorCode when the run does not block.
        Assert.Equal(14, ((List<object>)rep["checks"]).Count);
        Assert.Null(JsonFile.Read(outFile).Str("errorCode"));
      }
    }

    [Theory]
    [InlineData("preflight", 99)]
    [InlineData("report", 120)]
    public void ABlockStopsWithItsCode(string cmd, int exit) {
      using (var h = new ScratchHost()) {
        string cwd = Environment.CurrentDirectory;
        // The current folder is restored in finally so that later tests do not resolve paths
        // inside a deleted host.
        Environment.CurrentDirectory = h.Root;  // --out-file as a bare file name
        // DisableMSI 2 blocks. Preflight exits 99 and report exits 120, yet both write the block's
        // exitCode 120 into the out file.
        try { Assert.Equal(exit, WithDisableMsi(2, () => Program.Main(new[] { cmd, "--install-folder", h.Root, "--out-file", "out.json", "--json" }))); }
        finally { Environment.CurrentDirectory = cwd; }
        JObj rep = JsonFile.Read(Path.Combine(h.Root, "out.json"));
        Assert.Equal("block", rep.Str("result"));
        Assert.Equal("GS-PRE-020", rep.Str("errorCode"));
        Assert.Equal(120L, rep.Long("exitCode"));
        JObj s = Status.ReadStatus();
        // The report command leaves no status file, so only preflight is checked for the Failed
        // status, error name, last exit code and hint.
        if (cmd == "report") { Assert.Null(s); return; }
        Assert.Equal("Failed", s.Str("result"));
        Assert.Equal("MSI_DISABLED", s.Str("errorName"));
        Assert.Equal(120L, s.Long("lastExitCode"));
        Assert.False(string.IsNullOrEmpty(s.Str("hint")));
      }
    }

    // Facts that pass every check.
    static Facts Good() {
      // The second Defender exclusion differs from its Docker path in case and has a trailing
      // backslash, yet every check still passes, so exclusion matching ignores both. The C: disk
      // carries both the system drive and install folder roles.
      var f = new Facts { ProductType = 3, Caption = "Windows Server 2022", Build = "20348", Arch = "64-bit", Is64 = true,
        IsAdmin = true, IsElevated = true, MsiPolicyKnown = true, RamBytes = 16 * G, RamInstalledBytes = 16 * G };
      f.DockerPaths.AddRange(new[] { @"C:\ProgramData\docker", @"C:\Program Files\Gluesync" });
      f.Disks.Add(new DiskFact { Drive = "C:", FreeBytes = 100 * G, Roles = { "system drive", "install folder" } });
      f.Defender = new DefenderFacts { Present = true, RealTime = true, ExclusionPath = { @"C:\ProgramData\docker", @"c:\program files\gluesync\" } };
      return f;
    }

    static Check Run(Facts f, string code, string context = "msi", params string[] accept) {
      // Single throws unless exactly one check has the code, so each lookup also proves that codes
      // are unique.
      return Preflight.Run(f, context, accept.ToList()).Single(c => c.Code == code);
    }

    [Fact]
    public void GoodFactsPassEveryCheckInCatalogOrder() {
      var checks = Preflight.Run(Good(), "msi", new List<string>());
      // Substring(7) drops the GS-PRE- prefix. The codes come out in catalog order, and the
      // seventh, 061, passes while its message says it was skipped.
      Assert.Equal(new[] { "001", "010", "020", "030", "040", "050", "061", "062", "063", "064", "080", "081", "082", "083" },
                   checks.Select(c => c.Code.Substring(7)));
      Assert.All(checks, c => Assert.Equal("pass", c.Result));
      Assert.Contains("skipped", checks[6].Message);
      Assert.Equal("pass", Preflight.MakeReport(checks, "msi").Result);
    }

    [Theory]
    [InlineData(3, "17763", true, "msi", "pass")]
    [InlineData(3, "17762", true, "msi", "block")]
    [InlineData(3, "20348", false, "msi", "block")]
    [InlineData(1, "22631", true, "msi", "warn")]
    [InlineData(0, null, false, "msi", "warn")]
    public void OsEdges(int productType, string build, bool is64, string ctx, string expected) {
      // Build 17763 passes and 17762 blocks, as does a system that is not 64-bit. Product type 1,
      // and 0 with no build, only warn.
      Facts f = Good(); f.ProductType = productType; f.Build = build; f.Is64 = is64;
      Assert.Equal(expected, Run(f, "GS-PRE-001", ctx).Result);
    }

    [Theory]
    [InlineData(false, "msi", "block")]
    [InlineData(false, "phase2", "block")]
    [InlineData(false, "report", "warn")]
    public void NotElevated(bool elevated, string ctx, string expected) {
      // A run that is not elevated blocks in the msi and phase2 contexts but only warns in report.
      Facts f = Good(); f.IsElevated = elevated;
      Assert.Equal(expected, Run(f, "GS-PRE-010", ctx).Result);
    }

    [Theory]
    [InlineData(2L, false, "block")]
    [InlineData(1L, false, "warn")]
    [InlineData(0L, true, "warn")]
    [InlineData(0L, false, "pass")]
    public void MsiPolicy(long disable, bool appLocker, string expected) {
      // DisableMSI 2 blocks and 1 warns. An enforced AppLocker MSI rule warns even when the policy
      // is 0.
      Facts f = Good(); f.DisableMsi = disable; f.AppLockerMsiEnforced = appLocker;
      Assert.Equal(expected, Run(f, "GS-PRE-020").Result);
    }

    [Fact]
    public void DockerDesktopBlocksNamingTheEvidence() {
      // The block message repeats the evidence string, so the user sees what was detected.
      Facts f = Good(); f.DockerDesktop.Add("service com.docker.service");
      Check c = Run(f, "GS-PRE-030");
      Assert.Equal("block", c.Result);
      Assert.Contains("com.docker.service", c.Message);
    }

    [Theory]
    [InlineData(0, 0, "warn", "")]
    [InlineData(3.9, 4, "block", "4.0 GiB installed")]
    [InlineData(4, 4, "warn", "")]
    [InlineData(8, 8, "pass", "")]
    public void Memory(double gib, double installed, string expected, string shows) {
      // Zero bytes warns, 3.9 GiB blocks, exactly 4 warns and 8 passes. The installed size,
      // rounded to 4.0 GiB, appears only in the row where it differs from the usable size.
      Facts f = Good(); f.RamBytes = gib * G; f.RamInstalledBytes = installed * G;
      Check c = Run(f, "GS-PRE-040");
      Assert.Equal(expected, c.Result);
      if (shows.Length > 0) Assert.Contains(shows, c.Message); else Assert.DoesNotContain("installed", c.Message);
    }

    [Theory]
    [InlineData(-1, "warn")]
    [InlineData(19.9, "block")]
    [InlineData(20, "warn")]
    [InlineData(40, "pass")]
    public void Disk(double freeGib, string expected) {
      Facts f = Good();
      // D: sits beside the good C: with 100 GiB, so D: decides the result: below 20 GiB blocks, 20
      // warns and 40 passes. A negative value clears every disk, which only warns, and the message
      // is then not checked for D:.
      f.Disks.Add(new DiskFact { Drive = "D:", FreeBytes = freeGib * G, Roles = { "Docker data-root" } });
      if (freeGib < 0) f.Disks.Clear();
      Check c = Run(f, "GS-PRE-050");
      Assert.Equal(expected, c.Result);
      if (freeGib >= 0) Assert.Contains("D: (Docker data-root)", c.Message);
    }

    [Theory]
    [InlineData(407, "HTTP 407 proxy authentication required", "proxy http://10.0.0.1:3128")]
    [InlineData(null, "Unable to connect", "netsh winhttp")]
    public void ABlockedEndpointBlocksItsCode(int? status, string error, string hint) {
      Facts f = Good();
      // Only the 407 row sets a proxy, so its hint names the proxy. Without a proxy the hint
      // points to netsh winhttp.
      if (hint.StartsWith("proxy")) f.Proxy = new ProxyInfo { Uri = "http://10.0.0.1:3128", Source = "winhttp" };
      f.Endpoints.Add(new Endpoint { Code = "GS-PRE-063", Url = "https://github.com/", Ok = true });
      // The failing endpoint took two attempts. The message must show its URL and the last error,
      // while the passing 063 endpoint stays pass.
      f.Endpoints.Add(new Endpoint { Code = "GS-PRE-064", Url = "https://registry-1.docker.io/v2/", Status = status, Error = error, Attempts = 2, FirstError = "first" });
      var checks = Preflight.Run(f, "msi", new List<string>());
      Check c = checks.Single(x => x.Code == "GS-PRE-064");
      Assert.Equal("block", c.Result);
      Assert.Contains("https://registry-1.docker.io/v2/", c.Message);
      Assert.Contains(error, c.Message);
      Assert.Contains(hint, c.Hint);
      Assert.Equal("pass", checks.Single(x => x.Code == "GS-PRE-063").Result);
      Report r = Preflight.MakeReport(checks, "msi");
      // A block of the 064 check gives exit 164 and telemetry code NETWORK_BLOCKED.
      Assert.Equal(164, r.ExitCode);
      Assert.Equal("NETWORK_BLOCKED", r.TelemetryCode);
    }

    [Theory]
    [InlineData(true, @"C:\ProgramData\docker", "pass")]
    [InlineData(true, @"C:\ProgramData\dock", "warn")]
    [InlineData(false, @"C:\ProgramData\dock", "pass")]
    public void DefenderExclusion(bool realTime, string excluded, string expected) {
      // With real-time scanning on, the exclusion must match the Docker folder itself, and a
      // prefix such as dock does not count. With real-time off, no exclusion is needed.
      Facts f = Good(); f.Defender.RealTime = realTime; f.Defender.ExclusionPath[0] = excluded;
      Assert.Equal(expected, Run(f, "GS-PRE-080").Result);
    }

    [Theory]
    [InlineData(1, @"C:\ProgramData", "", "block")]
    [InlineData(2, @"C:\ProgramData", "", "warn")]
    [InlineData(1, @"C:\ProgramData", @"C:\Program Files\Docker\dockerd.exe", "pass")]
    [InlineData(1, @"C:\Users", "", "pass")]
    [InlineData(0, @"C:\ProgramData", "", "pass")]
    public void ControlledFolderAccess(int mode, string protectedFolder, string allowed, string expected) {
      // Mode 1 blocks when a protected folder covers C:\ProgramData\docker, and mode 2 only warns.
      // Allowing the Docker daemon passes, and so do an unrelated protected folder and mode 0.
      Facts f = Good(); f.Defender.CfaMode = mode; f.Defender.CfaProtected.Add(protectedFolder);
      if (allowed.Length > 0) f.Defender.CfaAllowed.Add(allowed);
      Assert.Equal(expected, Run(f, "GS-PRE-081").Result);
    }

    [Fact]
    public void AsrRulesInBlockModeAndAvProductsWarn() {
      Facts f = Good();
      // ASR actions pair with ids by index. Only rule-b, whose action is 1, is named in the
      // warning.
      f.Defender.AsrIds.AddRange(new[] { "rule-a", "rule-b" }); f.Defender.AsrActions.AddRange(new[] { 2, 1 });
      // AvFindings takes service names, install folders and registered products. Each product is
      // named once, followed by its evidence in parentheses, and Windows Defender is not listed.
      f.Av = Preflight.AvFindings(new List<string> { "SepMasterService", "ElasticEndpoint" },
        new List<string> { @"C:\Program Files\Elastic\Endpoint" }, new List<string> { "Windows Defender", "Symantec Endpoint Protection" });
      Check asr = Run(f, "GS-PRE-082");
      Assert.Equal("warn", asr.Result);
      Assert.Contains("rule-b", asr.Message);
      Assert.DoesNotContain("rule-a", asr.Message);
      Assert.Equal(new[] { "Symantec Endpoint Protection", "Elastic Endpoint" }, f.Av.Select(a => a.Substring(0, a.IndexOf(" ("))));
      Assert.Equal("warn", Run(f, "GS-PRE-083").Result);
    }

    [Fact]
    public void AnAcceptedBlockWarnsAndTheFirstBlockMakesTheReport() {
      Facts f = Good(); f.DisableMsi = 2; f.Defender.CfaMode = 1; f.Defender.CfaProtected.Add(@"C:\ProgramData");
      // AcceptList trims and upper-cases the codes, drops empty entries and removes duplicates.
      var accept = Preflight.AcceptList(" gs-pre-020, ,GS-PRE-020,");
      Assert.Equal(new[] { "GS-PRE-020" }, accept);
      var checks = Preflight.Run(f, "msi", accept);
      // Index 2 is GS-PRE-020. The accepted block turns into a warning whose message says it was
      // accepted.
      Assert.Equal("warn", checks[2].Result);
      Assert.Contains("Accepted", checks[2].Message);
      // The report takes its codes, names, hint and exit code 181 from the remaining block,
      // GS-PRE-081 at index 11.
      Report r = Preflight.MakeReport(checks, "msi");
      Assert.Equal(new object[] { "block", "GS-PRE-081", "CFA_PROTECTS_DOCKER", "AV_BLOCKED", 181 },
                   new object[] { r.Result, r.ErrorCode, r.ErrorName, r.TelemetryCode, r.ExitCode });
      Assert.Equal(checks[11].Hint, r.Hint);
      // The warning line carries Fix followed by its hint, and the passing first line has none.
      var lines = Preflight.FormatLines(checks);
      Assert.Contains("Fix: " + checks[2].Hint, lines[2]);
      Assert.DoesNotContain("Fix:", lines[0]);
      // Accepting both blocks leaves a warn report with no error code and exit 0.
      Report w = Preflight.MakeReport(Preflight.Run(f, "msi", new List<string> { "GS-PRE-020", "GS-PRE-081" }), "msi");
      Assert.Equal(new object[] { "warn", null, 0 }, new object[] { w.Result, w.ErrorCode, w.ExitCode });
    }

    [Theory]
    [InlineData("\"BUILTIN\\Administrators\",\"Alias\",\"S-1-5-32-544\",\"Mandatory group, Enabled by default, Enabled group, Group owner\"", true, true)]
    [InlineData("\"BUILTIN\\Administrators\",\"Alias\",\"S-1-5-32-544\",\"Group used for deny only\"", true, false)]
    [InlineData("\"Mandatory Label\\High Mandatory Level\",\"Label\",\"S-1-16-12288\",\"\"", false, true)]
    [InlineData("\"BUILTIN\\Users\",\"Alias\",\"S-1-5-32-545\",\"Mandatory group, Enabled by default, Enabled group\"", false, false)]
    public void Whoami(string row, bool member, bool elevated) {
      bool m, e;
      // An Administrators row makes the user a member even when it is deny-only, but only a row
      // that is not deny-only counts as elevated. The High Mandatory Level label alone also sets
      // elevated, and the Everyone row must not change either flag.
      Preflight.ParseWhoami(new List<string> { "\"Everyone\",\"Well-known group\",\"S-1-1-0\",\"Enabled group\"", row }, out m, out e);
      Assert.Equal(new[] { member, elevated }, new[] { m, e });
    }

    [Theory]
    [InlineData("Error response from daemon: open C:\\ProgramData\\docker\\x: Access is denied.", true)]
    [InlineData("The file was quarantined", true)]
    [InlineData("Error response from daemon: pull access denied for gluesync/core-hub, repository does not exist", false)]
    [InlineData("Pulling core-hub ... done", false)]
    public void AvBlockText(string line, bool found) {
      // Access denied under the Docker folder and a quarantine notice both count as antivirus
      // evidence and come back containing the line. A registry pull denial and normal output give
      // an empty string.
      string ev = Preflight.FindAvBlockText(new[] { "Starting", line });
      Assert.Equal(found, ev.Contains(line));
      Assert.Equal(found, ev.Length > 0);
    }

    [Theory]
    [InlineData(1123, "Process: C:\\Program Files\\Docker\\dockerd.exe", "", 1, true)]
    [InlineData(1124, "Path: D:\\Data\\x.vhdx", "", 2, true)]
    [InlineData(1123, "Process: C:\\Tools\\other.exe", "", 1, false)]
    [InlineData(1116, "dockerd.exe", "", 1, false)]
    [InlineData(0, "", "Access is denied: D:\\data\\windowsfilter", 1, true)]
    [InlineData(0, "", "Access is denied: D:\\data\\windowsfilter", 2, false)]
    [InlineData(0, "", "blocked by Controlled Folder Access", 1, true)]
    public void CfaBlock(int id, string msg, string text, int mode, bool found) {
      var events = new List<Preflight.DefenderEvent>();
      // Events 1123 and 1124 count only when they name the Docker daemon or a path under the data
      // root given below, matched in any case, and 1116 does not count. Without events,
      // access-denied text under the data root counts only in mode 1, while text naming Controlled
      // Folder Access counts on its own.
      if (id > 0) events.Add(new Preflight.DefenderEvent { Id = id, TimeCreated = DateTime.Now, Message = msg });
      Assert.Equal(found, Preflight.FindCfaBlock(events, text, mode, new List<string> { @"D:\Data\" }).Length > 0);
    }

    [Theory]
    [InlineData(184, "AV_BLOCKED", "GS-PRE-084", "AV_BLOCK_OBSERVED")]
    [InlineData(120, "MSI_POLICY", "GS-PRE-020", "MSI_DISABLED")]
    [InlineData(162, "NETWORK_BLOCKED", "GS-PRE-062", "KIT_DOWNLOAD_BLOCKED")]
    [InlineData(199, "INSTALLER_ERROR", "GS-RUN-090", "RUNNER_EXCEPTION")]
    public void ClassifyMapsPreflightExitCodes(int code, string tel, string detail, string name) {
      // Each preflight exit code maps to a telemetry code, a detail code and a name. Exit 184 maps
      // to GS-PRE-084, which is not among the fourteen checks run above.
      Failure f = Resume.Classify(code, "", null);
      Assert.Equal(new[] { tel, detail, name }, new[] { f.Tel, f.Detail, f.Name });
    }

    [Fact]
    public void ClassifyNamesTheFailingActionOfThePhase2MsiLog() {
      using (var h = new ScratchHost()) {
        string log = Path.Combine(h.Root, "msi-phase2.log");
        // With exit 40, Classify reads the MSI log and names the action that ended with return
        // value 3, not the one that returned 1.
        File.WriteAllLines(log, new[] { "Action ended 14:31:04: CostFinalize. Return value 1.",
                                        "Action ended 14:31:05: DownloadDockerCompose. Return value 3." });
        Failure f = Resume.Classify(40, log, null);
        Assert.Equal(new[] { "COMPOSE_DOWNLOAD_FAILED", "GS-RUN-040", "DownloadDockerCompose" }, new[] { f.Tel, f.Detail, f.Evidence });
      }
    }
  }
}
