using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Selridor.BareMachineRecovery.Helpers;
using Selridor.BareMachineRecovery.Infrastructure;
using Xunit;

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// Backing up partition tables and writing them back.
    /// </summary>
    public class PartitionTableTests
    {
        /// <summary>
        /// The first length bytes of a disk image, or fewer if the image is shorter.
        /// </summary>
        private static byte[] DiskStart(StandInMachine machine, int disk, int length)
        {
            return File.ReadAllBytes(machine["PhysicalDrive" + disk]).Take(length).ToArray();
        }

        [Fact]
        public void EachDisksTableIsSavedToAFileAndAStream()
        {
            using var machine = new StandInMachine();
            string target = Directory.CreateDirectory(machine["tables"]).FullName;

            PartitionTableExporter.BackupAllPartitionsTabels(target);

            // File names carry the partition style and the disk number.
            Assert.Equal(new[] { "GPT_PhysicalDrive0.img", "MBR_PhysicalDrive1.img" },
                Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(f => f));
            // 17408 = 34 × 512 covers the protective MBR, the GPT header and 32 sectors of
            // entries. The backup copy at the end of the disk is not part of it.
            Assert.Equal(DiskStart(machine, 0, 17408), File.ReadAllBytes(Path.Combine(target, "GPT_PhysicalDrive0.img")));
            Assert.Equal(DiskStart(machine, 1, 512), File.ReadAllBytes(Path.Combine(target, "MBR_PhysicalDrive1.img")));
            Assert.Equal(DiskStart(machine, 0, 17408), PartitionTableExporter.ExportGPTToStream(0).ToArray());
            var mbr = PartitionTableExporter.ExportMBRToStream(1);
            // The MBR stream is rewound to position 0, ready for reading.
            Assert.Equal(0, mbr.Position);
            Assert.Equal(DiskStart(machine, 1, 512), mbr.ToArray());
            // The whole-machine backup turns a missing folder into ArgumentException, while the
            // single-disk exports let DirectoryNotFoundException through.
            Assert.Throws<ArgumentException>(() => PartitionTableExporter.BackupAllPartitionsTabels(machine["missing"]));
            Assert.Throws<DirectoryNotFoundException>(() => PartitionTableExporter.ExportGPTToFile(0, machine["missing"]));
            Assert.Throws<DirectoryNotFoundException>(() => PartitionTableExporter.ExportMBRToFile(1, machine["missing"]));
        }

        [Fact]
        public void SavedTablesAreRestoredFromFileAndFromBytes()
        {
            using var machine = new StandInMachine();
            // The layout is recorded before the disk starts are wiped, so it can be compared after
            // restoring.
            string before = JsonConvert.SerializeObject(PhysicalDriveInfoHelper.GetPhysicalDrivesInfo());
            PartitionTableExporter.ExportMBRToFile(1, machine.Root);
            byte[] gpt = PartitionTableExporter.ExportGPTToStream(0).ToArray();
            byte[] disk1 = File.ReadAllBytes(machine["PhysicalDrive1"]);
            // OpenWrite does not truncate, so only the first 17408 and 512 bytes are zeroed and
            // the rest of each image keeps its size and content.
            using (var disk = File.OpenWrite(machine["PhysicalDrive0"])) disk.Write(new byte[17408]);
            using (var disk = File.OpenWrite(machine["PhysicalDrive1"])) disk.Write(new byte[512]);

            PartitionRecovery.RestorePartitionTable(1, machine["MBR_PhysicalDrive1.img"]);
            PartitionRecovery.RestorePartitionTable(0, gpt);

            // The whole of disk 1 matches again, because only the restored 512 bytes had changed.
            Assert.Equal(disk1, File.ReadAllBytes(machine["PhysicalDrive1"]));
            Assert.Equal(gpt, DiskStart(machine, 0, 17408));
            Assert.Equal(before, JsonConvert.SerializeObject(PhysicalDriveInfoHelper.GetPhysicalDrivesInfo()));
        }

        [Fact]
        public void WritingToAMissingOrFailingDiskFailsInBothForms()
        {
            using var machine = new StandInMachine();
            File.WriteAllBytes(machine["table.img"], new byte[17408]);

            // PhysicalDrive7 does not exist. Both overloads throw IOException, and no image file
            // is created for it.
            Assert.Throws<IOException>(() => PartitionRecovery.WriteToDisk(@"\\.\PhysicalDrive7", new byte[512]));
            Assert.Throws<IOException>(() => PartitionRecovery.WriteToDisk(@"\\.\PhysicalDrive7", machine["table.img"]));
            Assert.False(File.Exists(machine["PhysicalDrive7"]));

            // A disk whose every write fails.
            File.CreateSymbolicLink(machine["PhysicalDrive8"], "/dev/full");
            Assert.Throws<IOException>(() => PartitionRecovery.WriteToDisk(@"\\.\PhysicalDrive8", machine["table.img"]));
        }
    }
}
