// Stands in for AlphaFS (Alphaleonis.Win32.Filesystem): the calls the library makes, over System.IO on machine paths.
using System;
using System.IO;
using System.Linq;
using Stubs;
using IO = System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path) => IO.Directory.Exists(Machine.MapPath(path));

        public static DirectoryInfo CreateDirectory(string path)
        {
            IO.Directory.CreateDirectory(Machine.MapPath(path));
            return new DirectoryInfo(path);
        }

        public static string[] GetFiles(string path) => Entries(path, false);

        public static string[] GetDirectories(string path) => Entries(path, true);

        public static void Delete(string path, bool recursive, bool ignoreReadOnly)
        {
            var d = new IO.DirectoryInfo(Machine.MapPath(path));
            if (ignoreReadOnly && d.LinkTarget == null)
            {
                Writable(d);
            }
            d.Delete(recursive);
        }

        // A folder symlink is listed as a directory, as a junction is on Windows.
        private static string[] Entries(string path, bool directories)
        {
            string sep = path.EndsWith("\\") || path.EndsWith("/") ? "" : "\\";
            return new IO.DirectoryInfo(Machine.MapPath(path)).EnumerateFileSystemInfos("*", Machine.All)
                .Where(e => e is IO.DirectoryInfo == directories).Select(e => path + sep + e.Name).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        private static void Writable(IO.DirectoryInfo d)
        {
            d.Attributes &= ~FileAttributes.ReadOnly;
            foreach (IO.DirectoryInfo s in d.EnumerateDirectories("*", Machine.All).Where(s => s.LinkTarget == null))
            {
                Writable(s);
            }
        }
    }

    public static class File
    {
        public static bool Exists(string path) => IO.File.Exists(Machine.MapPath(path));

        public static void Delete(string path) => Delete(path, false);

        // As on Windows, a read-only file is refused unless ignoreReadOnly is set.
        public static void Delete(string path, bool ignoreReadOnly)
        {
            string p = Machine.MapPath(path);
            if (!ignoreReadOnly && IO.File.Exists(p) && IO.File.GetAttributes(p).HasFlag(FileAttributes.ReadOnly))
            {
                throw new UnauthorizedAccessException("Access to the path '" + path + "' is denied.");
            }
            IO.File.Delete(p);
        }

        public static FileStream Create(string path) => IO.File.Create(Machine.MapPath(path));

        public static StreamWriter CreateText(string path) => IO.File.CreateText(Machine.MapPath(path));

        public static FileStream OpenRead(string path) => IO.File.OpenRead(Machine.MapPath(path));

        public static FileSystemEntryInfo GetFileSystemEntryInfo(string path) => new FileSystemEntryInfo(Machine.MapPath(path));

        public static LinkTargetInfo GetLinkTargetInfo(string path)
        {
            string target = new IO.FileInfo(Machine.MapPath(path)).LinkTarget ?? throw new IOException("Not a reparse point: " + path);
            return new LinkTargetInfo { PrintName = target.Replace('/', '\\') };
        }
    }

    public static class Path
    {
        public static string GetFileName(string path) => path?.Substring(path.LastIndexOfAny(new[] { '\\', '/', ':' }) + 1);

        public static string Combine(params string[] paths)
        {
            string r = "";
            foreach (string p in paths)
            {
                if (p == null)
                {
                    throw new ArgumentNullException(nameof(paths));
                }
                bool rooted = p.StartsWith("\\") || p.StartsWith("/") || (p.Length > 1 && p[1] == ':' && char.IsLetter(p[0]));
                r = rooted || r.Length == 0 ? p : p.Length == 0 || r.EndsWith("\\") || r.EndsWith("/") ? r + p : r + "\\" + p;
            }
            return r;
        }
    }

    // Read from the entry itself: a symlink is not followed.
    public class FileSystemEntryInfo
    {
        internal FileSystemEntryInfo(string mappedPath)
        {
            var i = new IO.FileInfo(mappedPath);
            if ((int)i.Attributes == -1)
            {
                throw new FileNotFoundException("Cannot find " + mappedPath, mappedPath);
            }
            Attributes = i.Attributes;
            IsReparsePoint = i.LinkTarget != null;
            LastModified = i.LastWriteTime;
            Created = i.CreationTime;
        }

        public bool IsReparsePoint { get; }

        public FileAttributes Attributes { get; }

        public DateTime LastModified { get; }

        public DateTime Created { get; }
    }

    public class LinkTargetInfo
    {
        public string PrintName { get; internal set; }
    }

    public abstract class FileSystemInfo
    {
        private readonly string _path;

        protected FileSystemInfo(string path)
        {
            _path = Machine.MapPath(path);
        }

        public FileAttributes Attributes
        {
            get => IO.File.GetAttributes(_path);
            set => IO.File.SetAttributes(_path, value);
        }
    }

    public class FileInfo : FileSystemInfo
    {
        public FileInfo(string path) : base(path)
        {
        }
    }

    public class DirectoryInfo : FileSystemInfo
    {
        public DirectoryInfo(string path) : base(path)
        {
        }
    }
}
