/*
 * Mirrors the Win32 output of IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS with room for a single extent,
 * giving the disk number and byte range a volume occupies.
 */
using System.Runtime.InteropServices;

namespace Selridor.BareMachineRecovery.Structurs
{
    /// <summary>
    /// Output of IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS with room for one extent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VOLUME_DISK_EXTENTS
    {
        public uint NumberOfDiskExtents;
        public DISK_EXTENT Extents;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISK_EXTENT
    {
        public uint DiskNumber;
        /// <summary>
        /// Offset from the start of the disk and the length below are both in bytes.
        /// </summary>
        public long StartingOffset;
        public long ExtentLength;
    }
}
