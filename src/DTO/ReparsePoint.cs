using System.IO;
using Alph = Alphaleonis.Win32.Filesystem;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// A link met in the snapshot: its path relative to the volume root and what it points at.
    /// </summary>
    public class ReparsePoint
    {
        public FileAttributes FileAttributes { get; set; }
        public string RelativePath { get; set; }
        public string TargetPath { get; set; }

        public static ReparsePoint GetReparsePointFromPath(string path, string snapshotPath)
        {
            return GetReparsePointFromPathAndTargetPath(path, path.Remove(0, snapshotPath.Length));
        }

        public static ReparsePoint GetReparsePointFromPathAndTargetPath(string path, string relativePath)
        {
            return new ReparsePoint
            {
                RelativePath = relativePath,
                TargetPath = Alph.File.GetLinkTargetInfo(path).PrintName
            };
        }

        public ReparsePointDTO ToReparsePointDTO()
        {
            return new ReparsePointDTO
            {
                FileAttributes = (uint)FileAttributes,
                RelativePath = RelativePath,
                TargetPath = TargetPath
            };
        }
    }
}
