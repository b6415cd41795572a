using System;
using Selridor.BareMachineRecovery.Structurs;

namespace Selridor.BareMachineRecovery.DTO
{
    public class PartitionInfoGpt : PartitionInfo
    {
        public PartitionInfoGpt()
        {
        }

        public PartitionInfoGpt(PARTITION_INFORMATION_EX partition) : base(partition)
        {
            PartitionType = partition.Gpt.PartitionType;
            PartitionId = partition.Gpt.PartitionId;
            Attributes = partition.Gpt.Attributes;
            Name = partition.Gpt.Name;
        }

        public Guid PartitionType { get; set; }
        public Guid PartitionId { get; set; }
        public ulong Attributes { get; set; }
        public string Name { get; set; }
    }
}
