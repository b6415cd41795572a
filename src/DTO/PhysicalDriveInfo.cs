using System.Collections.Generic;
using Newtonsoft.Json;
using Selridor.BareMachineRecovery.Enums;
using Selridor.BareMachineRecovery.Structurs;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// The layout of one physical disk and its partitions.
    /// </summary>
    public class PhysicalDriveInfo
    {
        public PhysicalDriveInfo()
        {
        }

        public PhysicalDriveInfo(DRIVE_LAYOUT_INFORMATION_EX driveLayout, uint physicalDriveNumber)
        {
            PartitionStyle = driveLayout.PartitionStyle;
            PhysicalDriveNumber = physicalDriveNumber;
        }

        public PARTITION_STYLE PartitionStyle { get; set; }
        public uint PhysicalDriveNumber { get; set; }

        // The type of each entry is written with it, so MBR and GPT partitions load back as such.
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<PartitionInfo> PartitionInfoList { get; set; } = new List<PartitionInfo>();
    }
}
