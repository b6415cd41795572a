using Selridor.BareMachineRecovery.Structurs;

namespace Selridor.BareMachineRecovery.DTO
{
    public class PartitionInfoMbr : PartitionInfo
    {
        public PartitionInfoMbr()
        {
        }

        public PartitionInfoMbr(PARTITION_INFORMATION_EX partition) : base(partition)
        {
            PartitionType = partition.Mbr.PartitionType;
            BootIndicator = partition.Mbr.BootIndicator;
            RecognizedPartition = partition.Mbr.RecognizedPartition;
            HiddenSectors = partition.Mbr.HiddenSectors;
        }

        public byte PartitionType { get; set; }
        public bool BootIndicator { get; set; }
        public bool RecognizedPartition { get; set; }
        public uint HiddenSectors { get; set; }
    }
}
