/*
 * Finds the console user through WMI and tells whether a SID has a logged-on session. Each method
 * catches its own errors and falls back to empty strings, the input SID or false.
 */
using System;
using System.Management;
using System.Security.Principal;

namespace Gluesync.Setup
{
    public static class Session
    {
        public static void ConsoleUser(out string user, out string sid)
        {
            user = ""; sid = "";
            try
            {
                // Only the first Win32_ComputerSystem row is read. An empty or null UserName
                // leaves user empty and skips the SID lookup.
                foreach (ManagementObject o in Wmi.Query(@"root\cimv2", "SELECT UserName FROM Win32_ComputerSystem"))
                { user = Convert.ToString(o["UserName"]) ?? ""; break; }
                if (user.Length > 0)
                {
                    var acct = new NTAccount(user);
                    sid = acct.Translate(typeof(SecurityIdentifier)).Value;
                }
            }
            catch { }
        }

        public static string AccountFromSid(string sid)
        {
            // If the SID cannot be parsed or translated, the SID string itself is returned, so
            // callers still get a value to show.
            try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; } catch { return sid; }
        }

        // An explorer.exe process owned by the given SID means the user is logged on.
        public static bool LoggedOn(string sid)
        {
            if (String.IsNullOrEmpty(sid)) return false;
            try
            {
                // The owner SID of each explorer.exe is fetched with GetOwnerSid. A process whose
                // call fails is skipped, and the search goes on.
                foreach (ManagementObject o in Wmi.Query(@"root\cimv2", "SELECT * FROM Win32_Process WHERE Name='explorer.exe'"))
                {
                    try
                    {
                        ManagementBaseObject r = o.InvokeMethod("GetOwnerSid", null, null);
                        if (r != null && Convert.ToString(r["Sid"]) == sid) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
    }
}
