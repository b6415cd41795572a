using System;
using System.Runtime.InteropServices;
using Selridor.BareMachineRecovery.Enums;

namespace Selridor.BareMachineRecovery.Structurs
{
    /// <summary>
    /// Header of the IOCTL_DISK_GET_DRIVE_LAYOUT_EX output (48 bytes); the partition entries follow it.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct DRIVE_LAYOUT_INFORMATION_EX
    {
        [FieldOffset(0)]
        public PARTITION_STYLE PartitionStyle;

        [FieldOffset(4)]
        public int PartitionCount;

        [FieldOffset(8)]
        public DRIVE_LAYOUT_INFORMATION_MBR Mbr;

        [FieldOffset(8)]
        public DRIVE_LAYOUT_INFORMATION_GPT Gpt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DRIVE_LAYOUT_INFORMATION_MBR
    {
        public uint Signature;
        public uint CheckSum;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DRIVE_LAYOUT_INFORMATION_GPT
    {
        public Guid DiskId;
        public long StartingUsableOffset;
        public long UsableLength;
        public uint MaxPartitionCount;
    }
}
