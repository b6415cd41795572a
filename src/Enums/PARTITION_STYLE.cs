namespace Selridor.BareMachineRecovery.Enums
{
    /// <summary>
    /// Partition style of a disk or a partition, with the values of the Win32 PARTITION_STYLE enum.
    /// </summary>
    public enum PARTITION_STYLE
    {
        MBR = 0,
        GPT = 1,
        RAW = 2
    }
}
