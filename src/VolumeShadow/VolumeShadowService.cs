using System;
using System.Collections.Generic;
using System.IO;
using Alphaleonis.Win32.Vss;
using Alph = Alphaleonis.Win32.Filesystem;

namespace Selridor.BareMachineRecovery.VolumeShadow
{
    /// <summary>
    /// Makes and removes the shadow copies a backup reads from, through the Volume Shadow Copy
    /// service. One backup runs at a time.
    /// </summary>
    public class VolumeShadowService
    {
        private IVssBackupComponents _backup;
        private Guid _snapshotSetId;
        private readonly Dictionary<string, Guid> _snapshots = new Dictionary<string, Guid>(StringComparer.InvariantCultureIgnoreCase);

        private VolumeShadowService()
        {
        }

        public static VolumeShadowService Instance { get; } = new VolumeShadowService();

        /// <summary>
        /// Takes a shadow copy of the volume; componentMode tells the service whether components
        /// are selected for the backup.
        /// </summary>
        public void InitializeBackup(string volume, bool componentMode)
        {
            _backup = VssUtils.LoadImplementation().CreateVssBackupComponents();
            _backup.InitializeForBackup(null);
            _backup.SetBackupState(componentMode, true, VssBackupType.Full, false);
            _snapshotSetId = _backup.StartSnapshotSet();
            _snapshots[volume] = _backup.AddToSnapshotSet(volume, Guid.Empty);
            _backup.PrepareForBackup();
            _backup.DoSnapshotSet();
        }

        /// <summary>
        /// The root of the volume's snapshot, ending in a backslash.
        /// </summary>
        public string GetSnapshotPath(string volume)
        {
            return _backup.GetSnapshotProperties(_snapshots[volume]).SnapshotDeviceObject + "\\";
        }

        public Stream GetStreamFromSnapshotPath(string path)
        {
            return Alph.File.OpenRead(path);
        }

        /// <summary>
        /// Completes the backup and deletes its snapshot set; does nothing when no backup runs.
        /// </summary>
        public void FinalizeBackup()
        {
            if (_backup == null)
            {
                return;
            }
            try
            {
                _backup.BackupComplete();
                _backup.DeleteSnapshotSet(_snapshotSetId, true);
            }
            finally
            {
                _backup.Dispose();
                _backup = null;
                _snapshots.Clear();
            }
        }
    }
}
