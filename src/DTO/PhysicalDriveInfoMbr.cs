using Selridor.BareMachineRecovery.Structurs;

namespace Selridor.BareMachineRecovery.DTO
{
    public class PhysicalDriveInfoMbr : PhysicalDriveInfo
    {
        public PhysicalDriveInfoMbr()
        {
        }

        public PhysicalDriveInfoMbr(DRIVE_LAYOUT_INFORMATION_EX driveLayout, uint physicalDriveNumber)
            : base(driveLayout, physicalDriveNumber)
        {
            Signature = driveLayout.Mbr.Signature;
            CheckSum = driveLayout.Mbr.CheckSum;
        }

        public uint Signature { get; set; }
        public uint CheckSum { get; set; }
    }
}
