// Stands in for System.Management (WMI): Win32_DiskDrive and Win32_Volume read from the machine folder.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class WqlObjectQuery : ObjectQuery
    {
        public WqlObjectQuery(string query) : base(query)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObjectSearcher(string query) : this(new ObjectQuery(query))
        {
        }

        public ManagementObjectCollection Get()
        {
            // Only the exact forms SELECT * FROM Win32_DiskDrive and SELECT * FROM Win32_Volume
            // are accepted. A property list, a WHERE clause or any other class throws, while WMI
            // takes full WQL.
            Match m = Regex.Match(_query?.QueryString ?? "", @"^\s*SELECT\s+\*\s+FROM\s+(Win32_DiskDrive|Win32_Volume)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new ManagementException("Invalid query");
            }
            return new ManagementObjectCollection(m.Groups[1].Value.Equals("Win32_Volume", StringComparison.OrdinalIgnoreCase)
                ? Machine.Volumes().Select(Volume) : Disks());
        }

        public void Dispose()
        {
        }

        private static IEnumerable<ManagementObject> Disks()
        {
            var disks = new DirectoryInfo(Machine.Root).GetFiles("PhysicalDrive*").Where(f => Regex.IsMatch(f.Name, @"^PhysicalDrive\d+$"))
                .OrderBy(f => uint.Parse(f.Name.Substring(13)));
            foreach (FileInfo f in disks)
            {
                uint n = uint.Parse(f.Name.Substring(13));
                yield return new ManagementObject(null, new Dictionary<string, object>
                {
                    ["Index"] = n, ["DeviceID"] = @"\\.\PHYSICALDRIVE" + n, ["Name"] = @"\\.\PHYSICALDRIVE" + n,
                    ["Caption"] = "Stand-in disk image", ["Model"] = "Stand-in disk image", ["MediaType"] = "Fixed hard disk media",
                    ["BytesPerSector"] = 512u, ["Size"] = (ulong)f.Length, ["TotalSectors"] = (ulong)f.Length / 512,
                    ["Status"] = "OK", ["SystemName"] = Environment.MachineName,
                });
            }
        }

        private static ManagementObject Volume(string volume)
        {
            var f = Machine.ReadFacts(volume);
            string id = @"\\?\" + volume + @"\";
            string letter = Machine.LetterOf(volume);
            string fs = Machine.Fact(f, "FileSystem");
            string label = Machine.Fact(f, "Label");
            ulong block = Machine.Number(f, "BlockSize");
            ulong capacity = Machine.Number(f, "Capacity");
            var dir = new DirectoryInfo(Machine.Root + "/" + volume);
            ulong used = dir.Exists ? Machine.Used(dir) : 0;
            return new ManagementObject(volume, new Dictionary<string, object>
            {
                ["DeviceID"] = id, ["DriveLetter"] = letter, ["Name"] = letter != null ? letter + @"\" : id,
                ["Caption"] = letter != null ? letter + @"\" : id, ["DriveType"] = 3u,
                ["FileSystem"] = fs == "" ? null : fs, ["Label"] = label == "" ? null : label,
                ["BlockSize"] = block, ["Capacity"] = capacity, ["NumberOfBlocks"] = block == 0 ? null : (object)(capacity / block),
                ["FreeSpace"] = capacity > used ? capacity - used : 0UL, ["Compressed"] = Machine.Fact(f, "Compressed") == "1",
                ["SupportsFileBasedCompression"] = fs.Equals("NTFS", StringComparison.OrdinalIgnoreCase), ["DirtyBitSet"] = false,
                ["SystemName"] = Environment.MachineName,
            });
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items)
        {
            _items = items.ToList();
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out object v) ? v : null; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string _volume;

        internal ManagementObject(string volume, Dictionary<string, object> properties) : base(properties)
        {
            _volume = volume;
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            if (_volume == null || !methodName.Equals("Format", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid method");
            }
            // The QuickFormat argument in args[1] and any later Version argument are ignored,
            // unlike Win32_Volume.Format, which uses them.
            return Machine.Format(_volume, (string)args[0], Convert.ToInt64(args[2]), (string)args[3], Convert.ToBoolean(args[4]));
        }
    }
}
