/*
 * Checks that permissions saved through IcaclsHelper for a folder whose path contains a space are
 * put back by the matching restore, after the file's and the folder's modes were both changed in
 * between.
 */
using System.IO;
using Selridor.BareMachineRecovery.Helpers;
using Xunit;

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// Saving and restoring file permissions through icacls.exe.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public class PermissionsTests
    {
        [Fact]
        public void PermissionsChangedAfterTheSaveAreBackAfterTheRestore()
        {
            using var machine = new StandInMachine();
            string volume = machine["C:"];
            // A folder whose path has a space in it.
            string docs = Path.Combine(volume, "My Docs");
            Directory.Move(Path.Combine(volume, "Docs"), docs);
            string report = Path.Combine(docs, "report.txt");
            File.SetUnixFileMode(report, UnixFileMode.UserRead | UnixFileMode.UserWrite);

            IcaclsHelper.SaveFileAccessPermisions(docs, docs, "acl.txt");
            File.SetUnixFileMode(report, UnixFileMode.OtherExecute);
            // Taking away the folder's user-execute bit blocks access to its entries, so the
            // restore has to bring back the folder's mode as well as the file's.
            File.SetUnixFileMode(docs, UnixFileMode.UserRead);
            IcaclsHelper.RestoreFileAccessPermisions(docs, docs, "acl.txt");

            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(report));
            // Only the execute bit is checked on the folder, because its saved mode comes from the
            // copied sample and is not set by this test.
            Assert.True(File.GetUnixFileMode(docs).HasFlag(UnixFileMode.UserExecute));
        }
    }
}
