namespace Selridor.BareMachineRecovery.Enums
{
    /// <summary>
    /// Common MBR partition type bytes; a type byte not listed prints as its number.
    /// </summary>
    public enum FileSystemType : byte
    {
        Unused = 0x00,
        FAT12 = 0x01,
        FAT16Small = 0x04,
        Extended = 0x05,
        FAT16 = 0x06,
        NTFS = 0x07,
        FAT32 = 0x0B,
        FAT32LBA = 0x0C,
        FAT16LBA = 0x0E,
        ExtendedLBA = 0x0F,
        WindowsRecovery = 0x27,
        LinuxSwap = 0x82,
        Linux = 0x83,
        LinuxLVM = 0x8E,
        GptProtective = 0xEE,
        EfiSystem = 0xEF
    }
}
