/*
 * Runs VolumeBackup against a fresh StandInMachine copy and checks what lands on disk: the files
 * under target/volume, the BackupInfo.json record and the exported links.json. One test does a
 * full run and then an incremental run with an edited record. Another shows that a record without
 * IsValide set still gives a full copy. The third shows that a run under a non-root effective user
 * leaves only the volume folder in the target.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Helpers;
using Selridor.BareMachineRecovery.Infrastructure;
using Xunit;

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// Backing up a volume's files from a shadow copy, in full and then incrementally.
    /// </summary>
    public class VolumeBackupTests
    {
        private static WmiVolumeInfo SystemVolume()
        {
            // Single throws unless exactly one volume reports the drive letter C:.
            return PhysicalDriveInfoHelper.GetVolumeInfo().Single(v => v.DriveLetter == "C:");
        }

        private static BackupInfo LoadRecord(string target)
        {
            // The record is read back from BackupInfo.json in the target folder, where the backup
            // run wrote it.
            return JsonConvert.DeserializeObject<BackupInfo>(File.ReadAllText(Path.Combine(target, "BackupInfo.json")));
        }

        [Fact]
        public void FirstRunCopiesTheVolumeAndLaterRunsOnlyWhatChanged()
        {
            using var machine = new StandInMachine();
            string target = Directory.CreateDirectory(machine["backup"]).FullName;
            string copy = Path.Combine(target, "volume");
            // These source files are marked read-only so the test can check that the copy keeps
            // the attribute and that a read-only file can later be dropped.
            File.SetAttributes(machine["C:/Docs/Sub/deep.txt"], FileAttributes.ReadOnly);
            File.SetAttributes(machine["C:/Docs/report.txt"], FileAttributes.ReadOnly);
            // Files of the fresh machine must be older than the backup's start, which counts in seconds.
            Thread.Sleep(1100);

            // No earlier record is passed, so this run copies the whole volume.
            var first = new VolumeBackup(SystemVolume(), target, null);
            first.CopyVolumeFilesByVss(false);
            first.ExportReparsePoint(Path.Combine(target, "links.json"));

            Assert.Equal(File.ReadAllText(machine["C:/Docs/Sub/deep.txt"]), File.ReadAllText(Path.Combine(copy, "Docs/Sub/deep.txt")));
            Assert.True(File.GetAttributes(Path.Combine(copy, "Docs/Sub/deep.txt")).HasFlag(FileAttributes.ReadOnly));
            // Only Docs, boot.ini and notes.txt appear at the copy's top level. DocsLink and
            // notes-link.txt show up in the record and in links.json, not as copied entries.
            Assert.Equal(new[] { "Docs", "boot.ini", "notes.txt" },
                Directory.GetFileSystemEntries(copy).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            var record = LoadRecord(target);
            Assert.True(record.IsValide);
            Assert.Contains("DocsLink", record.ElementsSet.Keys);
            // Record keys are relative to the volume root and use backslash separators.
            Assert.Contains(@"Docs\Sub\deep.txt", record.ElementsSet.Keys);
            var links = JsonConvert.DeserializeObject<ReparsePointDTO[]>(File.ReadAllText(Path.Combine(target, "links.json")));
            Assert.Equal(new[] { "DocsLink:Docs", "notes-link.txt:notes.txt" },
                links.Select(l => l.RelativePath + ":" + l.TargetPath).OrderBy(n => n, StringComparer.Ordinal));
            // The run must leave nothing behind under GLOBALROOT/Device in the machine copy.
            Assert.Empty(Directory.GetFileSystemEntries(machine["GLOBALROOT/Device"]));

            // boot.ini is changed only inside the backup. Its source is unchanged, so the
            // incremental run must not overwrite it.
            File.WriteAllText(Path.Combine(copy, "boot.ini"), "left alone");
            File.AppendAllText(machine["C:/notes.txt"], "changed");
            File.WriteAllText(machine["C:/Docs/new.txt"], "new");
            File.AppendAllText(machine["C:/Docs/Sub/deep.txt"], "changed");
            File.Delete(machine["C:/Docs/report.txt"]);
            // A key with a leading backslash still names a copy inside the backup.
            record.ElementsSet.Add(@"\Docs\old.txt", 0);
            File.WriteAllText(Path.Combine(copy, "Docs/old.txt"), "old");
            // Passing the earlier record makes this run incremental. Changed and new files are
            // copied again, and copies whose keys no longer match a source file are removed along
            // with their keys.
            new VolumeBackup(SystemVolume(), target, record).CopyVolumeFilesByVss(false);

            Assert.Equal("left alone", File.ReadAllText(Path.Combine(copy, "boot.ini")));
            Assert.Equal(File.ReadAllText(machine["C:/notes.txt"]), File.ReadAllText(Path.Combine(copy, "notes.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(copy, "Docs/new.txt")));
            Assert.Equal(File.ReadAllText(machine["C:/Docs/Sub/deep.txt"]), File.ReadAllText(Path.Combine(copy, "Docs/Sub/deep.txt")));
            Assert.False(File.Exists(Path.Combine(copy, "Docs/report.txt")));
            Assert.False(File.Exists(Path.Combine(copy, "Docs/old.txt")));
            Assert.DoesNotContain(@"Docs\report.txt", LoadRecord(target).ElementsSet.Keys);
        }

        [Fact]
        public void ARecordNotMarkedValidGivesAFullCopy()
        {
            using var machine = new StandInMachine();
            string target = Directory.CreateDirectory(machine["backup"]).FullName;
            // A LastBackupTime one day ahead would make every file look unchanged, yet notes.txt
            // must still be copied because IsValide is left unset.
            var record = new BackupInfo { LastBackupTime = DateTimeHelper.DateTimeToUnixSecond(DateTime.Now.AddDays(1)) };
            record.ElementsSet.Add("notes.txt", 0);

            new VolumeBackup(SystemVolume(), target, record).CopyVolumeFilesByVss(false);

            Assert.True(File.Exists(Path.Combine(target, "volume", "notes.txt")));
        }

        [Fact]
        public void ACallerThatIsNotTheSystemAccountCopiesNothing()
        {
            using var machine = new StandInMachine();
            string target = Directory.CreateDirectory(machine["backup"]).FullName;
            var backup = new VolumeBackup(SystemVolume(), target, null);

            // The effective user switches to a non-root id for the backup call only. The finally
            // block restores root so later tests are unaffected even if the call throws.
            Assert.Equal(0, seteuid(65534));
            try
            {
                backup.CopyVolumeFilesByVss(false);
            }
            finally
            {
                Assert.Equal(0, seteuid(0));
            }

            // Only the volume folder itself may exist under the target.
            Assert.DoesNotContain(Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories), e => !e.EndsWith("volume"));
        }

        [DllImport("libc")]
        private static extern int seteuid(uint euid);
    }
}
