using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Gluesync.Setup {
  // Insertion-ordered JSON object; a missing key reads null.
  public sealed class JObj : IEnumerable<KeyValuePair<string, object>> {
    private readonly List<string> _keys = new List<string>();
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public object this[string key] {
      get { object v; return _values.TryGetValue(key, out v) ? v : null; }
      set { if (!_values.ContainsKey(key)) _keys.Add(key); _values[key] = value; }
    }

    public bool Has(string key) { return _values.ContainsKey(key); }
    public string Str(string key) { return this[key] as string; }
    public JObj Obj(string key) { return this[key] as JObj; }
    public bool Bool(string key) { return this[key] is bool && (bool)this[key]; }

    public long? Long(string key) {
      object v = this[key];
      if (v is long) return (long)v;
      if (v is int) return (int)v;
      if (v is double && Math.Floor((double)v) == (double)v) return (long)(double)v;
      return null;
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() {
      foreach (string k in _keys) yield return new KeyValuePair<string, object>(k, _values[k]);
    }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  // Minimal JSON reader/writer: objects read as JObj, arrays as List<object>, whole numbers as long.
  public static class Json {
    public static JObj ParseObject(string text) {
      int i = 0;
      JObj o = Value(text, ref i) as JObj;
      Space(text, ref i);
      if (o == null || i < text.Length) throw new FormatException("not a JSON object");
      return o;
    }

    public static string Serialize(object value, bool indented) {
      StringBuilder sb = new StringBuilder();
      Write(sb, value, indented, 0);
      return sb.ToString();
    }

    private static void Write(StringBuilder sb, object v, bool ind, int depth) {
      if (v == null) sb.Append("null");
      else if (v is bool) sb.Append((bool)v ? "true" : "false");
      else if (v is string) Quote(sb, (string)v);
      else if (v is int || v is long) sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture));
      else if (v is double) sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
      else if (v is JObj || v is IDictionary) {
        List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();
        if (v is JObj) items.AddRange((JObj)v);
        else foreach (DictionaryEntry e in (IDictionary)v) items.Add(new KeyValuePair<string, object>(Convert.ToString(e.Key), e.Value));
        sb.Append('{');
        for (int n = 0; n < items.Count; n++) {
          if (n > 0) sb.Append(',');
          Break(sb, ind, depth + 1);
          Quote(sb, items[n].Key);
          sb.Append(ind ? ": " : ":");
          Write(sb, items[n].Value, ind, depth + 1);
        }
        if (items.Count > 0) Break(sb, ind, depth);
        sb.Append('}');
      } else if (v is IEnumerable) {
        sb.Append('[');
        int n = 0;
        foreach (object x in (IEnumerable)v) {
          if (n++ > 0) sb.Append(',');
          Break(sb, ind, depth + 1);
          Write(sb, x, ind, depth + 1);
        }
        if (n > 0) Break(sb, ind, depth);
        sb.Append(']');
      } else Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
    }

    private static void Break(StringBuilder sb, bool ind, int depth) {
      if (ind) sb.Append("\r\n").Append(' ', depth * 2);
    }

    private static void Quote(StringBuilder sb, string s) {
      sb.Append('"');
      foreach (char c in s) {
        switch (c) {
          case '"': sb.Append("\\\""); break;
          case '\\': sb.Append("\\\\"); break;
          case '\n': sb.Append("\\n"); break;
          case '\r': sb.Append("\\r"); break;
          case '\t': sb.Append("\\t"); break;
          default:
            if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
            break;
        }
      }
      sb.Append('"');
    }

    private static void Space(string s, ref int i) {
      while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
    }

    private static Exception Bad(int i) { return new FormatException("bad JSON at " + i); }

    private static object Value(string s, ref int i) {
      Space(s, ref i);
      if (i >= s.Length) throw Bad(i);
      char c = s[i];
      if (c == '{') {
        JObj o = new JObj();
        i++; Space(s, ref i);
        if (i < s.Length && s[i] == '}') { i++; return o; }
        while (true) {
          Space(s, ref i);
          if (i >= s.Length || s[i] != '"') throw Bad(i);
          string k = Str(s, ref i);
          Space(s, ref i);
          if (i >= s.Length || s[i++] != ':') throw Bad(i);
          o[k] = Value(s, ref i);
          Space(s, ref i);
          if (i < s.Length && s[i] == ',') { i++; continue; }
          if (i < s.Length && s[i] == '}') { i++; return o; }
          throw Bad(i);
        }
      }
      if (c == '[') {
        List<object> a = new List<object>();
        i++; Space(s, ref i);
        if (i < s.Length && s[i] == ']') { i++; return a; }
        while (true) {
          a.Add(Value(s, ref i));
          Space(s, ref i);
          if (i < s.Length && s[i] == ',') { i++; continue; }
          if (i < s.Length && s[i] == ']') { i++; return a; }
          throw Bad(i);
        }
      }
      if (c == '"') return Str(s, ref i);
      foreach (string w in new[] { "true", "false", "null" }) {
        if (string.CompareOrdinal(s, i, w, 0, w.Length) == 0) {
          i += w.Length;
          return w == "null" ? null : (object)(w == "true");
        }
      }
      int start = i;
      while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
      string num = s.Substring(start, i - start);
      long l;
      if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
      double d;
      if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
      throw Bad(start);
    }

    private static string Str(string s, ref int i) {
      StringBuilder sb = new StringBuilder();
      i++;
      while (i < s.Length) {
        char c = s[i++];
        if (c == '"') return sb.ToString();
        if (c != '\\') { sb.Append(c); continue; }
        if (i >= s.Length) break;
        char e = s[i++];
        switch (e) {
          case 'n': sb.Append('\n'); break;
          case 'r': sb.Append('\r'); break;
          case 't': sb.Append('\t'); break;
          case 'b': sb.Append('\b'); break;
          case 'f': sb.Append('\f'); break;
          case 'u':
            if (i + 4 > s.Length) throw Bad(i);
            sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
          default: sb.Append(e); break;
        }
      }
      throw Bad(i);
    }
  }
}
