// Stands in for AlphaVSS (Alphaleonis.Win32.Vss): a shadow copy is a GLOBALROOT symlink to the live volume folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType
    {
        Full = 1,
        Incremental = 2,
        Differential = 3,
        Copy = 5,
    }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; internal set; }

        public Guid SnapshotId { get; internal set; }

        public Guid SnapshotSetId { get; internal set; }

        public string OriginalVolumeName { get; internal set; }
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bwcXml);

        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);

        Guid StartSnapshotSet();

        Guid AddToSnapshotSet(string volumeName, Guid providerId);

        void PrepareForBackup();

        void DoSnapshotSet();

        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);

        void BackupComplete();

        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation() => new Implementation();

        private class Implementation : IVssImplementation
        {
            public IVssBackupComponents CreateVssBackupComponents() => new BackupComponents();
        }

        private class BackupComponents : IVssBackupComponents
        {
            private readonly List<VssSnapshotProperties> _snapshots = new List<VssSnapshotProperties>();
            private readonly Dictionary<Guid, string> _links = new Dictionary<Guid, string>();
            private Guid _setId;
            private bool _prepared;

            /// <summary>
            /// Does nothing with the XML here, unlike AlphaVSS, which initializes the VSS backup
            /// components for a backup.
            /// </summary>
            public void InitializeForBackup(string bwcXml)
            {
            }

            /// <summary>
            /// Stores and checks none of its arguments, unlike AlphaVSS, which passes this backup
            /// state to VSS.
            /// </summary>
            public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport)
            {
            }

            public Guid StartSnapshotSet()
            {
                _setId = Guid.NewGuid();
                _prepared = false;
                return _setId;
            }

            /// <summary>
            /// The providerId argument is ignored here, whereas VSS uses it to choose the snapshot
            /// provider.
            /// </summary>
            public Guid AddToSnapshotSet(string volumeName, Guid providerId)
            {
                Match m = Regex.Match(volumeName ?? "", @"^\\\\\?\\Volume(\{[0-9a-f-]+\})\\?$", RegexOptions.IgnoreCase);
                if (_setId == Guid.Empty || !m.Success || !Directory.Exists(Machine.MapPath(volumeName)))
                {
                    throw new ArgumentException("Volume not supported: " + volumeName);
                }
                var p = new VssSnapshotProperties { SnapshotId = Guid.NewGuid(), SnapshotSetId = _setId, OriginalVolumeName = @"\\?\Volume" + m.Groups[1].Value.ToLowerInvariant() + @"\" };
                _snapshots.Add(p);
                return p.SnapshotId;
            }

            public void PrepareForBackup()
            {
                _prepared = true;
            }

            public void DoSnapshotSet()
            {
                if (!_prepared)
                {
                    throw new InvalidOperationException("PrepareForBackup was not called");
                }
                string dir = Directory.CreateDirectory(Machine.Root + "/GLOBALROOT/Device").FullName;
                foreach (VssSnapshotProperties p in _snapshots.Where(s => s.SnapshotSetId == _setId && s.SnapshotDeviceObject == null))
                {
                    int n = 1;
                    while (File.Exists(dir + "/HarddiskVolumeShadowCopy" + n) || Directory.Exists(dir + "/HarddiskVolumeShadowCopy" + n))
                    {
                        n++;
                    }
                    string link = dir + "/HarddiskVolumeShadowCopy" + n;
                    File.CreateSymbolicLink(link, "../../" + p.OriginalVolumeName.Substring(4).TrimEnd('\\'));
                    _links[p.SnapshotId] = link;
                    p.SnapshotDeviceObject = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy" + n;
                }
                _prepared = false;
            }

            public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
            {
                return _snapshots.FirstOrDefault(s => s.SnapshotId == snapshotId && s.SnapshotDeviceObject != null)
                    ?? throw new ArgumentException("No snapshot " + snapshotId);
            }

            public void BackupComplete()
            {
            }

            public void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete)
            {
                foreach (VssSnapshotProperties p in _snapshots.Where(s => s.SnapshotSetId == snapshotSetId).ToList())
                {
                    Remove(p);
                }
            }

            public void Dispose()
            {
                foreach (VssSnapshotProperties p in _snapshots.ToList())
                {
                    Remove(p);
                }
            }

            private void Remove(VssSnapshotProperties p)
            {
                if (_links.Remove(p.SnapshotId, out string link))
                {
                    File.Delete(link);
                }
                _snapshots.Remove(p);
            }
        }
    }
}
