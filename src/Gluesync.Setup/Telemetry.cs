using System;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;

namespace Gluesync.Setup {
  // Install events to the vendor: codes and host facts only, never evidence text. Never throws.
  public static class Telemetry {
    const string Endpoint = "https://vendor.example/gluesync-trials/telemetry";

    static string Url {
      get { string u = Environment.GetEnvironmentVariable("GLUESYNC_TELEMETRY_URL"); return string.IsNullOrWhiteSpace(u) ? Endpoint : u.Trim(); }
    }

    public static TelemetryResult MsiFailure(string tel, string detail, string kitId, Logger log) {
      TelemetryResult r = Send("install_failed", new JObj { ["code"] = tel, ["detail"] = detail }, kitId, log);
      try {
        Status.SetTelemetry(r.Result, "telemetryFailed");
        Status.SaveState("telemetryFailedResult", r.Result, "telemetryFailedCode", tel);
      } catch (Exception e) { Say(log, "telemetry record failed: " + e.Message); }
      return r;
    }

    public static TelemetryResult MsiSuccess(string mode, Logger log) {
      TelemetryResult r = Send("installed", new JObj { ["installMode"] = mode }, null, log);
      try {
        Status.SetTelemetry(r.Result);
        Status.SaveState("telemetryResult", r.Result, "telemetryDetail", r.Detail, "telemetryUtc", Utc.Now());
      } catch (Exception e) { Say(log, "telemetry record failed: " + e.Message); }
      return r;
    }

    static TelemetryResult Send(string name, JObj codes, string kitId, Logger log) {
      TelemetryResult r = new TelemetryResult();
      try {
        JObj st = Status.ReadState() ?? new JObj();
        r.InstallId = st.Str("installId");
        if (st["telemetryEnabled"] is bool && !(bool)st["telemetryEnabled"]) {
          r.Detail = "telemetry disabled";
        } else {
          JObj ev = new JObj { ["event"] = name, ["installId"] = r.InstallId, ["installerVersion"] = st.Str("installerVersion") };
          foreach (var kv in codes) ev[kv.Key] = kv.Value;
          if (!string.IsNullOrEmpty(kitId)) ev["kitId"] = Text.NormalizeKitId(kitId);
          ev["test"] = st.Bool("telemetryTest");
          ev["timeUtc"] = Utc.Now();
          JObj host = new JObj();
          HostFacts h = Host();
          foreach (FieldInfo f in typeof(HostFacts).GetFields()) host[char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1)] = f.GetValue(h);
          ev["host"] = host;
          Post(Url, Json.Serialize(ev, false), r);
        }
      } catch (Exception e) { r.Result = "failed"; r.Detail = e.Message; }
      Say(log, "telemetry " + name + ": " + r.Result + (r.Detail.Length > 0 ? " (" + r.Detail + ")" : ""));
      return r;
    }

    static void Post(string url, string json, TelemetryResult r) {
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = "POST";
      req.ContentType = "application/json";
      req.Timeout = 15000;
      req.ReadWriteTimeout = 15000;
      req.UserAgent = "GluesyncInstaller";
      ProxyInfo p = Proxy.System(url);
      if (!string.IsNullOrEmpty(p.Uri)) { WebProxy wp = new WebProxy(p.Uri); wp.UseDefaultCredentials = true; req.Proxy = wp; }
      else req.Proxy = null;
      byte[] body = Encoding.UTF8.GetBytes(json);
      req.ContentLength = body.Length;
      using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
      HttpWebResponse resp;
      try { resp = (HttpWebResponse)req.GetResponse(); }
      catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }
      using (resp) {
        r.HttpStatus = (int)resp.StatusCode;
        r.Result = r.HttpStatus >= 200 && r.HttpStatus < 300 ? "sent" : "failed";
        r.Detail = "HTTP " + r.HttpStatus;
      }
    }

    // This machine's facts; a field that isn't detected stays null.
    static HostFacts Host() {
      HostFacts h = new HostFacts();
      try {
        foreach (ManagementBaseObject o in Wmi.Query(@"root\cimv2", "SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem")) {
          h.OsName = S(o["Caption"]); h.OsVersion = S(o["Version"]); h.OsBuild = S(o["BuildNumber"]); h.Arch = S(o["OSArchitecture"]);
          break;
        }
      } catch { }
      try {
        foreach (ManagementBaseObject o in Wmi.Query(@"root\cimv2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) {
          double b = Convert.ToDouble(o["TotalPhysicalMemory"]);
          if (b > 0) h.RamGb = (int)Math.Round(b / 1073741824.0);
          break;
        }
      } catch { }
      h.CpuCores = Environment.ProcessorCount;
      h.EngineVersion = FirstLine(Docker.Exe("docker"), "version --format {{.Server.Version}}");
      h.ComposeVersion = FirstLine(Docker.Exe("docker-compose"), "version --short");
      try {
        string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        foreach (ManagementBaseObject d in Wmi.Query(@"root\cimv2", "SELECT FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" + drive + "'")) {
          if (d["FreeSpace"] == null) break;
          double gb = Convert.ToDouble(d["FreeSpace"]) / 1073741824.0;
          h.DiskBucket = gb < 20 ? "<20GB" : gb < 40 ? "20-40GB" : gb < 100 ? "40-100GB" : gb < 500 ? "100-500GB" : "500GB+";
          break;
        }
      } catch { }
      if (h.EngineVersion != null) h.ContainerCount = Docker.RunningContainers();
      return h;
    }

    static string FirstLine(string exe, string args) {
      if (exe == null) return null;
      ProcResult r = Proc.Run(exe, args, 30000, null, "native", false, null, null);
      return r.ExitCode == 0 && r.StdOut.Count > 0 ? S(r.StdOut[0]) : null;
    }

    static string S(object v) { string s = v == null ? null : Convert.ToString(v).Trim(); return string.IsNullOrEmpty(s) ? null : s; }

    static void Say(Logger log, string m) { try { if (log != null) log.Write(m); } catch { } }
  }
}
