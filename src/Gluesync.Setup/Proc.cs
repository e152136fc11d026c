/*
 * Starts an external program hidden, with redirected output, and collects its stdout and stderr
 * lines into a ProcResult, logging and echoing each line if asked. Join builds the argument string
 * such runs take, quoting it by the Windows rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Gluesync.Setup {
  public sealed class ProcResult {
    public int ExitCode;
    public List<string> StdOut = new List<string>();
    public List<string> StdErr = new List<string>();
    /// <summary>
    /// Stdout lines come first, then stderr lines, so the two streams are not interleaved by time.
    /// </summary>
    public List<string> AllLines { get { List<string> l = new List<string>(StdOut); l.AddRange(StdErr); return l; } }
    public string OutText { get { return string.Join("\r\n", AllLines.ToArray()); } }
  }

  // Runs a program without a window and collects its output.
  public static class Proc {
    // timeoutMs -1 waits without limit; a program that can't be started or times out gives -1.
    public static ProcResult Run(string file, string args, int timeoutMs, Logger log, string tag, bool echo,
                                 string workDir, IDictionary<string, string> env) {
      ProcResult r = new ProcResult();
      object sync = new object();
      // Output events arrive on other threads; the lock keeps list adds, log writes and echo in
      // one order. A null line marks the end of a stream and is ignored.
      Action<List<string>, string> take = (list, line) => {
        if (line == null) return;
        lock (sync) {
          list.Add(line);
          if (log != null) log.Write("[" + tag + "] " + line);
          if (echo) { try { Console.WriteLine(line); } catch { } }
        }
      };
      ProcessStartInfo si = new ProcessStartInfo(file, args ?? "");
      // UseShellExecute must be false for redirection and for the environment changes below.
      si.UseShellExecute = false;
      si.CreateNoWindow = true;
      si.RedirectStandardOutput = true;
      si.RedirectStandardError = true;
      if (!string.IsNullOrEmpty(workDir)) si.WorkingDirectory = workDir;
      if (env != null) foreach (KeyValuePair<string, string> kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
      try {
        using (Process p = new Process()) {
          p.StartInfo = si;
          p.OutputDataReceived += (s, e) => take(r.StdOut, e.Data);
          p.ErrorDataReceived += (s, e) => take(r.StdErr, e.Data);
          p.Start();
          p.BeginOutputReadLine();
          p.BeginErrorReadLine();
          // On timeout the process is killed and waited for, then gets exit code -1 and a timeout
          // line in StdErr.
          if (!p.WaitForExit(timeoutMs)) {
            try { p.Kill(); } catch { }
            p.WaitForExit();
            r.ExitCode = -1;
            take(r.StdErr, file + " timed out after " + timeoutMs + " ms");
            return r;
          }
          // The parameterless wait after a successful timed wait lets the asynchronous readers
          // deliver the last lines before the result is returned.
          p.WaitForExit();
          r.ExitCode = p.ExitCode;
        }
      } catch (Exception e) {
        r.ExitCode = -1;
        take(r.StdErr, file + " could not be started: " + e.Message);
      }
      return r;
    }

    // Joins arguments by the Windows command-line rules.
    public static string Join(params string[] args) {
      StringBuilder sb = new StringBuilder();
      foreach (string a in args) {
        if (sb.Length > 0) sb.Append(' ');
        // A non-empty argument without space, tab or quote goes through untouched. An empty one
        // becomes a pair of quotes.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
        sb.Append('"');
        int slashes = 0;
        foreach (char c in a) {
          if (c == '\\') { slashes++; continue; }
          // Backslashes before a quote are doubled, plus one to escape the quote, so a"b becomes
          // "a\"b". Other backslashes stay as they are.
          sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
          slashes = 0;
          sb.Append(c);
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: C:\my dir\
        // becomes "C:\my dir\\".
        sb.Append('\\', slashes * 2).Append('"');
      }
      return sb.ToString();
    }
  }
}
