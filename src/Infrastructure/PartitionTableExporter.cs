/*
 * Backs up the partition-table area at the start of physical disks, either into .img files or into
 * in-memory streams. BackupAllPartitionsTabels lists drives through
 * PhysicalDriveInfoHelper.GetPhysicalDrivesInfo and sends each MBR disk to ExportMBRToFile and
 * each GPT disk to ExportGPTToFile. Every export opens \\.\PhysicalDrive{n} for reading and reads
 * a fixed-size block from offset 0: 512 bytes for MBR, 17408 for GPT. The file variants save that
 * block under a name built from the drive number. The stream variants instead return it in a
 * MemoryStream rewound to position 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Helpers;

namespace Selridor.BareMachineRecovery.Infrastructure
{
    public static class PartitionTableExporter
    {
        public static void BackupAllPartitionsTabels(string resultDir = "")
        {
            Console.WriteLine("Backup All Partitions Tabels start");            

            // An empty resultDir skips this check and makes Path.Combine yield a bare file name,
            // so images land in the current working directory. A non-empty directory that does not
            // exist fails here, before any drive is opened.
            if (!string.IsNullOrEmpty(resultDir) && !Directory.Exists(resultDir))
            {
                throw new ArgumentException("Selected result directory not exist");
            }

            //others variables
            List<PhysicalDriveInfo> physicalDrives = PhysicalDriveInfoHelper.GetPhysicalDrivesInfo();

            //iterating over physical drives
            foreach (PhysicalDriveInfo physicalDriveInfo in physicalDrives)
            {
                // A drive whose style is neither MBR nor GPT matches neither check and produces no
                // file.
                if (physicalDriveInfo.PartitionStyle == Enums.PARTITION_STYLE.MBR)
                {
                    ExportMBRToFile(physicalDriveInfo.PhysicalDriveNumber, resultDir);
                }

                if (physicalDriveInfo.PartitionStyle == Enums.PARTITION_STYLE.GPT)
                {
                    ExportGPTToFile(physicalDriveInfo.PhysicalDriveNumber, resultDir);
                }
            }

            Console.WriteLine("Backup All Partitions Tabels end");
        }
        /// <summary>
        /// Reads the first 34 sectors of the disk (GPT) 
        /// and writes them into a file
        /// </summary>
        /// <param name="driveNumber"></param>
        public static void ExportGPTToFile(uint driveNumber, string resultDir = "")
        {
            string driveToRead = $@"\\.\PhysicalDrive{driveNumber}";
            // For drive 1 and resultDir C:\bak this gives C:\bak\GPT_PhysicalDrive1.img.
            // FileMode.Create below replaces any existing file with that name.
            string driveToWrite = System.IO.Path.Combine(resultDir, $@"GPT_PhysicalDrive{driveNumber}.img");

            //reading area
            using (FileStream fileStreamToRead = new FileStream(
                                        NativeMethods.CreateFile(driveToRead, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero),
                                        FileAccess.Read))
            {
                // With 512-byte sectors, 34 sectors cover the protective MBR in sector 0, the GPT
                // header in sector 1 and 32 sectors of partition entries (128 entries of 128 bytes
                // each).
                byte[] buffer = new byte[17408]; //34 x 512 (GPT size)
                Console.WriteLine("Starting GPT Backup...");
                
                //writing to file
                try
                {       
                    //read from GPT
                    fileStreamToRead.Read(buffer, 0, buffer.Length);

                    using (FileStream fileStreamToWrite = new FileStream(driveToWrite, FileMode.Create))
                    {
                        fileStreamToWrite.Write(buffer, 0, buffer.Length);
                    }

                    Console.WriteLine($@"GPT Backuped to {driveToWrite} success!");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
        }

        public static MemoryStream ExportGPTToStream(uint driveNumber)
        {
            string driveToRead = $@"\\.\PhysicalDrive{driveNumber}";
            // Open or read failures reach the caller, as they do from the file exporters.
            using (FileStream fileStreamToRead = new FileStream(
                            NativeMethods.CreateFile(driveToRead, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero),
                            FileAccess.Read))
            {
                byte[] buffer = new byte[17408];
                fileStreamToRead.Read(buffer, 0, buffer.Length);
                // Only the disk stream is closed by the using block, so the caller owns the
                // returned MemoryStream and must dispose it. Its length is always the full 17408
                // bytes.
                MemoryStream stream = new MemoryStream();
                stream.Write(buffer, 0, buffer.Length);
                // The stream is rewound so the caller reads from the first byte rather than from
                // the end of what was just written.
                stream.Seek(0, SeekOrigin.Begin);

                return stream;
            }
        }

        /// <summary>
        /// Reads the first sector of the Master Boot Record 
        /// and writes them into a file
        /// </summary>
        /// <param name="driveNumber"></param>
        public static void ExportMBRToFile(uint driveNumber, string resultDir = "")
        {
            string driveToRead = $@"\\.\PhysicalDrive{driveNumber}";
            string driveToWrite = System.IO.Path.Combine(resultDir, $@"MBR_PhysicalDrive{driveNumber}.img");

            //reading area
            using (FileStream fileStreamToRead = new FileStream(
                                        NativeMethods.CreateFile(driveToRead, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero),
                                        FileAccess.Read))
            {
                // A single sector holds the boot code, the four 16-byte partition entries at
                // offset 446 and the 0x55AA signature, so it contains the whole MBR partition
                // table.
                byte[] buffer = new byte[512]; //Basic Disk Sector Size (MBR size)
                Console.WriteLine("Starting MBR Backup...");

                //writing to file
                try
                {
                    //read from MBR
                    fileStreamToRead.Read(buffer, 0, buffer.Length);

                    // For drive 0 with no resultDir the file is MBR_PhysicalDrive0.img in the
                    // working directory, and an existing copy is overwritten.
                    using (FileStream fileStreamToWrite = new FileStream(driveToWrite, FileMode.Create))
                    {
                        fileStreamToWrite.Write(buffer, 0, buffer.Length);
                    }

                    Console.WriteLine($@"MBR Backuped to { driveToWrite } success!");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the first sector of the Master Boot Record 
        /// and returns them into a Stream
        /// </summary>
        /// <param name="driveNumber"></param>
        public static MemoryStream ExportMBRToStream(uint driveNumber)
        {
            string driveToRead = $@"\\.\PhysicalDrive{driveNumber}";
            using (FileStream fileStreamToRead = new FileStream(
                           NativeMethods.CreateFile(driveToRead, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero),
                           FileAccess.Read))
            {
                byte[] buffer = new byte[512];
                fileStreamToRead.Read(buffer, 0, buffer.Length);
                // The result is a 512-byte stream left at position 0, built the same way as in
                // ExportGPTToStream, which the caller must dispose.
                MemoryStream stream = new MemoryStream();
                stream.Write(buffer, 0, buffer.Length);
                stream.Seek(0, SeekOrigin.Begin);

                return stream;
            }
        }
    }
}
