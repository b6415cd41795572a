using System;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// A physical disk as WMI's Win32_DiskDrive reports it.
    /// </summary>
    public class HardDrive
    {
        public UInt32 BytesPerSector { get; set; }
        public string Caption { get; set; }
        public string CompressionMethod { get; set; }
        public string Description { get; set; }
        public string DeviceID { get; set; }
        public UInt32 Index { get; set; }
        public string InterfaceType { get; set; }
        public string Manufacturer { get; set; }
        public string MediaType { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public UInt32 Partitions { get; set; }
        public UInt32 SectorsPerTrack { get; set; }
        public string SerialNumber { get; set; }
        public UInt32 Signature { get; set; }
        public UInt64 Size { get; set; }
        public string Status { get; set; }
        public string SystemName { get; set; }
        public UInt64 TotalCylinders { get; set; }
        public UInt32 TotalHeads { get; set; }
        public UInt64 TotalSectors { get; set; }
        public UInt64 TotalTracks { get; set; }
        public UInt32 TracksPerCylinder { get; set; }
    }
}
