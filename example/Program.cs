using System;
using System.IO;
using System.Linq;
using Selridor.BareMachineRecovery.Helpers;
using Selridor.BareMachineRecovery.Infrastructure;

// Lists the disks and volumes of this machine, saves the disk and volume inventories and the
// partition tables into the target folder, and backs up the files of volume C: there.
// Usage: Example <target folder>
string target = Path.GetFullPath(args.Length > 0 ? args[0] : "backup");
Directory.CreateDirectory(target);

foreach (var disk in PhysicalDriveInfoHelper.GetDrivesInfo())
{
    Console.WriteLine("{0}: {1}, {2} partitions", disk.HardDrive.Name, disk.PhysicalDriveInfo.PartitionStyle, disk.PhysicalDriveInfo.PartitionInfoList.Count);
}
var volumes = PhysicalDriveInfoHelper.GetVolumeInfo();
foreach (var volume in volumes)
{
    Console.WriteLine("{0} {1} {2} disk {3}", volume.DeviceID, volume.DriveLetter, volume.FileSystem, volume.PhysicalDriveNumber);
}

PhysicalDriveInfoHelper.ExportDrivesInfo(target);
PhysicalDriveInfoHelper.ExportVolumesInfo(target);
PartitionTableExporter.BackupAllPartitionsTabels(target);

var systemVolume = volumes.First(v => "C:".Equals(v.DriveLetter, StringComparison.InvariantCultureIgnoreCase));
var backup = new VolumeBackup(systemVolume, target, null);
backup.CopyVolumeFilesByVss(false);
backup.ExportReparsePoint(Path.Combine(target, "ReparsePoints.json"));
