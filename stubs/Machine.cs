// Stands in for the Windows machine itself: the $BMR_MACHINE folder, Windows path names and volume facts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Stubs
{
    internal static class Machine
    {
        private static readonly string[] FileSystems = { "NTFS", "ReFS", "FAT", "FAT32", "exFAT" };

        internal static readonly EnumerationOptions All = new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = false };

        internal static string Root
        {
            get
            {
                string m = Environment.GetEnvironmentVariable("BMR_MACHINE");
                if (string.IsNullOrEmpty(m))
                {
                    throw new InvalidOperationException("BMR_MACHINE is not set");
                }
                return m.TrimEnd('/');
            }
        }

        internal static string MapPath(string p)
        {
            if (p == null)
            {
                throw new ArgumentNullException(nameof(p));
            }
            const RegexOptions I = RegexOptions.IgnoreCase;
            Match m;
            if ((m = Regex.Match(p, @"^\\\\\.\\PhysicalDrive(\d+)$", I)).Success)
            {
                return Root + "/PhysicalDrive" + m.Groups[1].Value;
            }
            if ((m = Regex.Match(p, @"^\\\\\?\\Volume(\{[0-9a-f-]+\})(.*)$", I)).Success)
            {
                return Root + "/Volume" + m.Groups[1].Value.ToLowerInvariant() + m.Groups[2].Value.Replace('\\', '/');
            }
            if ((m = Regex.Match(p, @"^\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy(\d+)(.*)$", I)).Success)
            {
                return Root + "/GLOBALROOT/Device/HarddiskVolumeShadowCopy" + m.Groups[1].Value + m.Groups[2].Value.Replace('\\', '/');
            }
            if (p.StartsWith(@"\\?\"))
            {
                p = p.Substring(4);
            }
            if ((m = Regex.Match(p, @"^(?:\\\\\.\\)?([a-z]):(.*)$", I)).Success)
            {
                return Root + "/" + m.Groups[1].Value.ToUpperInvariant() + ":" + m.Groups[2].Value.Replace('\\', '/');
            }
            return p.Replace('\\', '/');
        }

        // Volume names ("Volume{guid}") of the .ini files, ordered by name.
        internal static IEnumerable<string> Volumes()
        {
            return Directory.GetFiles(Root, "Volume{*}.ini").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal);
        }

        internal static Dictionary<string, string> ReadFacts(string volume)
        {
            var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Root + "/" + volume + ".ini"))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    f[line.Substring(0, i).Trim()] = line.Substring(i + 1).TrimEnd('\r');
                }
            }
            return f;
        }

        internal static string Fact(Dictionary<string, string> f, string key)
        {
            return f.TryGetValue(key, out string v) ? v : "";
        }

        internal static ulong Number(Dictionary<string, string> f, string key)
        {
            ulong.TryParse(Fact(f, key), out ulong v);
            return v;
        }

        // The letter ("C:") whose symlink points at the volume, or null.
        internal static string LetterOf(string volume)
        {
            return Directory.GetFileSystemEntries(Root).Select(Path.GetFileName).Where(n => Regex.IsMatch(n, "^[A-Za-z]:$"))
                .OrderBy(n => n, StringComparer.Ordinal)
                .FirstOrDefault(n => string.Equals(Path.GetFileName((new FileInfo(Root + "/" + n).LinkTarget ?? "").TrimEnd('/')), volume, StringComparison.OrdinalIgnoreCase));
        }

        // Bytes of the regular files under a folder, links not followed.
        internal static ulong Used(DirectoryInfo d)
        {
            ulong n = 0;
            foreach (FileSystemInfo e in d.EnumerateFileSystemInfos("*", All))
            {
                if (e.LinkTarget == null)
                {
                    n += e is FileInfo f ? (ulong)f.Length : Used((DirectoryInfo)e);
                }
            }
            return n;
        }

        // Win32_Volume.Format and cmd.exe's format: returns 0 or WMI's refusal code.
        internal static uint Format(string volume, string fileSystem, long clusterSize, string label, bool compress)
        {
            string fs = FileSystems.FirstOrDefault(x => x.Equals(fileSystem, StringComparison.OrdinalIgnoreCase));
            if (fs == null)
            {
                return 1;
            }
            if (clusterSize < 512)
            {
                return 15;
            }
            if (clusterSize > 65536)
            {
                return 16;
            }
            if (label != null && label.Length > 32)
            {
                return 10;
            }
            var f = ReadFacts(volume);
            var dir = Directory.CreateDirectory(Root + "/" + volume);
            foreach (FileSystemInfo e in dir.EnumerateFileSystemInfos("*", All))
            {
                if (e is DirectoryInfo d && e.LinkTarget == null)
                {
                    d.Delete(true);
                }
                else
                {
                    e.Delete();
                }
            }
            string disk = Fact(f, "Disk");
            ulong capacity = Number(f, "Capacity");
            if (capacity == 0)
            {
                capacity = (ulong)new FileInfo(Root + "/PhysicalDrive" + disk).Length;
            }
            File.WriteAllText(Root + "/" + volume + ".ini", "Disk=" + disk + "\nFileSystem=" + fs + "\nLabel=" + label + "\nBlockSize=" + clusterSize
                + "\nCapacity=" + capacity + "\nCompressed=" + (compress ? 1 : 0) + "\n");
            return 0;
        }
    }
}
