namespace Selridor.BareMachineRecovery.Infrastructure.ConstantValues
{
    /// <summary>
    /// Names of the files the exports and the volume backup write.
    /// </summary>
    public static class StrConst
    {
        public const string BackupInfoFileName = "BackupInfo.json";
        public const string CurrentVolumeInfo = "CurrentVolumeInfo.json";
        public const string DrivesInfoFileName = "DrivesInfo.json";
        public const string VolumesInfoFileName = "VolumesInfo.json";
    }
}
