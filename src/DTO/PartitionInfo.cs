using Selridor.BareMachineRecovery.Enums;
using Selridor.BareMachineRecovery.Structurs;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// One partition of a disk layout.
    /// </summary>
    public class PartitionInfo
    {
        public PartitionInfo()
        {
        }

        public PartitionInfo(PARTITION_INFORMATION_EX partition)
        {
            PartitionStyle = partition.PartitionStyle;
            StartingOffset = partition.StartingOffset;
            PartitionLength = partition.PartitionLength;
            PartitionNumber = partition.PartitionNumber;
            RewritePartition = partition.RewritePartition;
        }

        public PARTITION_STYLE PartitionStyle { get; set; }
        public long StartingOffset { get; set; }
        public long PartitionLength { get; set; }
        public int PartitionNumber { get; set; }
        public bool RewritePartition { get; set; }
    }
}
