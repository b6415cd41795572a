namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// A link as ExportReparsePoint writes it to JSON.
    /// </summary>
    public class ReparsePointDTO
    {
        public uint FileAttributes { get; set; }
        public string RelativePath { get; set; }
        public string TargetPath { get; set; }
    }
}
