using System;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace Gluesync.Setup {
  public sealed class ProxyInfo {
    public string Uri;
    public string Source = "none";
  }

  public static class Proxy {
    const string Connections = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";

    // The machine-wide WinHTTP proxy (netsh winhttp set proxy), else the system proxy for the url, else none.
    public static ProxyInfo System(string url) {
      ProxyInfo p = new ProxyInfo();
      string winhttp = WinHttp(Reg.Value(Connections, "WinHttpSettings", RegistryHive.LocalMachine) as byte[]);
      if (!string.IsNullOrEmpty(winhttp)) { p.Uri = winhttp; p.Source = "winhttp"; return p; }
      try {
        Uri target = new Uri(url);
        Uri via = WebRequest.GetSystemWebProxy().GetProxy(target);
        if (via != null && via != target) { p.Uri = via.ToString(); p.Source = "system"; }
      } catch { }
      return p;
    }

    // WinHttpSettings: version, counter, flags (2 = proxy set), proxy length and text, bypass.
    static string WinHttp(byte[] b) {
      if (b == null || b.Length < 16 || (BitConverter.ToInt32(b, 8) & 2) == 0) return null;
      int n = BitConverter.ToInt32(b, 12);
      if (n <= 0 || 16 + n > b.Length) return null;
      string s = Encoding.ASCII.GetString(b, 16, n).Split(';')[0].Trim();
      if (s.Contains("=")) s = s.Substring(s.IndexOf('=') + 1);
      return s.Contains("://") ? s : "http://" + s;
    }
  }
}
