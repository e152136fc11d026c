// Stand-in for System.Diagnostics.Eventing.Reader off Windows: events come from
// %SystemRoot%\events.json ({ "events": [ { log, id, time, message } ] }); no file, no events.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Gluesync.Setup;

namespace System.Diagnostics.Eventing.Reader {
  public enum PathType { LogName = 1, FilePath = 2 }

  public class EventLogQuery {
    internal readonly string Path, Query;
    public EventLogQuery(string path, PathType pathType, string query) { Path = path; Query = query; }
  }

  public class EventProperty {
    public object Value { get; internal set; }
  }

  public class EventRecord : IDisposable {
    public int Id { get; internal set; }
    public DateTime? TimeCreated { get; internal set; }
    internal string Message;
    public IList<EventProperty> Properties { get { return new List<EventProperty> { new EventProperty { Value = Message } }; } }
    public string FormatDescription() { return Message; }
    public void Dispose() { }
  }

  public class EventLogReader : IDisposable {
    private readonly Queue<EventRecord> _events = new Queue<EventRecord>();

    // Keeps the events of the query's log whose id is named and whose time is within timediff.
    public EventLogReader(EventLogQuery q) {
      string file = System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "events.json");
      if (!File.Exists(file)) return;
      HashSet<long> ids = new HashSet<long>();
      foreach (Match m in Regex.Matches(q.Query, @"EventID=(\d+)")) ids.Add(long.Parse(m.Groups[1].Value));
      Match w = Regex.Match(q.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
      IEnumerable all = Json.ParseObject(File.ReadAllText(file))["events"] as IEnumerable;
      if (all == null) return;
      foreach (object o in all) {
        JObj e = o as JObj;
        if (e == null || e.Str("log") != q.Path || !ids.Contains(e.Long("id") ?? -1)) continue;
        DateTime t = DateTime.Parse(e.Str("time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        if (w.Success && (DateTime.UtcNow - t).TotalMilliseconds > double.Parse(w.Groups[1].Value)) continue;
        _events.Enqueue(new EventRecord { Id = (int)e.Long("id"), TimeCreated = t.ToLocalTime(), Message = e.Str("message") ?? "" });
      }
    }

    public EventRecord ReadEvent() { return _events.Count > 0 ? _events.Dequeue() : null; }
    public void Dispose() { }
  }
}
