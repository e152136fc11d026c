/*
 * Runs the built program under mono with the version command and expects only the assembly version
 * on its output.
 */
using Xunit;

namespace Gluesync.Setup.Tests {
  public class VersionTests {
    [Fact]
    public void VersionPrintsTheAssemblyVersion() {
      ProcResult r = Proc.Run("mono", Proc.Join(typeof(Program).Assembly.Location, "version"), 60000, null, "", false, null, null);
      Assert.Equal(0, r.ExitCode);
      Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), r.OutText.Trim());
    }
  }
}
