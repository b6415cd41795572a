using Newtonsoft.Json;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// A physical disk: its layout and what WMI reports of it.
    /// </summary>
    public class DiskDrive
    {
        public DiskDrive()
        {
        }

        public DiskDrive(PhysicalDriveInfo physicalDriveInfo, HardDrive hardDrive)
        {
            PhysicalDriveInfo = physicalDriveInfo;
            HardDrive = hardDrive;
        }

        // The layout's type (MBR or GPT) is written with it, so it loads back as such.
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public PhysicalDriveInfo PhysicalDriveInfo { get; set; }

        public HardDrive HardDrive { get; set; }
    }
}
