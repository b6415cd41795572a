using System;
using System.Runtime.InteropServices;
using Selridor.BareMachineRecovery.Enums;

namespace Selridor.BareMachineRecovery.Structurs
{
    /// <summary>
    /// One partition entry of the drive layout (144 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PARTITION_INFORMATION_EX
    {
        [FieldOffset(0)]
        public PARTITION_STYLE PartitionStyle;

        [FieldOffset(8)]
        public long StartingOffset;

        [FieldOffset(16)]
        public long PartitionLength;

        [FieldOffset(24)]
        public int PartitionNumber;

        [FieldOffset(28)]
        [MarshalAs(UnmanagedType.U1)]
        public bool RewritePartition;

        [FieldOffset(32)]
        public PARTITION_INFORMATION_MBR Mbr;

        [FieldOffset(32)]
        public PARTITION_INFORMATION_GPT Gpt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PARTITION_INFORMATION_MBR
    {
        public byte PartitionType;

        [MarshalAs(UnmanagedType.U1)]
        public bool BootIndicator;

        [MarshalAs(UnmanagedType.U1)]
        public bool RecognizedPartition;

        public uint HiddenSectors;

        public FileSystemType GetPartition()
        {
            return (FileSystemType)PartitionType;
        }
    }

    /// <summary>
    /// Explicit offsets keep the Name string clear of the MBR fields it overlaps in the union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
    public struct PARTITION_INFORMATION_GPT
    {
        [FieldOffset(0)]
        public Guid PartitionType;

        [FieldOffset(16)]
        public Guid PartitionId;

        [FieldOffset(32)]
        public ulong Attributes;

        [FieldOffset(40)]
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
        public string Name;
    }
}
