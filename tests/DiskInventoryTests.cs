using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Enums;
using Selridor.BareMachineRecovery.Helpers;
using Xunit;

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// Listing disks and volumes, and saving and loading their inventories.
    /// </summary>
    public class DiskInventoryTests
    {
        /// <summary>
        /// Volume GUID path of the volume on disk 0 that holds letter C:, in the form with the
        /// trailing backslash.
        /// </summary>
        private const string SystemVolume = @"\\?\Volume{6f1c2a10-0000-4000-8000-000000000001}\";

        [Fact]
        public void DisksAreReadPrintedAndReturnedWithTheirLayouts()
        {
            using var machine = new StandInMachine();
            // Console.Out is swapped for a StringWriter only around GetDrivesInfo. This lets the
            // printed report be checked further down while later output goes back to the console.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            var disks = PhysicalDriveInfoHelper.GetDrivesInfo();
            Console.SetOut(console);

            Assert.Equal(new[] { @"\\.\PHYSICALDRIVE0", @"\\.\PHYSICALDRIVE1" }, disks.Select(d => d.HardDrive.Name));
            var gpt = Assert.IsType<PhysicalDriveInfoGpt>(disks[0].PhysicalDriveInfo);
            // Thirty-four 512-byte sectors, that is 17408 bytes, come before the first usable
            // offset: the protective MBR, the GPT header and 32 sectors of partition entries.
            Assert.Equal(34 * 512, gpt.StartingUsableOffset);
            Assert.Equal(128u, gpt.MaxPartitionCount);
            var gptParts = gpt.PartitionInfoList.Cast<PartitionInfoGpt>().ToList();
            Assert.Equal(new[] { "EFI system partition", "Basic data partition" }, gptParts.Select(p => p.Name));
            // The basic data partition type GUID, matching the name read at index 1.
            Assert.Equal(new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"), gptParts[1].PartitionType);
            // Offsets and lengths are in bytes, not sectors: 100 × 512 = 51200 and 123 × 512 =
            // 62976.
            Assert.Equal(100 * 512, gptParts[1].StartingOffset);
            Assert.Equal(123 * 512, gptParts[1].PartitionLength);

            // The MBR layout has four entries; the two of zero length are left out.
            var mbr = Assert.IsType<PhysicalDriveInfoMbr>(disks[1].PhysicalDriveInfo);
            Assert.Equal(0x1234ABCDu, mbr.Signature);
            var mbrParts = mbr.PartitionInfoList.Cast<PartitionInfoMbr>().ToList();
            // The two partitions kept retain their entry numbers 1 and 2 rather than being
            // renumbered.
            Assert.Equal(new[] { 1, 2 }, mbrParts.Select(p => p.PartitionNumber));
            Assert.True(mbrParts[0].BootIndicator);
            Assert.Equal(7, mbrParts[1].PartitionType);
            Assert.Equal(64 * 512, mbrParts[1].StartingOffset);

            string printed = output.ToString();
            Assert.Contains("Partition Style: GPT", printed);
            Assert.Contains("Gpt Name: Basic data partition", printed);
            Assert.Contains("FileSystem type : NTFS", printed);
            // The zero-length entries are left out of the printed report as well as out of the
            // list.
            Assert.DoesNotContain("Partition 3 info", printed);
            Assert.Equal(new uint[] { 0, 1 }, PhysicalDriveInfoHelper.GetPhysicalDriveNumbers());
            Assert.Equal(PARTITION_STYLE.MBR, PhysicalDriveInfoHelper.GetPhysicalDrivesInfo()[1].PartitionStyle);
        }

        [Fact]
        public void VolumesComeWithTheirDiskNumbers()
        {
            using var machine = new StandInMachine();
            var volumes = PhysicalDriveInfoHelper.GetVolumeInfo();

            // There are three volumes, one on disk 0 and two on disk 1, and the third has no
            // letter. The order follows the stub's ordinal sort of the Volume{guid}.ini names.
            Assert.Equal(new[] { 0, 1, 1 }, volumes.Select(v => v.PhysicalDriveNumber));
            Assert.Equal(new[] { "C:", "D:", null }, volumes.Select(v => v.DriveLetter));
            Assert.Equal(new uint[] { 0, 1 }, PhysicalDriveInfoHelper.GetPhysicalDriveNumbersFromVolume());
            Assert.Equal(0u, PhysicalDriveInfoHelper.GetDiskNumber(SystemVolume));
            // GetDiskNumber also accepts a DriveInfo and resolves it through its letter.
            Assert.Equal(1u, PhysicalDriveInfoHelper.GetDiskNumber(new DriveInfo(@"D:\")));
            // The GUID comes back without braces or the path around it.
            Assert.Equal("6f1c2a10-0000-4000-8000-000000000001", PhysicalDriveInfoHelper.GetVolumeGuid(SystemVolume));
        }

        [Fact]
        public void BadVolumePathsAreRefused()
        {
            using var machine = new StandInMachine();
            // The first path lacks the opening brace and the second is bare braces. The third is
            // well formed but names a volume the machine does not have, and it is refused the same
            // way.
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.GetVolumeGuid(@"\\?\Volume6f1c2a10}\"));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.GetVolumeGuid("{}"));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.GetDiskNumber(@"\\?\Volume{00000000-0000-0000-0000-000000000000}\"));
        }

        [Fact]
        public void DiskInventoryLoadsBackTheSame()
        {
            using var machine = new StandInMachine();
            // Export takes a folder and writes DrivesInfo.json into it; import takes the file's
            // own path.
            PhysicalDriveInfoHelper.ExportDrivesInfo(machine.Root);

            var loaded = PhysicalDriveInfoHelper.ImportDrivesInfo(machine["DrivesInfo.json"]);

            // The concrete GPT and MBR types must come back, not only their base types.
            Assert.IsType<PhysicalDriveInfoGpt>(loaded[0].PhysicalDriveInfo);
            Assert.IsType<PartitionInfoMbr>(loaded[1].PhysicalDriveInfo.PartitionInfoList[0]);
            // Comparing JSON texts checks the whole tree at once without relying on Equals in the
            // DTOs.
            Assert.Equal(JsonConvert.SerializeObject(PhysicalDriveInfoHelper.GetDrivesInfo()), JsonConvert.SerializeObject(loaded));
        }

        [Fact]
        public void VolumeInventoryAndOneVolumeLoadBackTheSame()
        {
            using var machine = new StandInMachine();
            var volumes = PhysicalDriveInfoHelper.GetVolumeInfo();
            PhysicalDriveInfoHelper.ExportVolumesInfo(machine.Root);
            // Writes CurrentVolumeInfo.json for the single volume on disk 1 that has letter D:.
            PhysicalDriveInfoHelper.ExportCurrentVolumesInfo(volumes[1], machine.Root);

            var loaded = PhysicalDriveInfoHelper.ImportVolumesInfo(machine["VolumesInfo.json"]);
            var current = PhysicalDriveInfoHelper.ImportCurrentVolumeInfo(machine["CurrentVolumeInfo.json"]);

            Assert.Equal(JsonConvert.SerializeObject(volumes), JsonConvert.SerializeObject(loaded));
            Assert.Equal(JsonConvert.SerializeObject(volumes[1]), JsonConvert.SerializeObject(current));
        }

        [Fact]
        public void MissingFoldersAndFilesAreRefused()
        {
            using var machine = new StandInMachine();
            string missing = machine["missing"];
            // Every export and import turns a missing folder or file into ArgumentException. The
            // export of an empty WmiVolumeInfo is refused on the folder too.
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.ExportDrivesInfo(missing));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.ExportVolumesInfo(missing));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.ExportCurrentVolumesInfo(new WmiVolumeInfo(), missing));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.ImportDrivesInfo(missing));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.ImportVolumesInfo(missing));
            Assert.Throws<ArgumentException>(() => PhysicalDriveInfoHelper.ImportCurrentVolumeInfo(missing));
        }
    }
}
