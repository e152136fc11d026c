/*
 * Drives the platform launch and the install events end to end inside a ScratchHost. Install lays
 * out an install folder, optionally with a two-service Compose file, copies the stub docker tools
 * into System32 and writes the Docker service state as a file. The launch tests then read the
 * launch log and the images and containers folders under SystemRoot. The telemetry tests start a
 * Receiver on a free loopback port, point GLUESYNC_TELEMETRY_URL at it, and compare the received
 * events with the status and state files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Gluesync.Setup.Tests {
  public class TelemetryLaunchTests : IDisposable {
    /// <summary>
    /// Install changes the process's current folder, so Dispose, which xUnit calls after each test,
    /// puts it back.
    /// </summary>
    readonly string cwd = Environment.CurrentDirectory;
    public void Dispose() { Environment.CurrentDirectory = cwd; }

    // C:\GluesyncSupport\Logs is relative here: it lands in the scratch host.
    static string Install(ScratchHost h, bool compose, string docker) {
      Environment.CurrentDirectory = h.Root;
      string dir = Path.Combine(h.ProgramFiles, "Gluesync");
      Directory.CreateDirectory(dir);
      if (compose) File.WriteAllText(Path.Combine(dir, "docker-compose-1-node.yml"),
        "services:\n  core-hub:\n    image: gluesync/core-hub:2\n  ui:\n    image: gluesync/ui:2\n");
      if (docker != null) {
        foreach (string f in new[] { "docker.exe", "docker-compose.exe" })
          File.Copy(Path.Combine(ScratchHost.Repo, "stubs", "docker", f), Path.Combine(h.SystemRoot, "System32", f), true);
        Directory.CreateDirectory(Path.Combine(h.SystemRoot, "services"));
        // The text written here is what the failure tests vary: Running lets the launch finish,
        // while Stopped makes docker-compose pull exit 1.
        File.WriteAllText(Path.Combine(h.SystemRoot, "services", "docker"), docker);
      }
      return dir;
    }

    [Fact]
    public void LaunchPullsAndStartsThePlatformFromTheComposeFile() {
      using (var h = new ScratchHost()) {
        string dir = Install(h, true, "Running");
        Assert.Equal(0, Program.Main(new[] { "launch", "--install-folder", dir }));
        // The two services leave two image files and two running containers.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(h.SystemRoot, "images")).Length);
        Assert.Equal(2, Docker.RunningContainers());
        string log = File.ReadAllText(Paths.LaunchLog);
        Assert.Contains("docker-compose pull exited 0", log);
        Assert.Contains("docker-compose up -d exited 0", log);
        Assert.Contains("Platform launch done (" + Path.Combine(dir, "docker-compose-1-node.yml") + ")", log);
      }
    }

    [Fact]
    public void PlatformUpSeesContainersStartedDuringTheLastWait() {
      using (var h = new ScratchHost()) {
        string dir = Install(h, true, "Running");
        // The launch starts on another thread after two seconds while PlatformUp(1) waits, so
        // PlatformUp must count containers that start during its last wait.
        var up = new Thread(() => { Thread.Sleep(2000); Launch.Run(dir, false, null); });
        up.Start();
        Assert.True(Docker.PlatformUp(1));
        up.Join();
      }
    }

    [Theory]
    [InlineData(false, "Running", "no Compose file")]
    [InlineData(true, null, "docker-compose.exe not found")]
    [InlineData(true, "Stopped", "docker-compose pull exited 1")]
    public void LaunchFailsWithTheReason(bool compose, string docker, string reason) {
      using (var h = new ScratchHost()) {
        string dir = Install(h, compose, docker);
        Logger caller = new Logger(Path.Combine(h.Root, "caller.log"));
        // Each failure returns 1 and writes the reason both to the launch log and to the caller's
        // logger, and no containers folder is created.
        Assert.Equal(1, Launch.Run(dir, false, caller));
        Assert.Contains(reason, File.ReadAllText(Paths.LaunchLog));
        Assert.Contains(reason, File.ReadAllText(caller.FilePath));
        Assert.False(Directory.Exists(Path.Combine(h.SystemRoot, "containers")));
      }
    }

    // A receiver on this machine: keeps each POSTed body, answers with the given status.
    sealed class Receiver : IDisposable {
      readonly HttpListener l = new HttpListener();
      public readonly List<JObj> Events = new List<JObj>();
      public readonly List<string> Body = new List<string>();
      public Receiver(int status) {
        // Binding port 0 lets the system pick a free port, which is released and then reused by
        // the HttpListener. The URL set here replaces the closed port that ScratchHost sets.
        TcpListener t = new TcpListener(IPAddress.Loopback, 0); t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
        string url = "http://127.0.0.1:" + port + "/";
        l.Prefixes.Add(url); l.Start();
        Environment.SetEnvironmentVariable("GLUESYNC_TELEMETRY_URL", url + "telemetry");
        // The background thread serves requests until Dispose stops the listener. The exception
        // that follows ends the loop, and IsBackground keeps the thread from holding the process
        // open.
        new Thread(() => {
          try {
            while (true) {
              HttpListenerContext c = l.GetContext();
              // Bodies are kept raw as well as parsed, so a test can check for text that must not
              // be sent.
              using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) Body.Add(r.ReadToEnd());
              Events.Add(Json.ParseObject(Body[Body.Count - 1]));
              c.Response.StatusCode = status; c.Response.Close();
            }
          } catch { }
        }) { IsBackground = true }.Start();
      }
      public void Dispose() { try { l.Stop(); } catch { } }
    }

    [Fact]
    public void InstallEventsReachTheReceiverAndAreRecorded() {
      using (var h = new ScratchHost())
      using (var rx = new Receiver(204)) {
        string dir = Install(h, true, "Running");
        string id = Text.NewInstallId();
        // telemetryTest true comes back as the test field of the events.
        Status.SaveState("installId", id, "installerVersion", "1.2.3", "telemetryEnabled", true, "telemetryTest", true,
                         "installFolder", dir);
        // A failing kit extraction (no archive) sends install_failed; the visible launch then sends installed.
        Assert.Equal(1, Kit.Extract(dir, " ABCDEF012345 "));
        Assert.Equal(0, UserLaunch.Run(false));
        Assert.Equal(2, rx.Events.Count);
        JObj f = rx.Events[0], s = rx.Events[1];
        // The kit id is trimmed and lower-cased before it is sent, and the failure carries code
        // KIT_EXTRACT_FAILED with detail GS-RUN-020.
        Assert.Equal(new object[] { "install_failed", id, "1.2.3", "KIT_EXTRACT_FAILED", "GS-RUN-020", "abcdef012345", true },
                     new[] { f["event"], f["installId"], f["installerVersion"], f["code"], f["detail"], f["kitId"], f["test"] });
        Assert.DoesNotContain("gluesync-kit.zip", rx.Body[0]);  // the exception text stays on the machine
        Assert.Equal(new object[] { "installed", id, "gui" }, new[] { s["event"], s["installId"], s["installMode"] });
        JObj host = s.Obj("host");
        // The host block reports the stubbed system, with RAM in whole GB, the disk size as a
        // bucket and two running containers.
        Assert.Equal(new object[] { "Microsoft Windows Server 2022 Standard", "20348", "64-bit", 16L, "29.2.1", "2.39.3", "100-500GB", 2L },
                     new[] { host["osName"], host["osBuild"], host["arch"], host["ramGb"], host["engineVersion"],
                             host["composeVersion"], host["diskBucket"], host["containerCount"] });
        JObj status = Status.ReadStatus(), st = Status.ReadState();
        // Both sends are recorded. The status holds the two telemetry results, and the state adds
        // the failure code, the HTTP answer and a send time.
        Assert.Equal(new object[] { "sent", "sent", "sent", "KIT_EXTRACT_FAILED", "sent", "HTTP 204" },
                     new[] { status["telemetry"], status["telemetryFailed"], st["telemetryFailedResult"], st["telemetryFailedCode"],
                             st["telemetryResult"], st["telemetryDetail"] });
        Assert.NotNull(st.Str("telemetryUtc"));
      }
    }

    [Theory]
    [InlineData(false, 204, "skipped", 0)]
    [InlineData(true, 500, "failed", 1)]
    public void FailureEventSkippedWhenDisabledAndFailedOnHttpError(bool enabled, int answer, string result, int received) {
      using (var h = new ScratchHost())
      using (var rx = new Receiver(answer)) {
        string dir = Install(h, false, null);
        // With telemetry disabled, nothing is sent and the result is skipped. When enabled, an
        // HTTP 500 answer still delivers the event, but it is recorded as failed.
        Status.SaveState("installId", Text.NewInstallId(), "telemetryEnabled", enabled);
        Assert.Equal(1, Kit.Extract(dir, ""));
        Assert.Equal(received, rx.Events.Count);
        Assert.Equal(result, Status.ReadStatus().Str("telemetryFailed"));
        Assert.Equal(result, Status.ReadState().Str("telemetryFailedResult"));
      }
    }
  }
}
