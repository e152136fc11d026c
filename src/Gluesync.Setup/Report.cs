/*
 * Collects the outcome of a setup run and its individual checks, then serializes it into one JSON
 * object; warnings are derived from the checks list on every access, so the same warning appears
 * both under "warnings" and inside "checks".
 */
using System.Collections.Generic;
using System.Linq;

namespace Gluesync.Setup
{
    /// <summary>
    /// Setup diagnostics report.
    /// </summary>
    public sealed class Report
    {
        public string Context;
        public string Result;
        public string ErrorCode;
        public string ErrorName;
        public string Message;
        public string Hint;
        public string TelemetryCode;
        public string TimestampUtc;
        public int ExitCode;
        /// <summary>
        /// Starts empty, so Warnings and both JSON methods work even when no check was added.
        /// </summary>
        public List<Check> Checks = new List<Check>();

        public List<Check> Warnings
        {
            // Matches the exact lowercase string "warn" and builds a new list on each call,
            // keeping the order of Checks.
            get { return Checks.Where(c => c.Result == "warn").ToList(); }
        }

        public List<object> WarningsJson()
        {
            var list = new List<object>();
            foreach (var w in Warnings)
            {
                var o = new JObj();
                o["code"] = w.Code;
                o["name"] = w.Name;
                o["message"] = w.Message;
                o["hint"] = w.Hint;
                list.Add(o);
            }
            return list;
        }

        public List<object> ChecksJson()
        {
            return Checks.Select(c => (object)c.ToJson()).ToList();
        }

        public JObj ToJson()
        {
            // Integer values are stored as long, with ExitCode widened explicitly.
            return new JObj {
                ["schemaVersion"] = 1L,
                ["context"] = Context,
                ["result"] = Result,
                ["errorCode"] = ErrorCode,
                ["errorName"] = ErrorName,
                ["message"] = Message,
                ["hint"] = Hint,
                ["exitCode"] = (long)ExitCode,
                ["telemetryCode"] = TelemetryCode,
                ["warnings"] = WarningsJson(),
                ["checks"] = ChecksJson(),
                ["timestampUtc"] = TimestampUtc,
            };
        }
    }
}
