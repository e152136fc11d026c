using System;
using System.Collections.Generic;

namespace Gluesync.Setup {
  // PLACEHOLDER signatures (to be written for real).
  public sealed class Check {
    public string Code;
    public string Name;
    public string Result;
    public string Message;
    public string Hint;
    public JObj ToJson() { throw new NotImplementedException(); }
  }

  public static class Preflight {
    public sealed class DefenderEvent {
      public int Id;
      public DateTime TimeCreated;
      public string Message;
    }

    public sealed class CatalogEntry {
      public string Code;
      public string Name;
      public string Tel;
    }

    public static readonly List<string[]> Endpoints = new List<string[]>();
    public static readonly Dictionary<string, string[]> AvVendors = new Dictionary<string, string[]>();
    public static readonly string[] ElasticEndpointServices = new string[0];
    public static readonly string[] ElasticAgentServices = new string[0];
    public static readonly string[] ElasticEndpointDirs = new string[0];
    public static readonly string[] ElasticAgentDirs = new string[0];

    public static List<string> AvFindings(List<string> serviceHits, List<string> dirHits, List<string> avProducts) { throw new NotImplementedException(); }
    public static void ParseWhoami(List<string> lines, out bool isMember, out bool isElevated) { throw new NotImplementedException(); }
    public static List<Check> Run(Facts facts, string context, List<string> accept) { throw new NotImplementedException(); }
    public static List<string> AcceptList(string text) { throw new NotImplementedException(); }
    public static Report MakeReport(List<Check> checks, string context) { throw new NotImplementedException(); }
    public static List<string> FormatLines(List<Check> checks) { throw new NotImplementedException(); }
    public static CatalogEntry Entry(string code) { throw new NotImplementedException(); }
    public static string FindAvBlockText(IEnumerable<string> lines) { throw new NotImplementedException(); }
    public static string FindCfaBlock(List<DefenderEvent> events, string text, int mode, List<string> protectedFolders) { throw new NotImplementedException(); }
  }
}
