/*
 * Runs each setup job end to end through Program.Main inside a ScratchHost. Each test then checks
 * exit codes, files, services, scheduled tasks, and the state and status records the job writes.
 * Before a job, helpers seed the scratch host: the docker scripts copied into System32 with a
 * docker service state, a one-node compose file, or the Containers feature state. Every test gets
 * a fresh host and working directory, and Dispose restores the directory.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Gluesync.Setup.Tests {
  // One test per job through Program.Main, on the host stand-ins of stubs/.
  public class JobTests : IDisposable {
    /// <summary>
    /// Fresh for each test, since xunit creates a new class instance per test.
    /// </summary>
    readonly ScratchHost h = new ScratchHost();
    readonly string cwd = Environment.CurrentDirectory;
    string Install { get { return Path.Combine(h.ProgramFiles, "Gluesync"); } }

    public JobTests() { Environment.CurrentDirectory = h.Root; }  // C:\GluesyncSupport\Logs is relative
    public void Dispose() { Environment.CurrentDirectory = cwd; h.Dispose(); }

    // The engine zip's and the compose download's stand-ins in System32, the docker service in a state.
    void PlaceDocker(string service) {
      // Copies every file of the repository's stubs/docker folder, overwriting, then writes the
      // given text, such as Running, as the docker service's state.
      foreach (string f in Directory.GetFiles(Path.Combine(ScratchHost.Repo, "stubs", "docker")))
        File.Copy(f, Path.Combine(h.SystemRoot, "System32", Path.GetFileName(f)), true);
      Directory.CreateDirectory(Path.Combine(h.SystemRoot, "services"));
      File.WriteAllText(Path.Combine(h.SystemRoot, "services", "docker"), service);
    }

    void ComposeFile(string dir) {
      Directory.CreateDirectory(dir);
      // Two services, core-hub and ui. The resume and user-launch tests expect two running
      // containers from this file.
      File.WriteAllText(Path.Combine(dir, "docker-compose-1-node.yml"),
        "services:\n  core-hub:\n    image: gluesync/core-hub:2\n  ui:\n    image: gluesync/ui:2\nvolumes:\n  data:\n");
    }

    /// <summary>
    /// Writes the Containers feature state file under the scratch system root.
    /// </summary>
    void Feature(string state) { File.WriteAllText(Path.Combine(h.SystemRoot, "features", "Containers"), state); }

    [Fact]
    public void DownloadSavesTheServedFile() {
      byte[] body = Encoding.ASCII.GetBytes("PK kit bytes");
      // Picks a random port from 20000 to 59999 for the local listener.
      int port = new Random().Next(20000, 60000);
      using (HttpListener l = new HttpListener()) {
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        // Serves exactly one request with the body, then closes the response.
        Task.Run(() => { var c = l.GetContext(); c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); });
        string outFile = Path.Combine(Install, "gluesync-kit.zip");
        Assert.Equal(0, Program.Main(new[] { "download", "--url", "http://127.0.0.1:" + port + "/kit.zip", "--out", outFile }));
        Assert.Equal(body, File.ReadAllBytes(outFile));
      }
    }

    [Theory]
    [InlineData("20348", "gluesync-docker-windows")]
    [InlineData("17763", "gluesync-docker-windows-2019")]
    public void ExtractKitTakesTheDockerFolderOfTheBuild(string build, string chosen) {
      string wmi = Path.Combine(h.SystemRoot, "wmi.json");
      // Rewrites BuildNumber in the host's wmi.json so the job sees the build under test.
      File.WriteAllText(wmi, File.ReadAllText(wmi).Replace("\"BuildNumber\": \"20348\"", "\"BuildNumber\": \"" + build + "\""));
      string tree = Path.Combine(h.Root, "kit");
      foreach (string d in new[] { "gluesync-docker-windows", "gluesync-docker-windows-2019", "docs" }) {
        Directory.CreateDirectory(Path.Combine(tree, d));
        File.WriteAllText(Path.Combine(tree, d, d == "docs" ? "README.txt" : "docker-compose-1-node.yml"), d);
      }
      Directory.CreateDirectory(Install);
      // Builds the kit zip with Python's zipfile module from inside the tree, so the two docker
      // folders and docs sit at the zip root.
      Assert.Equal(0, Proc.Run("python3", Proc.Join("-m", "zipfile", "-c", Path.Combine(Install, "gluesync-kit.zip"),
        "gluesync-docker-windows", "gluesync-docker-windows-2019", "docs"), 60000, null, "", false, tree, null).ExitCode);
      Assert.Equal(0, Program.Main(new[] { "extract-kit", "--install-folder", Install }));
      // Each compose file holds its own folder's name, so its content shows which folder was
      // chosen: build 17763 takes the -2019 folder.
      Assert.Equal(chosen, File.ReadAllText(Path.Combine(Install, "docker-compose-1-node.yml")));
      Assert.Equal("docs", File.ReadAllText(Path.Combine(Install, "docs", "README.txt")));
      // After extraction the zip and the _kit_extract folder are both gone.
      Assert.False(File.Exists(Path.Combine(Install, "gluesync-kit.zip")));
      Assert.False(Directory.Exists(Path.Combine(Install, "_kit_extract")));
    }

    [Fact]
    public void ContainersLeavesTheFeaturePendingAReboot() {
      // The job exits 0, while the status records 3010 as its last exit code with a reboot
      // pending.
      Assert.Equal(0, Program.Main(new[] { "containers" }));
      Assert.Equal("Enable Pending", Containers.State());
      Assert.True(Status.ReadState().Bool("rebootPending"));
      JObj s = Status.ReadStatus();
      Assert.True(s.Bool("rebootPending"));
      Assert.Equal(3010L, s.Long("lastExitCode"));
      Assert.Equal("install-containers", s.Str("step"));
    }

    [Fact]
    public void ScheduleResumeRecordsTheStateAndRegistersTheResumeTask() {
      Status.SaveState("rebootPending", true);
      string msi = Path.Combine(h.Root, "Gluesync.msi");
      File.WriteAllText(msi, "msi");
      Assert.Equal(0, Program.Main(new[] { "schedule-resume", "--msi-path", msi, "--install-mode", "silent",
                                           "--install-folder", Install }));
      JObj st = Status.ReadState();
      // The msi is copied into Paths.CacheDir, and the state points at the copy, not at the given
      // path.
      Assert.Equal(Path.Combine(Paths.CacheDir, "Gluesync.msi"), st.Str("msiPath"));
      Assert.True(File.Exists(st.Str("msiPath")));
      Assert.Equal("silent", st.Str("installMode"));
      Assert.Equal(Install, st.Str("installFolder"));
      Assert.False(st.Bool("phase2Done"));
      string xml = Tasks.Query(Tasks.ResumeName);
      // The resume task has a boot trigger and runs the resume job of gluesync-setup.exe under
      // Paths.GsRoot.
      Assert.Contains("<BootTrigger>", xml);
      Assert.Contains("<Arguments>resume</Arguments>", xml);
      Assert.Contains(Path.Combine(Paths.GsRoot, "gluesync-setup.exe"), xml);
      JObj s = Status.ReadStatus();
      Assert.Equal("PendingReboot", s.Str("result"));
      Assert.Equal("reboot", s.Str("phase"));
    }

    [Fact]
    public void ResumeWaitsForTheReboot() {
      // This is the state schedule-resume leaves. With the feature still Enable Pending, resume
      // exits 3010 and must not count a failure.
      Status.SaveState("msiPath", Path.Combine(h.Root, "Gluesync.msi"), "rebootPending", true, "installMode", "silent");
      Feature("Enable Pending");
      Assert.Equal(3010, Program.Main(new[] { "resume" }));
      JObj s = Status.ReadStatus();
      Assert.Equal("PendingReboot", s.Str("result"));
      Assert.Equal("resume-wait-reboot", s.Str("step"));
      Assert.True(Status.ReadState().Bool("rebootPending"));
      // A missing failures value reads as 0.
      Assert.Equal(0L, Status.ReadState().Long("failures") ?? 0L);
    }

    [Fact]
    public void ResumeSilentAfterPhase2LaunchesAndVerifies() {
      ComposeFile(Install);
      PlaceDocker("Running");
      // With phase2Done true, resume goes on to launching. It must record two running containers
      // for the two services of the compose file.
      Status.SaveState("msiPath", Path.Combine(h.Root, "Gluesync.msi"), "installFolder", Install,
                       "installMode", "silent", "phase2Done", true, "failures", 0L);
      Assert.Equal(0, Program.Main(new[] { "resume" }));
      JObj s = Status.ReadStatus();
      Assert.Equal("Succeeded", s.Str("result"));
      Assert.Equal("done", s.Str("phase"));
      JObj st = Status.ReadState();
      Assert.Equal(2L, st.Long("runningContainers"));
      Assert.Equal(2L, st.Long("expectedServices"));
    }

    [Fact]
    public void ResumeGuiAfterPhase2RegistersAndStartsTheUserLaunch() {
      string sid = "S-1-5-21-3623811015-3361044348-30300820-500";  // explorer.exe's owner in wmi.json
      // gui mode with an installUserSid makes resume register and start a user-launch task instead
      // of finishing itself.
      Status.SaveState("msiPath", Path.Combine(h.Root, "Gluesync.msi"), "installFolder", Install,
                       "installMode", "gui", "phase2Done", true, "installUserSid", sid);
      Assert.Equal(0, Program.Main(new[] { "resume" }));
      Assert.Equal(@"\CALVEBEX\GluesyncUserLaunch", Status.ReadState().Str("userLaunchTask"));
      JObj s = Status.ReadStatus();
      Assert.Equal("PendingUserLaunch", s.Str("result"));
      Assert.Equal("user-launch-started", s.Str("step"));
      Assert.Contains("<Arguments>user-launch</Arguments>", Tasks.Query(Tasks.UserLaunchName));
      // Tasks.runs in the system root records each task start.
      Assert.Contains("GluesyncUserLaunch", File.ReadAllText(Path.Combine(h.SystemRoot, "Tasks.runs")));
    }

    [Fact]
    public void UserLaunchStartsThePlatform() {
      ComposeFile(Install);
      PlaceDocker("Running");
      Status.SaveState("installFolder", Install, "installMode", "gui");
      // After --no-wait, both compose services must be running.
      Assert.Equal(0, Program.Main(new[] { "user-launch", "--no-wait" }));
      JObj s = Status.ReadStatus();
      Assert.Equal("Succeeded", s.Str("result"));
      Assert.Equal("complete", s.Str("step"));
      Assert.Equal(2, Docker.RunningContainers());
    }

    [Fact]
    public void DownloadKitSavesTheKitInTheInstallFolder() {
      // Kit ID 0123456789ab is expected to download; ffffffffffff in the next test is not.
      Assert.Equal(0, Program.Main(new[] { "download-kit", "--install-folder", Install, "--kit-id", "0123456789ab" }));
      Assert.True(File.Exists(Path.Combine(Install, "gluesync-kit.zip")));
    }

    [Fact]
    public void DownloadKitOfAnUnpublishedKitFailsWithTheKitIdHint() {
      // An unpublished kit fails with exit 1, error GS-RUN-010, a recorded last exit code of 22, a
      // hint starting with the kit ID, and no zip left behind.
      Assert.Equal(1, Program.Main(new[] { "download-kit", "--install-folder", Install, "--kit-id", "ffffffffffff" }));
      JObj s = Status.ReadStatus();
      Assert.Equal("Failed", s.Str("result"));
      Assert.Equal("GS-RUN-010", s.Str("errorCode"));
      Assert.Equal(22L, s.Long("lastExitCode"));
      Assert.StartsWith("Check the kit ID", s.Str("hint"));
      Assert.False(File.Exists(Path.Combine(Install, "gluesync-kit.zip")));
    }

    [Fact]
    public void EngineInstallsTheBinariesAndStartsTheService() {
      // daemon.json lives under Paths.ProgramData. The finally deletes it and its .backup even
      // when an assert fails.
      string daemon = Path.Combine(Paths.ProgramData, @"docker\config", "daemon.json");
      try {
        Assert.Equal(0, Program.Main(new[] { "engine", "--install-folder", Install }));
        // The binaries must exist in both the Docker folder and System32.
        foreach (string dir in new[] { Paths.DockerDir, Paths.System32 })
          foreach (string exe in new[] { "docker.exe", "dockerd.exe" }) Assert.True(File.Exists(Path.Combine(dir, exe)));
        Assert.Equal("json-file", Json.ParseObject(File.ReadAllText(daemon)).Str("log-driver"));
        using (ServiceController sc = new ServiceController("docker")) Assert.Equal(ServiceControllerStatus.Running, sc.Status);
      } finally {
        File.Delete(daemon); File.Delete(daemon + ".backup");
      }
    }

    [Fact]
    public void ComposeInstallsDockerComposeInBothFolders() {
      // Called without arguments, the job must put docker-compose.exe in both folders.
      Assert.Equal(0, Program.Main(new[] { "compose" }));
      Assert.True(File.Exists(Path.Combine(Paths.DockerDir, "docker-compose.exe")));
      Assert.True(File.Exists(Path.Combine(Paths.System32, "docker-compose.exe")));
    }
  }
}
