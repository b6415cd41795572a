/*
 * Collects disk and volume facts on Windows and moves them to and from JSON files. WMI queries
 * over Win32_DiskDrive and Win32_Volume fill HardDrive and WmiVolumeInfo objects. Raw device
 * handles opened with NativeMethods.CreateFile and queried with DeviceIoControl supply each
 * volume's disk number and each physical drive's partition layout. GetDrivesInfo joins the two
 * sources by matching a WMI drive's Index to the \\.\PhysicalDriveN path, and every layout read
 * also prints a report to the console. The Export methods serialize these results into an existing
 * directory, and the Import methods read the same shapes back, so each export pairs with the
 * import of the same type.
 */
using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Enums;
using Selridor.BareMachineRecovery.Infrastructure;
using Selridor.BareMachineRecovery.Infrastructure.ConstantValues;
using Selridor.BareMachineRecovery.Structurs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Selridor.BareMachineRecovery.Helpers
{
    /// <summary>
    /// Stateless static helper: every method queries the live system or a file afresh, so repeated
    /// calls can return different results as disks change.
    /// </summary>
    public static class PhysicalDriveInfoHelper
    {
        //IOCTL code from winioctl.h Code from: https://stackoverflow.com/questions/327718/how-to-list-physical-disks
        internal const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

        /// <summary>
        /// Win32 error code checked after a failed layout query; only this code makes
        /// GetPhysicalDriveInfo retry with a larger buffer, any other error is thrown.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int FILE_SHARE_READ = 0x00000001;
        private const int FILE_SHARE_WRITE = 0x00000002;
        /// <summary>
        /// 0x80000000 does not fit in a signed int, so the unchecked cast is needed to keep the bit
        /// pattern as a negative int constant.
        /// </summary>
        private const int GENERIC_READ = unchecked(((int)0x80000000));
        private const int IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050; //missing from pinvoke.net
        /// <summary>
        /// CreateFile disposition that opens the device only if it already exists, so a wrong path
        /// fails with an invalid handle instead of creating anything.
        /// </summary>
        private const int OPEN_EXISTING = 3;

        /// <summary>
        /// Writes the single volume object as JSON to the StrConst.CurrentVolumeInfo file;
        /// ImportCurrentVolumeInfo reads that shape back.
        /// </summary>
        public static void ExportCurrentVolumesInfo(WmiVolumeInfo volumeInfo, string exportDir)
        {
            // The directory check comes first, so a missing directory throws even when volumeInfo
            // is null.
            if (!Directory.Exists(exportDir))
            {
                throw new ArgumentException("Directory for Current Volume Info file not exist");
            }

            if (volumeInfo == null)
            {
                // A null volume writes nothing, and any file left by an earlier export stays as it
                // was.
                return;
            }

            // File.CreateText overwrites an existing file of the same name, and disposing the
            // writer flushes the JSON to disk.
            using (StreamWriter sw = File.CreateText(Path.Combine(exportDir, StrConst.CurrentVolumeInfo)))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(sw, volumeInfo);
            }
        }

        public static void ExportDrivesInfo(string exportDir)
        {
            // Drives are enumerated, and their layouts printed, before the directory is checked,
            // so a missing directory still costs a full scan; a drive whose device cannot be
            // opened makes this call throw.
            var drivesInfo = GetDrivesInfo();
            if (!Directory.Exists(exportDir))
            {
                throw new ArgumentException("Directory for Drives Info file not exist");
            }

            // With no drives found, no file is written and an earlier export keeps its old
            // content.
            if (drivesInfo == null || drivesInfo.Count == 0)
            {
                return;
            }

            using (StreamWriter sw = File.CreateText(Path.Combine(exportDir, StrConst.DrivesInfoFileName)))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(sw, drivesInfo);
            }
        }

        public static void ExportVolumesInfo(string exportDir)
        {
            // Only fixed volumes are exported; each one already carries the disk number
            // GetVolumeInfo probed, or -1 where the probe failed.
            var volumesInfo = GetVolumeInfo().Where(v => v.DriveType == DriveType.Fixed).ToList();
            if (!Directory.Exists(exportDir))
            {
                throw new ArgumentException("Directory for Volumes Info file not exist");
            }

            if (volumesInfo == null || volumesInfo.Count == 0)
            {
                return;
            }

            using (StreamWriter sw = File.CreateText(Path.Combine(exportDir, StrConst.VolumesInfoFileName)))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(sw, volumesInfo);
            }
        }

        /// <summary>
        /// Get the disk number for drive type specified
        /// </summary>
        /// <param name="drive">Drive to look up</param>
        /// <returns>disk number of type uint</returns>
        public static uint GetDiskNumber(DriveInfo drive)
        {
            //For existing drives
            var strippedName = drive.Name.Replace("\\", "");
            // Turns a drive root such as "C:\" into "C:" and then "\\.\C:", the device path of
            // that volume, for the string overload.
            return GetDiskNumber("\\\\.\\" + strippedName);
        }

        /// <summary>
        /// Accepts a volume device path such as a Win32_Volume DeviceID ("\\?\Volume{...}\") or
        /// "\\.\C:" and returns the number N of the \\.\PhysicalDriveN the volume sits on; it
        /// throws ArgumentException when the volume cannot be opened or queried.
        /// </summary>
        public static uint GetDiskNumber(string volumeGuid)
        {
            if (volumeGuid.EndsWith("\\"))
            {
                // A trailing backslash is dropped so the path names the volume device rather than
                // its root directory, which is what the extents query needs.
                volumeGuid = volumeGuid.Remove(volumeGuid.Length - 1, 1);
            }

            //For existing drives
            using (var driveHandle = NativeMethods.CreateFile(volumeGuid, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                // Callers such as GetVolumeInfo and GetPhysicalDriveNumbersFromDriveInfo catch
                // this exception and treat the volume as having no disk number.
                if (driveHandle.IsInvalid)
                {
                    System.Console.WriteLine(volumeGuid + " not valid");
                    throw new ArgumentException("Invalide file handle");
                }

                VOLUME_DISK_EXTENTS diskExtents = new VOLUME_DISK_EXTENTS();
                // The output buffer is exactly the managed size of the structure; the query writes
                // the extents into it in place.
                uint diskExtentSize = (uint)Marshal.SizeOf(diskExtents);
                // The native buffer is released on every path, including when an exception is thrown.
                IntPtr pDiskExtent = Marshal.AllocHGlobal((int)diskExtentSize);
                uint bytesReturned = 0;

                try
                {
                    if (!NativeMethods.DeviceIoControl(
                        driveHandle, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS,
                        IntPtr.Zero, 0, pDiskExtent, diskExtentSize, ref bytesReturned, IntPtr.Zero))

                    {
                        throw new ArgumentException("DeviceIoControl failure");
                    }

                    Marshal.PtrToStructure(pDiskExtent, diskExtents);
                    // Only the DiskNumber held in the Extents member is returned.
                    return diskExtents.Extents.DiskNumber;
                }
                finally
                {
                    Marshal.FreeHGlobal(pDiskExtent);
                }
            }
        }

        /// <summary>
        /// Get the layout and WMI info of all physical drives found on the system
        /// </summary>
        public static List<DiskDrive> GetDrivesInfo()
        {
            // Each WMI drive is paired with the layout read from \\.\PhysicalDrive followed by its
            // WMI Index; nothing is caught here, so one unreadable drive fails the whole list.
            List<DiskDrive> disks = new List<DiskDrive>();
            var hardDrives = GetHardDrives();
            foreach (var hardDrive in hardDrives)
            {
                DiskDrive disk = new DiskDrive(GetPhysicalDriveInfo(hardDrive.Index), hardDrive);
                disks.Add(disk);
            }

            return disks;
        }

        /// <summary>
        /// Get all physical drives using Win32_DiskDrive class of WMI
        /// </summary>
        public static List<HardDrive> GetHardDrives()
        {
            List<HardDrive> hardDrives = new List<HardDrive>();
            // Properties that WMI reports as null are skipped, leaving the HardDrive defaults;
            // non-null values are unboxed with exact types, so a property whose WMI type differed
            // would throw InvalidCastException.
            using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(new WqlObjectQuery("SELECT * FROM Win32_DiskDrive")))
            {
                foreach (ManagementObject objMgmt in objSearcher.Get().OfType<ManagementObject>())
                {
                    var hd = new HardDrive();
                    if (objMgmt["BytesPerSector"] != null) { hd.BytesPerSector = (UInt32)objMgmt["BytesPerSector"]; }
                    if (objMgmt["Caption"] != null) { hd.Caption = objMgmt["Caption"].ToString(); }
                    if (objMgmt["CompressionMethod"] != null) { hd.CompressionMethod = objMgmt["CompressionMethod"].ToString(); }
                    if (objMgmt["Description"] != null) { hd.Description = objMgmt["Description"].ToString(); }
                    if (objMgmt["DeviceID"] != null) { hd.DeviceID = objMgmt["DeviceID"].ToString(); }
                    if (objMgmt["Index"] != null) { hd.Index = (UInt32)objMgmt["Index"]; }
                    if (objMgmt["InterfaceType"] != null) { hd.InterfaceType = objMgmt["InterfaceType"].ToString(); }
                    if (objMgmt["Manufacturer"] != null) { hd.Manufacturer = objMgmt["Manufacturer"].ToString(); }
                    if (objMgmt["MediaType"] != null) { hd.MediaType = objMgmt["MediaType"].ToString(); }
                    if (objMgmt["Model"] != null) { hd.Model = objMgmt["Model"].ToString(); }
                    if (objMgmt["Name"] != null) { hd.Name = objMgmt["Name"].ToString(); }
                    if (objMgmt["Partitions"] != null) { hd.Partitions = (UInt32)objMgmt["Partitions"]; }
                    if (objMgmt["SectorsPerTrack"] != null) { hd.SectorsPerTrack = (UInt32)objMgmt["SectorsPerTrack"]; }
                    if (objMgmt["SerialNumber"] != null) { hd.SerialNumber = objMgmt["SerialNumber"].ToString(); }
                    if (objMgmt["Signature"] != null) { hd.Signature = (UInt32)objMgmt["Signature"]; }
                    if (objMgmt["Size"] != null) { hd.Size = (UInt64)objMgmt["Size"]; }
                    if (objMgmt["Status"] != null) { hd.Status = objMgmt["Status"].ToString(); }
                    if (objMgmt["SystemName"] != null) { hd.SystemName = objMgmt["SystemName"].ToString(); }
                    if (objMgmt["TotalCylinders"] != null) { hd.TotalCylinders = (UInt64)objMgmt["TotalCylinders"]; }
                    if (objMgmt["TotalHeads"] != null) { hd.TotalHeads = (UInt32)objMgmt["TotalHeads"]; }
                    if (objMgmt["TotalSectors"] != null) { hd.TotalSectors = (UInt64)objMgmt["TotalSectors"]; }
                    if (objMgmt["TotalTracks"] != null) { hd.TotalTracks = (UInt64)objMgmt["TotalTracks"]; }
                    if (objMgmt["TracksPerCylinder"] != null) { hd.TracksPerCylinder = (UInt32)objMgmt["TracksPerCylinder"]; }

                    hardDrives.Add(hd);
                }
            }
            return hardDrives;
        }

        /// <summary>
        /// Get the physical drive numbers of all physical drives using Win32_DiskDrive
        /// </summary>
        public static List<uint> GetPhysicalDriveNumbers()
        {
            // Numbers come from the WMI Index of each disk, in query order; Contains keeps only
            // the first occurrence of each number.
            List<uint> numbers = new List<uint>();
            var hardDrives = GetHardDrives();
            foreach (var hardDrive in hardDrives)
            {
                try
                {
                    var num = hardDrive.Index;
                    if (!numbers.Contains(num))
                    {
                        numbers.Add(num);
                    }
                }
                catch
                {
                    //ignore;
                }
            }
            return numbers;
        }

        /// <summary>
        /// Get the physical drive numbers of all physical drives using win32 system files
        /// </summary>
        public static List<uint> GetPhysicalDriveNumbersFromDriveInfo()
        {
            // Only fixed drives with a letter are probed; drives whose device cannot be opened or
            // queried are skipped silently, and drives sharing a disk add its number once.
            List<uint> numbers = new List<uint>();
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).ToArray())
            {
                try
                {
                    var num = GetDiskNumber(drive);
                    if (!numbers.Contains(num)) { numbers.Add(num); }
                }
                catch
                {
                    //ignore;
                }
            }
            return numbers;
        }

        /// <summary>
        /// Get the physical drive numbers of all physical drives using win32_volume class of WMI
        /// </summary>
        public static List<uint> GetPhysicalDriveNumbersFromVolume()
        {
            List<uint> numbers = new List<uint>();
            // Uses the disk numbers GetVolumeInfo already probed; -1 marks a volume whose probe
            // failed and is left out, so volumes without a drive letter are covered too, unlike
            // the DriveInfo variant.
            var volumeInfo = GetVolumeInfo().Where(v => v.DriveType == DriveType.Fixed).ToList();
            foreach (var volume in volumeInfo)
            {
                try
                {
                    if (volume.PhysicalDriveNumber >= 0)
                    {
                        var num = (uint)volume.PhysicalDriveNumber;
                        if (!numbers.Contains(num)) { numbers.Add(num); }
                    }
                }
                catch
                {
                    //ignore;
                }
            }
            return numbers;
        }

        /// <summary>
        /// Get all info of all physical drives found on the system
        /// </summary>
        public static List<PhysicalDriveInfo> GetPhysicalDrivesInfo()
        {
            // Same join as GetDrivesInfo but keeps only the layout objects, and also prints each
            // layout to the console.
            List<PhysicalDriveInfo> phyDrives = new List<PhysicalDriveInfo>();
            var hardDrives = GetHardDrives();
            foreach (var hardDrive in hardDrives)
            {
                var phyDrive = GetPhysicalDriveInfo(hardDrive.Index);
                phyDrives.Add(phyDrive);
            }
            return phyDrives;
        }

        /// <summary>
        /// Returns the text between the first "{" and the first "}", without the braces; for
        /// "\\?\Volume{abc}\" the brace sits at index 10, so start is 11, end is 14 and the result
        /// is "abc".
        /// </summary>
        public static string GetVolumeGuid(string volumePath)
        {
            int start = volumePath.IndexOf("{") + 1;
            int end = volumePath.IndexOf("}");
            // start > 1 needs a "{" at index 1 or later: with no brace IndexOf gives -1 and start
            // becomes 0, and a brace at index 0 gives start 1, both rejected; end > start also
            // rejects an empty "{}".
            if (start > 1 && end > start)
            {
                return volumePath.Substring(start, (end - start));
            }
            else
            {
                throw new ArgumentException("Invalid volume path");
            }
        }

        /// <summary>
        /// Get all volume info from WMI
        /// </summary>
        public static List<WmiVolumeInfo> GetVolumeInfo()
        {
            List<WmiVolumeInfo> volumes = new List<WmiVolumeInfo>();
            using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(new WqlObjectQuery("SELECT * FROM Win32_Volume")))
            {
                foreach (ManagementObject objMgmt in objSearcher.Get().OfType<ManagementObject>())
                {
                    var info = new WmiVolumeInfo();
                    if (objMgmt["Access"] != null) { info.Access = (UInt32)objMgmt["Access"]; }
                    if (objMgmt["Availability"] != null) { info.Availability = (UInt32)objMgmt["Availability"]; }
                    if (objMgmt["BlockSize"] != null) { info.BlockSize = (UInt64)objMgmt["BlockSize"]; }
                    if (objMgmt["Capacity"] != null) { info.Capacity = (UInt64)objMgmt["Capacity"]; }
                    if (objMgmt["Caption"] != null) { info.Caption = objMgmt["Caption"].ToString(); }
                    if (objMgmt["Compressed"] != null) { info.Compressed = (bool)objMgmt["Compressed"]; }
                    if (objMgmt["Description"] != null) { info.Description = objMgmt["Description"].ToString(); }
                    if (objMgmt["DeviceID"] != null) { info.DeviceID = objMgmt["DeviceID"].ToString(); }
                    if (objMgmt["DirtyBitSet"] != null) { info.DirtyBitSet = (bool)objMgmt["DirtyBitSet"]; }
                    if (objMgmt["DriveLetter"] != null) { info.DriveLetter = objMgmt["DriveLetter"].ToString(); }
                    // Win32_Volume reports a local disk as 3, the same value as DriveType.Fixed,
                    // which is what the fixed-drive filters in this class rely on.
                    if (objMgmt["DriveType"] != null) { info.DriveType = (DriveType)(UInt32)objMgmt["DriveType"]; }
                    if (objMgmt["FileSystem"] != null) { info.FileSystem = objMgmt["FileSystem"].ToString(); }
                    if (objMgmt["FreeSpace"] != null) { info.FreeSpace = (UInt64)objMgmt["FreeSpace"]; }
                    if (objMgmt["IndexingEnabled"] != null) { info.IndexingEnabled = (bool)objMgmt["IndexingEnabled"]; }
                    if (objMgmt["Label"] != null) { info.Label = objMgmt["Label"].ToString(); }
                    if (objMgmt["MaximumFileNameLength"] != null) { info.MaximumFileNameLength = (UInt32)objMgmt["MaximumFileNameLength"]; }
                    if (objMgmt["Name"] != null) { info.Name = objMgmt["Name"].ToString(); }
                    if (objMgmt["NumberOfBlocks"] != null) { info.NumberOfBlocks = (UInt64)objMgmt["NumberOfBlocks"]; }
                    if (objMgmt["PNPDeviceID"] != null) { info.PNPDeviceID = objMgmt["PNPDeviceID"].ToString(); }
                    if (objMgmt["Status"] != null) { info.Status = objMgmt["Status"].ToString(); }
                    if (objMgmt["StatusInfo"] != null) { info.StatusInfo = (UInt32)objMgmt["StatusInfo"]; }
                    if (objMgmt["SystemName"] != null) { info.SystemName = objMgmt["SystemName"].ToString(); }
                    if (objMgmt["SerialNumber"] != null) { info.SerialNumber = (UInt32)objMgmt["SerialNumber"]; }
                    if (objMgmt["SupportsFileBasedCompression"] != null) { info.SupportsFileBasedCompression = (bool)objMgmt["SupportsFileBasedCompression"]; }

                    // -1 is the sentinel for no known physical disk; it stays for every non-fixed
                    // volume and for fixed ones whose probe throws.
                    info.PhysicalDriveNumber = -1;
                    try
                    {
                        if (info.DriveType == DriveType.Fixed)
                        {
                            // DeviceID is the "\\?\Volume{...}\" path; GetDiskNumber strips its
                            // trailing backslash before opening it.
                            info.PhysicalDriveNumber = (int)GetDiskNumber(info.DeviceID);
                        }
                    }
                    catch (Exception)
                    {
                        info.PhysicalDriveNumber = -1;
                        //ignore.  The file might not exist, likely due to a recovery environemnt
                    }

                    volumes.Add(info);
                }
            }
            return volumes;
        }

        /// <summary>
        /// Reads back the file written by ExportCurrentVolumesInfo; a missing file throws
        /// ArgumentException rather than returning null.
        /// </summary>
        public static WmiVolumeInfo ImportCurrentVolumeInfo(string filePath)
        {
            WmiVolumeInfo volumeInfo = null;
            if (!File.Exists(filePath))
            {
                throw new ArgumentException("Current Volume Info backup file not found.");
            }

            using (StreamReader sr = File.OpenText(filePath))
            {
                var serializer = new JsonSerializer();
                volumeInfo = (WmiVolumeInfo)serializer.Deserialize(sr, typeof(WmiVolumeInfo));
            }

            return volumeInfo;
        }

        /// <summary>
        /// Counterpart of ExportDrivesInfo; note that the export writes nothing when no drives were
        /// found, so a missing file here can mean an empty system rather than a lost backup.
        /// </summary>
        public static List<DiskDrive> ImportDrivesInfo(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new ArgumentException("Drives Info backup file not found.");
            }

            List<DiskDrive> drivesInfo;
            using (StreamReader sr = File.OpenText(filePath))
            {
                var serializer = new JsonSerializer();
                drivesInfo = (List<DiskDrive>)serializer.Deserialize(sr, typeof(List<DiskDrive>));
            }

            return drivesInfo;
        }

        /// <summary>
        /// Counterpart of ExportVolumesInfo, which only ever wrote fixed volumes.
        /// </summary>
        public static List<WmiVolumeInfo> ImportVolumesInfo(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new ArgumentException("Volumes Info backup file not found.");
            }

            List<WmiVolumeInfo> volumesInfo;
            using (StreamReader sr = File.OpenText(filePath))
            {
                var serializer = new JsonSerializer();
                volumesInfo = (List<WmiVolumeInfo>)serializer.Deserialize(sr, typeof(List<WmiVolumeInfo>));
            }

            return volumesInfo;
        }

        // Format and display all data available from the DRIVE_LAYOUT_INFORMATION_EX struct for the given disk
        private static void DisplayInfo(DRIVE_LAYOUT_INFORMATION_EX driveLayout, PARTITION_INFORMATION_EX[] partitions, uint phisicalDriveNumber)
        {
            System.Console.WriteLine("_____________________________________________________");
            System.Console.WriteLine();
            System.Console.WriteLine("PhysicalDrive" + phisicalDriveNumber);
            System.Console.WriteLine();
            System.Console.WriteLine("Partition Style: {0}", driveLayout.PartitionStyle);
            System.Console.WriteLine("Partition Count: {0}", driveLayout.PartitionCount);

            // Only the header fields of the layout's own partition style are printed; any other
            // style prints "RAW!".
            switch (driveLayout.PartitionStyle)
            {
                case PARTITION_STYLE.MBR:
                    System.Console.WriteLine("Mbr Signature: {0}", driveLayout.Mbr.Signature);
                    break;

                case PARTITION_STYLE.GPT:
                    System.Console.WriteLine("Gpt DiskId: {0}", driveLayout.Gpt.DiskId);
                    System.Console.WriteLine("Gpt StartingUsableOffset: {0}", driveLayout.Gpt.StartingUsableOffset);
                    System.Console.WriteLine("Gpt UsableLength: {0}", driveLayout.Gpt.UsableLength);
                    System.Console.WriteLine("Gpt MaxPartitionCount: {0}", driveLayout.Gpt.MaxPartitionCount);
                    break;

                default:
                    System.Console.WriteLine("RAW!");
                    break;
            }

            //we looped through all possible paritions, report the ones that are defined
            for (int i = 0; i <= driveLayout.PartitionCount - 1; i++)
            {
                // Zero-length entries are skipped, but the printed number i + 1 is the slot
                // position, so gaps can appear in the numbering.
                if (partitions[i].PartitionLength > 0x0)
                {
                    System.Console.WriteLine();
                    System.Console.WriteLine("Partition {0} info...", i + 1);
                    System.Console.WriteLine("-------------------");
                    System.Console.WriteLine();

                    PARTITION_INFORMATION_EX partEx = partitions[i];
                    System.Console.WriteLine("Partition style: {0}", partEx.PartitionStyle);
                    System.Console.WriteLine("Starting offset: {0}", partEx.StartingOffset);
                    System.Console.WriteLine("Partition length: {0}", partEx.PartitionLength);
                    // Printed twice: first as raw bytes, then in the human-readable form from
                    // StringsUtils.SizeSuffix.
                    System.Console.WriteLine("Partition length: {0}", StringsUtils.SizeSuffix(partEx.PartitionLength));
                    System.Console.WriteLine("Partition number: {0}", partEx.PartitionNumber);
                    System.Console.WriteLine("Rewrite partition: {0}", partEx.RewritePartition);

                    switch (partEx.PartitionStyle)
                    {
                        case PARTITION_STYLE.MBR:
                            var mbr = partEx.Mbr;
                            System.Console.WriteLine("Mbr PartitionType - raw value: {0}", mbr.PartitionType);
                            System.Console.WriteLine("Mbr BootIndicator : {0}", mbr.BootIndicator);
                            System.Console.WriteLine("Mbr RecognizedPartition : {0}", mbr.RecognizedPartition);
                            System.Console.WriteLine("Mbr HiddenSectors : {0}", mbr.HiddenSectors);

                            // The file system name comes from GetPartition on the MBR partition
                            // entry.
                            System.Console.WriteLine("FileSystem type : {0}", mbr.GetPartition().ToString());
                            break;

                        case PARTITION_STYLE.GPT:
                            var gpt = partEx.Gpt;
                            System.Console.WriteLine("Gpt PartitionType: {0}", gpt.PartitionType);
                            System.Console.WriteLine("Gpt PartitionId: {0}", gpt.PartitionId);
                            System.Console.WriteLine("Gpt Attributes: {0}", gpt.Attributes);
                            System.Console.WriteLine("Gpt Name: {0}", gpt.Name);
                            break;

                        case PARTITION_STYLE.RAW:
                            System.Console.WriteLine("RAW!");
                            break;
                    }
                }
            }
            System.Console.WriteLine("_____________________________________________________");
            System.Console.WriteLine("\n\n");
        }

        //From a slightly modified MSDN DiscUtils code at http://msdn.microsoft.com/en-us/library/ff553404
        //DRIVE_LAYOUT_INFORMATION_EX information definition at http://msdn.microsoft.com/en-us/library/windows/desktop/aa363785(v=vs.85).aspx
        private static PhysicalDriveInfo GetPhysicalDriveInfo(uint driveNumber)
        {
            // driveNumber N becomes the device path \\.\PhysicalDriveN, the same numbering as the
            // WMI Index and the extents disk number.
            var physicalPath = "\\\\.\\PhysicalDrive" + driveNumber;
            DRIVE_LAYOUT_INFORMATION_EX dli = new DRIVE_LAYOUT_INFORMATION_EX();
            PARTITION_INFORMATION_EX[] piex = null;

            using (SafeFileHandle driveHandle = NativeMethods.CreateFile(physicalPath, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                // The parameterless Win32Exception takes the last Win32 error, so the message
                // reflects why the open failed.
                if (driveHandle.IsInvalid)
                    throw new Win32Exception();

                // Set only after a successful query, and it ends the retry loop.
                bool bDone = false;

                //guess that we have 1 partition for starters.  If this number is too small we'll know when there is an insufficient buffer when trying the IOCTL
                uint partitionCount = 1;
                // Each pass tries a buffer for one more partition: 1 entry needs 192 bytes, 2 need
                // 336, and a disk reporting 4 entries fails three times before succeeding with 624
                // bytes.
                do
                {
                    //size of buffer is dependent on the number of partitions: 48 bytes of layout header plus 144 bytes per partition entry.
                    var structSize =
                        48u + (partitionCount * 144u);

                    IntPtr pDrvLayout = IntPtr.Zero;
                    uint dummy = 0;
                    try
                    {
                        // A fresh buffer is allocated each pass and released in the finally block,
                        // including passes that fail or throw.
                        pDrvLayout = Marshal.AllocHGlobal((int)structSize);
                        if (!NativeMethods.DeviceIoControl(driveHandle, IOCTL_DISK_GET_DRIVE_LAYOUT_EX, IntPtr.Zero, 0, pDrvLayout, structSize, ref dummy, IntPtr.Zero))
                        {
                            if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                                throw new Win32Exception();

                            partitionCount++;
                            // Inside a do-while, continue jumps to the condition; bDone is still
                            // false, so the loop retries with the larger count after finally frees
                            // this buffer.
                            continue;
                        }

                        bDone = true;
                        // The fixed header is read first; its PartitionCount tells how many
                        // entries follow it in the same buffer.
                        dli = (DRIVE_LAYOUT_INFORMATION_EX)Marshal.PtrToStructure(pDrvLayout, typeof(DRIVE_LAYOUT_INFORMATION_EX));

                        piex = new PARTITION_INFORMATION_EX[dli.PartitionCount];
                        for (int i = 0; i <= dli.PartitionCount - 1; i++)
                        {
                            // Entry i starts after the 48-byte header at a 144-byte stride, e.g.
                            // entry 2 at offset 48 + 288 = 336; 64-bit arithmetic keeps the
                            // address from truncating.
                            IntPtr ipPartition = new IntPtr(pDrvLayout.ToInt64() + 48L + i * 144);
                            piex[i] = (PARTITION_INFORMATION_EX)Marshal.PtrToStructure(ipPartition, typeof(PARTITION_INFORMATION_EX));
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pDrvLayout);
                    }
                } while (!bDone);
            }

            // Every layout read prints this report, so all callers of this method write to the
            // console.
            DisplayInfo(dli, piex, driveNumber);

            //fill in the info objects

            PhysicalDriveInfo di;
            // The drive object type follows the layout's partition style, falling back to the base
            // PhysicalDriveInfo for any other style.
            if (dli.PartitionStyle == PARTITION_STYLE.MBR)
            {
                di = new PhysicalDriveInfoMbr(dli, driveNumber);
            }
            else if (dli.PartitionStyle == PARTITION_STYLE.GPT)
            {
                di = new PhysicalDriveInfoGpt(dli, driveNumber);
            }
            else
            {
                di = new PhysicalDriveInfo(dli, driveNumber);
            }

            // piex is always set here, because the loop only ends on the pass that also fills it.
            foreach (var p in piex)
            {
                // Empty slots are dropped, so PartitionInfoList can hold fewer items than the
                // layout's PartitionCount; each kept entry is wrapped by its own partition style.
                if (p.PartitionLength > 0x0)
                {
                    if (p.PartitionStyle == PARTITION_STYLE.MBR)
                    {
                        di.PartitionInfoList.Add(new PartitionInfoMbr(p));
                    }
                    else if (p.PartitionStyle == PARTITION_STYLE.GPT)
                    {
                        di.PartitionInfoList.Add(new PartitionInfoGpt(p));
                    }
                    else
                    {
                        di.PartitionInfoList.Add(new PartitionInfo(p));
                    }
                }
            }

            return di;
        }
    }
}
