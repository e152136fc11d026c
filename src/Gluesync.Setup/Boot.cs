using System;
using Microsoft.Win32;

namespace Gluesync.Setup
{
    public static class Boot
    {
        const string VolatileKey = @"SOFTWARE\MOLO17GluesyncInstallerBoot";

        // HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters\BootId
        public static int? BootId()
        {
            object v = Reg.Value(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
                "BootId", RegistryHive.LocalMachine);
            // A non-numeric or out-of-range value is treated as unread, so it can never count as a
            // BootId change.
            try { return v == null ? (int?)null : Convert.ToInt32(v); } catch { return null; }
        }

        // HKLM\SOFTWARE\MOLO17GluesyncInstallerBoot (64 bit view, volatile).
        public static void SetVolatileMarker()
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = hklm.CreateSubKey(VolatileKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile))
            {
                k.SetValue("createdUtc", Utc.Now());
            }
        }

        public static bool VolatileMarker() { return Reg.KeyExists(VolatileKey); }

        // The volatile marker vanishes on a restart; a BootId change only counts when BOTH
        // BootId values were read and differ. Containers state wins over marker/bootId:
        // "Enable Pending" is not a reboot, "Enabled" is.
        public static bool Rebooted(JObj state, out string evidence)
        {
            string containers = Containers.State(null);
            bool marker = VolatileMarker();
            int? bootId = BootId();
            long? phase1 = state == null ? (long?)null : state.Long("phase1BootId");
            // A missing value on either side means no change, never a reboot.
            bool bootIdChanged = bootId != null && phase1 != null && bootId.Value != phase1.Value;
            evidence = "Containers=" + (containers.Length > 0 ? containers : "unknown") +
                       " volatileMarker=" + marker + " bootId=" + bootId + " phase1BootId=" + phase1;
            // Must come before the marker check: a pending Containers state returns false even
            // when the marker is gone.
            if (containers == "Enable Pending") return false;
            if (containers == "Enabled") return true;
            // A missing marker alone is enough to report a reboot.
            return !marker || bootIdChanged;
        }
    }
}
