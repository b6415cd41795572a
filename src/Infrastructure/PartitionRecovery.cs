/*
 * Writes a saved partition table back onto a physical disk, from either a byte array or an image
 * file. Each RestorePartitionTable overload turns a disk number into a drive name through
 * PhysicalDriveInfoHelper.GetHardDrives. It then passes that name to the matching WriteToDisk
 * overload, which opens the drive for writing and writes the whole payload from the start of the
 * device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Win32.SafeHandles;

using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Enums;
using Selridor.BareMachineRecovery.Helpers;

namespace Selridor.BareMachineRecovery.Infrastructure
{
    public static class PartitionRecovery
    {
        private const int CREATE_ALWAYS = 2;
        /// <summary>
        /// These are Win32 CreateFile values, so the drive is opened for writing and must already
        /// exist.
        /// </summary>
        private const int GENERIC_WRITE = 0x40000000;
        private const int OPEN_EXISTING = 3;

        public static void RestorePartitionTable(uint targetDiskNumber, string partitionTableFilePath)
        {
            List<HardDrive> hardDrives = PhysicalDriveInfoHelper.GetHardDrives();
            // The disk is matched on HardDrive.Index. If no disk matches, an ArgumentException is
            // thrown before any disk is opened.
            HardDrive target = hardDrives.FirstOrDefault(h => h.Index == targetDiskNumber);
            if (target == null) throw new ArgumentException($"No disk with number {targetDiskNumber}");
            WriteToDisk(target.Name, partitionTableFilePath);
        }

        public static void RestorePartitionTable(uint targetDiskNumber, byte[] partitionTable)
        {
            List<HardDrive> hardDrives = PhysicalDriveInfoHelper.GetHardDrives();

            HardDrive target = hardDrives.FirstOrDefault(h => h.Index == targetDiskNumber);
            if (target == null) throw new ArgumentException($"No disk with number {targetDiskNumber}");

            WriteToDisk(target.Name, partitionTable);
        }

        public static void WriteToDisk(string physicalDriveName, byte[] partitionTable)
        {
            // Share mode 0 asks for exclusive access. A freshly opened handle sits at offset 0, so
            // the bytes land at the very start of the disk.
            using (SafeFileHandle fileHandle = NativeMethods.CreateFile(physicalDriveName, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (fileHandle.IsInvalid)
                {
                    throw new IOException("Invalid Handle on at");
                }

                using (FileStream fileStream = new FileStream(fileHandle, FileAccess.Write))
                {
                    // The whole array goes down in one call, so a 512-byte MBR image overwrites
                    // sector 0 and a 17408-byte GPT image overwrites the first 34 sectors.
                    fileStream.Write(partitionTable, 0, partitionTable.Length);
                    Console.WriteLine("Successfully restore the partition table !");
                }
            }
        }

        /// <summary>
        /// Like the byte-array overload, a bad handle or a failed write reaches the caller.
        /// </summary>
        public static void WriteToDisk(string physicalDriveName, string sourceFilePath)
        {
            using (SafeFileHandle fileHandle = NativeMethods.CreateFile(physicalDriveName, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (fileHandle.IsInvalid)
                {
                    Console.WriteLine("Invalid Handle");
                    throw new IOException("Invalid Handle");
                }

                using (FileStream fileStream = new FileStream(fileHandle, FileAccess.Write))
                {
                    // The source file is read only after the drive handle is open. If that read
                    // fails, the using blocks still close the handle as the exception leaves.
                    byte[] newValue = GetFileContent(sourceFilePath);

                    try
                    {
                        fileStream.Write(newValue, 0, newValue.Length);
                        Console.WriteLine("Successfully restore the partition table !");
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        throw;
                    }
                }
            }
        }

        private static byte[] GetFileContent(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }
    }
}
