using System;
using System.Collections.Generic;

namespace Gluesync.Setup {
  // What FactsProbe gathers for the preflight rules.
  public sealed class Facts {
    public int ProductType;
    public string Caption;
    public string Build;
    public string Arch;
    public bool Is64;
    public bool IsAdmin;
    public bool IsElevated;
    public bool MsiPolicyKnown;
    public long? DisableMsi;
    public bool AppLockerMsiEnforced;
    public List<string> DockerDesktop = new List<string>();
    public double RamBytes;
    public double RamInstalledBytes;
    public List<string> DockerPaths = new List<string>();
    public List<DiskFact> Disks = new List<DiskFact>();
    public ProxyInfo Proxy = new ProxyInfo();
    public List<Endpoint> Endpoints = new List<Endpoint>();
    public DefenderFacts Defender = new DefenderFacts();
    public List<string> Av = new List<string>();
  }

  public sealed class DiskFact {
    public string Drive;
    public double FreeBytes;
    public List<string> Roles = new List<string>();
  }

  // One probed download or registry endpoint.
  public sealed class Endpoint {
    public string Code;
    public string Url;
    public bool Ok;
    public int? Status;
    public string Error;
    public int Attempts = 1;
    public string FirstError;
  }

  public sealed class DefenderFacts {
    public bool Present;
    public bool RealTime;
    public int CfaMode;  // 0 off, 1 block, 2 audit
    public List<string> CfaProtected = new List<string>();
    public List<string> CfaAllowed = new List<string>();
    public List<string> AsrIds = new List<string>();
    public List<int> AsrActions = new List<int>();
    public List<string> ExclusionPath = new List<string>();
    public List<string> ExclusionProcess = new List<string>();
  }

  // A classified failure: telemetry code, detail code, catalog name, local evidence.
  public sealed class Failure {
    public string Tel;
    public string Detail;
    public string Name;
    public string Evidence;

    public Failure(string tel, string detail, string name, string evidence) {
      Tel = tel; Detail = detail; Name = name; Evidence = evidence ?? "";
    }
  }

  // Ends the resume runner with an exit code.
  public sealed class RunnerExit : Exception {
    public int Code;
    public RunnerExit(int code) : base("exit " + code) { Code = code; }
  }
}
