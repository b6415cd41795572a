using System;
using System.IO;
using Alph = Alphaleonis.Win32.Filesystem;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// A volume as WMI's Win32_Volume reports it, with the number of the disk it lies on (-1 when
    /// unknown).
    /// </summary>
    public class WmiVolumeInfo
    {
        public UInt32 Access { get; set; }
        public UInt32 Availability { get; set; }
        public UInt64 BlockSize { get; set; }
        public UInt64 Capacity { get; set; }
        public string Caption { get; set; }
        public bool Compressed { get; set; }
        public string Description { get; set; }
        public string DeviceID { get; set; }
        public bool DirtyBitSet { get; set; }
        public string DriveLetter { get; set; }
        public DriveType DriveType { get; set; }
        public string FileSystem { get; set; }
        public UInt64 FreeSpace { get; set; }
        public bool IndexingEnabled { get; set; }
        public string Label { get; set; }
        public UInt32 MaximumFileNameLength { get; set; }
        public string Name { get; set; }
        public UInt64 NumberOfBlocks { get; set; }
        public int PhysicalDriveNumber { get; set; }
        public string PNPDeviceID { get; set; }
        public UInt32 SerialNumber { get; set; }
        public string Status { get; set; }
        public UInt32 StatusInfo { get; set; }
        public bool SupportsFileBasedCompression { get; set; }
        public string SystemName { get; set; }

        /// <summary>
        /// Whether the volume's root can be read now.
        /// </summary>
        public bool IsReady()
        {
            return DeviceID != null && Alph.Directory.Exists(DeviceID);
        }
    }
}
