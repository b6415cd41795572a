using System;
using Selridor.BareMachineRecovery.Structurs;

namespace Selridor.BareMachineRecovery.DTO
{
    public class PhysicalDriveInfoGpt : PhysicalDriveInfo
    {
        public PhysicalDriveInfoGpt()
        {
        }

        public PhysicalDriveInfoGpt(DRIVE_LAYOUT_INFORMATION_EX driveLayout, uint physicalDriveNumber)
            : base(driveLayout, physicalDriveNumber)
        {
            DiskId = driveLayout.Gpt.DiskId;
            StartingUsableOffset = driveLayout.Gpt.StartingUsableOffset;
            UsableLength = driveLayout.Gpt.UsableLength;
            MaxPartitionCount = driveLayout.Gpt.MaxPartitionCount;
        }

        public Guid DiskId { get; set; }
        public long StartingUsableOffset { get; set; }
        public long UsableLength { get; set; }
        public uint MaxPartitionCount { get; set; }
    }
}
