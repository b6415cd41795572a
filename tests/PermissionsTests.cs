using System.IO;
using Selridor.BareMachineRecovery.Helpers;
using Xunit;

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// Job 10: saving and restoring file permissions through icacls.exe.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public class PermissionsTests
    {
        [Fact]
        public void PermissionsChangedAfterTheSaveAreBackAfterTheRestore()
        {
            using var machine = new StandInMachine();
            string volume = machine["C:"];
            string report = Path.Combine(volume, "Docs", "report.txt");
            File.SetUnixFileMode(report, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            IcaclsHelper.SaveFileAccessPermisions(Path.Combine(volume, "Docs"), volume, "acl.txt");
            File.SetUnixFileMode(report, UnixFileMode.OtherExecute);
            File.SetUnixFileMode(Path.Combine(volume, "Docs"), UnixFileMode.UserRead);
            IcaclsHelper.RestoreFileAccessPermisions(volume, volume, "acl.txt");

            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(report));
            Assert.True(File.GetUnixFileMode(Path.Combine(volume, "Docs")).HasFlag(UnixFileMode.UserExecute));
        }
    }
}
