using System;
using System.IO;
using System.Linq;
using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Helpers;
using Xunit;

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// Drive letters, restoring a volume's letter, labels and formatting.
    /// </summary>
    public class DriveHelperTests
    {
        private const string SystemVolume = @"\\?\Volume{6f1c2a10-0000-4000-8000-000000000001}\";
        private const string DataVolume = @"\\?\Volume{6f1c2a10-0000-4000-8000-000000000002}\";
        private const string RawVolume = @"\\?\Volume{6f1c2a10-0000-4000-8000-000000000003}\";

        /// <summary>
        /// Reads all volumes again on each call, so the result reflects changes made earlier in the
        /// test. Single throws if the path is absent.
        /// </summary>
        private static WmiVolumeInfo Volume(string deviceId)
        {
            return PhysicalDriveInfoHelper.GetVolumeInfo().Single(v => v.DeviceID == deviceId);
        }

        [Fact]
        public void LettersAreAssignedChangedAndRemoved()
        {
            using var machine = new StandInMachine();
            // Z: is offered first, and Y: once Z: is taken, so free letters are searched from the
            // end of the alphabet.
            Assert.Equal("Z:", DriveHelper.GetFreeDiskLetter());

            // Letters are passed with a trailing backslash but reported without one.
            DriveHelper.AssigneDriveLetter(RawVolume, @"Z:\");
            Assert.Equal("Z:", Volume(RawVolume).DriveLetter);
            Assert.Equal("Y:", DriveHelper.GetFreeDiskLetter());

            Assert.True(DriveHelper.ChangeDriveLetter(@"Z:\", @"R:\"));
            Assert.Equal("R:", Volume(RawVolume).DriveLetter);
            Assert.Equal(RawVolume, DriveHelper.GetVolumeGuidPathFromLetter(@"R:\"));
            Assert.True(DriveHelper.IsDriveLetterAssigned(@"R:\"));
            // After a change the old letter counts as free.
            Assert.False(DriveHelper.IsDriveLetterAssigned(@"Z:\"));

            Assert.True(DriveHelper.RemoveDriveLetter(@"R:\"));
            Assert.Null(Volume(RawVolume).DriveLetter);
            // A letter held by no volume maps to null rather than throwing.
            Assert.Null(DriveHelper.GetVolumeGuidPathFromLetter(@"R:\"));
        }

        [Fact]
        public void LetterCallsFailOnTakenFreeOrMalformedLetters()
        {
            using var machine = new StandInMachine();
            // Taking a letter another volume holds throws, although the exception type is not
            // fixed here. Changing or removing a free letter returns false instead.
            Assert.ThrowsAny<Exception>(() => DriveHelper.AssigneDriveLetter(RawVolume, @"C:\"));
            Assert.False(DriveHelper.ChangeDriveLetter(@"Q:\", @"R:\"));
            Assert.False(DriveHelper.RemoveDriveLetter(@"Q:\"));
            // C: is taken, yet the form without the trailing backslash gives false, so callers
            // must pass "C:\".
            Assert.False(DriveHelper.IsDriveLetterAssigned("C:"));
            Assert.Equal("C:", Volume(SystemVolume).DriveLetter);
        }

        [Fact]
        public void RestoredVolumeTakesItsLetterAndTheHolderMovesToTheTypedOne()
        {
            using var machine = new StandInMachine();
            var backedUp = new WmiVolumeInfo { DriveLetter = "C:" };
            // An empty line asks again; then only the first character of "e:" counts.
            Console.SetIn(new StringReader("\ne:\n"));

            // The system volume holds C:, so the data volume takes it and a new letter is asked
            // for the system volume. The typed "e:" ends up as "E:".
            DriveHelper.SetDriveLetter(backedUp, Volume(DataVolume));

            Assert.Equal("C:", Volume(DataVolume).DriveLetter);
            Assert.Equal("E:", Volume(SystemVolume).DriveLetter);
        }

        [Fact]
        public void RestoredVolumeTakesItsLetterAndTheHolderLosesItOnRemove()
        {
            using var machine = new StandInMachine();
            Console.SetIn(new StringReader("remove\n"));

            // The lower-case "c:" from the backup still matches the C: that the system volume
            // holds.
            DriveHelper.SetDriveLetter(new WmiVolumeInfo { DriveLetter = "c:" }, Volume(DataVolume));

            Assert.Equal("C:", Volume(DataVolume).DriveLetter);
            Assert.Null(Volume(SystemVolume).DriveLetter);

            // A volume with no letter takes the backed-up one.
            DriveHelper.SetDriveLetter(new WmiVolumeInfo { DriveLetter = "E:" }, Volume(SystemVolume));
            Assert.Equal("E:", Volume(SystemVolume).DriveLetter);
        }

        [Fact]
        public void LabelIsSet()
        {
            using var machine = new StandInMachine();
            DriveHelper.SetVolumeLabel(DataVolume, "Archive");
            Assert.Equal("Archive", Volume(DataVolume).Label);
        }

        [Fact]
        public void FormattedVolumeIsEmptiedWithTheSettingsAsked()
        {
            using var machine = new StandInMachine();
            // The D: link leads into the data volume's folder, so its emptiness shows the format
            // removed the files.
            Assert.True(DriveHelper.FormatDrive(DataVolume, "FAT32", 8192, "Fresh", false));

            var data = Volume(DataVolume);
            Assert.Empty(Directory.GetFileSystemEntries(machine["D:"]));
            Assert.Equal(("FAT32", 8192ul, "Fresh"), (data.FileSystem, data.BlockSize, data.Label));

            File.WriteAllText(machine["D:/new.txt"], "x");
            // With only the path, the volume's current settings are reused, so FAT32 stays.
            Assert.True(DriveHelper.FormatDrive(DataVolume));
            Assert.Empty(Directory.GetFileSystemEntries(machine["D:"]));
            Assert.Equal("FAT32", Volume(DataVolume).FileSystem);
        }

        [Fact]
        public void UnformattedVolumeIsFormattedByCmdWithDefaults()
        {
            using var machine = new StandInMachine();
            // An empty file system, a cluster size of 0 and a null label fall back to NTFS with
            // 4096-byte clusters. The capacity comes from the disk image when the volume file
            // records none.
            Assert.True(DriveHelper.FormatDrive(RawVolume, "", 0, null, true));

            var raw = Volume(RawVolume);
            Assert.Equal(("NTFS", 4096ul, true), (raw.FileSystem, raw.BlockSize, raw.Compressed));
            Assert.True(raw.Capacity > 0);
            Assert.True(raw.IsReady());
            // The letter mounted for format is removed again.
            Assert.Null(raw.DriveLetter);
        }

        [Fact]
        public void RefusedOrUnknownFormatChangesNothing()
        {
            using var machine = new StandInMachine();
            // The stub returns 1 for HPFS and 15 for a 256-byte cluster, which is below 512, and
            // FormatDrive turns each into false.
            Assert.False(DriveHelper.FormatDrive(DataVolume, "HPFS", 4096, "", false));
            Assert.False(DriveHelper.FormatDrive(DataVolume, "NTFS", 256, "", false));
            // Reformatting with the volume's own settings, a cluster size WMI refuses.
            File.AppendAllText(machine["Volume{6f1c2a10-0000-4000-8000-000000000002}.ini"], "BlockSize=131072\n");
            Assert.False(DriveHelper.FormatDrive(DataVolume));
            // A path with no volume behind it gives false rather than an exception.
            Assert.False(DriveHelper.FormatDrive(@"\\?\Volume{00000000-0000-0000-0000-000000000000}\", "NTFS", 4096, "", false));

            // The file and the label "Data" survive, because every refusal happens before anything
            // is deleted.
            Assert.True(File.Exists(machine["D:/data.txt"]));
            Assert.Equal("Data", Volume(DataVolume).Label);
        }
    }
}
