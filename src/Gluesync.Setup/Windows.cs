using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace Gluesync.Setup {
  public static class Os {
    // Win32_OperatingSystem.BuildNumber; 0 when it can't be read.
    public static int Build() {
      try {
        foreach (ManagementBaseObject o in Wmi.Query(@"root\cimv2", "SELECT BuildNumber FROM Win32_OperatingSystem"))
          return Convert.ToInt32(o["BuildNumber"]);
      } catch { }
      return 0;
    }
  }

  // Registry reads, 64-bit view; a registry error reads as absent.
  public static class Reg {
    public static object Value(string path, string name, RegistryHive hive) {
      try {
        using (RegistryKey b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
        using (RegistryKey k = b.OpenSubKey(path)) {
          return k == null ? null : k.GetValue(name);
        }
      } catch { return null; }
    }

    public static bool KeyExists(string path) {
      try {
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey k = b.OpenSubKey(path)) {
          return k != null;
        }
      } catch { return false; }
    }

    public static string[] ValueNames(string path) {
      try {
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey k = b.OpenSubKey(path)) {
          return k == null ? new string[0] : k.GetValueNames();
        }
      } catch { return new string[0]; }
    }
  }

  public static class Wmi {
    public static ManagementObjectCollection Query(string ns, string wql) {
      return new ManagementObjectSearcher(ns, wql).Get();
    }

    // A WMI array property as a list; null gives an empty list.
    public static List<string> Strings(object value) {
      List<string> l = new List<string>();
      if (value is IEnumerable && !(value is string)) foreach (object o in (IEnumerable)value) l.Add(Convert.ToString(o));
      return l;
    }

    public static List<int> Ints(object value) {
      List<int> l = new List<int>();
      if (value is IEnumerable && !(value is string)) foreach (object o in (IEnumerable)value) l.Add(Convert.ToInt32(o));
      return l;
    }
  }
}
