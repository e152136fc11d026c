/*
 * Exercises the program's low-level helpers directly: the JSON state and status files, on/off flag
 * parsing, install and kit ids, process launching with Windows-style argument quoting, folder
 * normalization and system proxy discovery. Tests that touch files, environment or registry wrap
 * themselves in a ScratchHost, so status and state land under a fresh root that is removed on
 * dispose. The process tests start real tools on the test machine (printf, sleep, sh), so those
 * must be on the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Gluesync.Setup.Tests {
  public class PlumbingTests {
    [Fact]
    public void StateRoundTripKeepsTypesOrderAndText() {
      using (new ScratchHost()) {
        // SaveState takes alternating key/value arguments. The string mixes quotes, a backslash, a
        // non-ASCII letter, CR/LF, a tab and a control character, so the round trip proves
        // escaping and decoding; the null, list and nested object check that those shapes survive
        // too.
        Status.SaveState("s", "a \"q\" \\ é\r\n\t\u0001", "n", 42L, "d", 1.5, "b", true, "z", null,
                         "list", new List<object> { 1L, "x" }, "o", new JObj { ["k"] = -7L });
        // Saving an existing key updates it in place: the expected order keeps n second, and
        // updatedUtc, which no call passes, comes once at the end.
        Status.SaveState("n", 43L);
        JObj s = Status.ReadState();
        Assert.Equal(new[] { "s", "n", "d", "b", "z", "list", "o", "updatedUtc" }, KeysOf(s));
        Assert.Equal("a \"q\" \\ é\r\n\t\u0001", s.Str("s"));
        Assert.Equal(43L, s.Long("n"));
        // A value with a fraction comes back as a double, while whole numbers come back as long,
        // so the asserts compare with 43L and -7L rather than ints.
        Assert.Equal(1.5, s["d"]);
        Assert.True(s.Bool("b"));
        Assert.True(s.Has("z") && s["z"] == null);
        Assert.Equal(new List<object> { 1L, "x" }, s["list"]);
        Assert.Equal(-7L, s.Obj("o").Long("k"));
        // Str on a numeric value yields null rather than converting it, so the typed getters do
        // not coerce.
        Assert.Null(s.Str("n"));
      }
    }

    [Fact]
    public void StatusWriteCarriesLogsAndRejectsBadJson() {
      using (ScratchHost h = new ScratchHost()) {
        Status.Write(new StatusArgs { Phase = "phase1", Step = "a", Result = "InProgress", Logs = Status.Logs("x", "1") });
        // The second Write keeps the first write's logs next to its own. A Failed write carrying
        // an error code ends with severity block.
        Status.Write(new StatusArgs { Phase = "phase2", Step = "b", Result = "Failed", Logs = Status.Logs("y", "2"), ErrorCode = "GS-RUN-010" });
        JObj st = Status.ReadStatus();
        Assert.Equal("1", st.Obj("logs").Str("x"));
        Assert.Equal("2", st.Obj("logs").Str("y"));
        Assert.Equal("block", st.Str("severity"));
        // A trailing comma makes the state file invalid JSON, and ReadState returns null instead
        // of throwing. ParseObject, by contrast, throws FormatException when the top level is an
        // array.
        File.WriteAllText(Paths.StatePath, "{\"a\": 1,}");
        Assert.Null(Status.ReadState());
        Assert.Throws<FormatException>(() => Json.ParseObject("[1]"));
      }
    }

    /// <summary>
    /// Flags are trimmed and read in any case. An empty string is neither on nor off, so callers
    /// can tell an unset flag from an explicit no.
    /// </summary>
    [Theory]
    [InlineData(" Yes ", true, false)]
    [InlineData("ON", true, false)]
    [InlineData("0", false, true)]
    [InlineData("False", false, true)]
    [InlineData("", false, false)]
    public void FlagsReadAnyCaseTrimmed(string v, bool on, bool off) {
      Assert.Equal(on, Text.FlagOn(v));
      Assert.Equal(off, Text.FlagOff(v));
    }

    [Fact]
    public void InstallIdsAndKitIds() {
      Assert.True(Text.IsInstallId(Text.NewInstallId()));
      Assert.False(Text.IsInstallId("not-a-guid"));
      // KitUrl trims the kit id and lower-cases it before it puts the id into the download
      // address.
      Assert.Equal("https://downloads.example/gluesync-trials/0a1b2c3d4e5f-trial-kit.zip", Download.KitUrl(" 0A1B2C3D4E5F "));
    }

    [Fact]
    public void ProcJoinQuotesByTheWindowsRules() {
      // The expected line follows the Windows command-line rules. Arguments with spaces or quotes
      // are wrapped in quotes, and inner quotes get a backslash. Backslashes before a quote or the
      // closing quote are doubled, an empty argument becomes two quotes, and a plain trailing
      // backslash stays as it is.
      Assert.Equal(@"""a b"" ""c\""d"" e\ """" ""f\\\""g \\""", Proc.Join("a b", "c\"d", "e\\", "", "f\\\"g \\"));
      // printf with the format %s| echoes each argument it receives, so the output shows how the
      // joined line was split back into arguments.
      ProcResult r = Proc.Run("printf", Proc.Join("%s|", "a b", "c\"d"), 10000, null, "t", false, null, null);
      Assert.Equal(0, r.ExitCode);
      Assert.Equal("a b|c\"d|", r.OutText);
    }

    [Fact]
    public void ProcReportsStartFailureAndTimeout() {
      // A start failure and a timeout both give exit code -1 and put the reason in OutText instead
      // of throwing.
      ProcResult missing = Proc.Run("/nonexistent/tool.exe", "", 10000, null, "t", false, null, null);
      Assert.Equal(-1, missing.ExitCode);
      Assert.Contains("could not be started", missing.OutText);
      ProcResult slow = Proc.Run("sleep", "5", 300, null, "t", false, null, null);
      Assert.Equal(-1, slow.ExitCode);
      Assert.Contains("timed out", slow.OutText);
      // The background child prints after the 300 ms timeout, and OutText is still expected to
      // hold that text.
      ProcResult killed = Proc.Run("sh", Proc.Join("-c", "(sleep 1; echo late) & wait"), 300, null, "t", false, null, null);
      Assert.Contains("late", killed.OutText);
    }

    [Fact]
    public void NormalizeFolderKeepsADriveRoot() {
      // Removing the trailing dot must keep the root's backslash, because C: alone means the
      // drive's current folder.
      Assert.Equal(@"C:\", Paths.NormalizeFolder(@"C:\."));
    }

    [Fact]
    public void ProxyPrefersTheMachineWinHttpSetting() {
      using (new ScratchHost()) {
        string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
        byte[] proxy = System.Text.Encoding.ASCII.GetBytes("127.0.0.1:3128");
        // Twenty bytes plus the proxy text leave room for the fields written below, with the proxy
        // length at offset 12, its ASCII text from offset 16 and four bytes after it.
        byte[] v = new byte[20 + proxy.Length];
        BitConverter.GetBytes(0x28).CopyTo(v, 0);
        BitConverter.GetBytes(3).CopyTo(v, 8);
        BitConverter.GetBytes(proxy.Length).CopyTo(v, 12);
        proxy.CopyTo(v, 16);
        using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey k = b.CreateSubKey(key)) k.SetValue("WinHttpSettings", v, RegistryValueKind.Binary);
        // The finally removes the key even when an assert fails, because the registry folder is
        // shared by every host in the run. The last assert then expects no proxy once the key is
        // gone.
        try {
          ProxyInfo p = Proxy.System("https://downloads.example/x.zip");
          Assert.Equal("http://127.0.0.1:3128", p.Uri);
          Assert.Equal("winhttp", p.Source);
        } finally {
          using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) b.DeleteSubKeyTree(key);
        }
        Assert.Null(Proxy.System("https://downloads.example/x.zip").Uri);
      }
    }

    /// <summary>
    /// Collects the keys in the object's enumeration order so that the round-trip test can compare
    /// the order.
    /// </summary>
    static List<string> KeysOf(JObj o) {
      List<string> l = new List<string>();
      foreach (KeyValuePair<string, object> kv in o) l.Add(kv.Key);
      return l;
    }
  }
}
