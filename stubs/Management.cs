// Stand-in for System.Management (WMI) off Windows: answers WQL queries from the host's
// description in %SystemRoot%\wmi.json ({ namespace: { class: [ instances ] } }).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Gluesync.Setup;

namespace System.Management {
  public class ManagementException : Exception {
    public ManagementException(string message) : base(message) { }
  }

  public class InvokeMethodOptions { }

  public class ManagementBaseObject {
    internal readonly JObj Props;
    internal ManagementBaseObject(JObj props) { Props = props; }
    public object this[string name] { get { return Props[name]; } }
  }

  public class ManagementObject : ManagementBaseObject {
    internal ManagementObject(JObj props) : base(props) { }

    // The method's result is the instance's property of the method's name.
    public ManagementBaseObject InvokeMethod(string name, ManagementBaseObject inParams, InvokeMethodOptions options) {
      JObj r = Props.Obj(name);
      if (r == null) throw new ManagementException("Method not found: " + name);
      return new ManagementBaseObject(r);
    }
  }

  public class ManagementObjectCollection : IEnumerable, IDisposable {
    private readonly List<ManagementObject> _items;
    internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
    public int Count { get { return _items.Count; } }
    public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    public void Dispose() { }
  }

  public class ManagementObjectSearcher : IDisposable {
    private readonly string _scope, _query;
    public ManagementObjectSearcher(string scope, string queryString) { _scope = scope; _query = queryString; }

    public ManagementObjectCollection Get() {
      Match m = Regex.Match(_query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
      if (!m.Success) throw new ManagementException("Invalid query");
      string file = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "wmi.json");
      if (!File.Exists(file)) throw new ManagementException("WMI is not available (" + file + ")");
      JObj classes = Find(Json.ParseObject(File.ReadAllText(file)), _scope) as JObj;
      if (classes == null) throw new ManagementException("Invalid namespace");
      IEnumerable instances = Find(classes, m.Groups[1].Value) as IEnumerable;
      if (instances == null) throw new ManagementException("Invalid class");
      List<ManagementObject> found = new List<ManagementObject>();
      foreach (object o in instances) {
        JObj i = o as JObj;
        if (i == null) continue;
        if (m.Groups[2].Success && !string.Equals(Convert.ToString(Find(i, m.Groups[2].Value)), m.Groups[3].Value,
                                                  StringComparison.OrdinalIgnoreCase)) continue;
        found.Add(new ManagementObject(i));
      }
      return new ManagementObjectCollection(found);
    }

    // WMI names are case-insensitive.
    private static object Find(JObj o, string name) {
      foreach (KeyValuePair<string, object> kv in o)
        if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
      return null;
    }

    public void Dispose() { }
  }
}
