/*
 * Backs up the files of one volume from a Volume Shadow Copy snapshot into a volume subfolder
 * under a target root. It either copies everything or, when a valid record of an earlier run is
 * given, copies only entries that are new or changed since then. CopyVolumeFilesByVss opens the
 * snapshot and passes each root file and folder to a full-copy or an incremental recursive walker.
 * The walkers note each entry's relative path and attributes in a new BackupInfo, and they collect
 * reparse points instead of copying them. After the walk, the new record is saved as JSON, and
 * target copies whose paths appear only in the old record are deleted. ExportReparsePoint writes
 * the collected reparse points, so it is meaningful only after a run on the same instance.
 */
namespace Selridor.BareMachineRecovery.Infrastructure
{
    using Selridor.BareMachineRecovery.DTO;
    using Selridor.BareMachineRecovery.Helpers;
    using Selridor.BareMachineRecovery.Infrastructure.ConstantValues;
    using Selridor.BareMachineRecovery.VolumeShadow;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using Alph = Alphaleonis.Win32.Filesystem;
    using System.IO;
    using System.Text;

    public class VolumeBackup
    {
        /// <summary>
        /// Record built during the run: for each entry walked without error, its path relative to
        /// the snapshot root and its attribute bits. SaveCurrentBackupInfo writes it out.
        /// </summary>
        private readonly BackupInfo _currentBackupInfo;
        /// <summary>
        /// Null when no earlier record was given or it was not marked valid, and null selects the
        /// full-copy walk. RemoveDeletedFiles strips keys from it, so after a run it no longer
        /// holds the whole earlier record.
        /// </summary>
        private readonly BackupInfo _lastBackupInfo;
        private readonly string _mainTargetPath;
        private readonly WmiVolumeInfo _sourceVolumeInfo;
        private readonly string _targetBackupPath;
        /// <summary>
        /// Taken before the snapshot is requested and saved as the record's time. Anything changed
        /// after this moment therefore counts as newer on the next run.
        /// </summary>
        private DateTime _currentBackupStart;
        /// <summary>
        /// Root of the snapshot for the current run. Every relative key is what remains of a
        /// snapshot path once this prefix is cut off.
        /// </summary>
        private string _snapShotPath;
        /// <summary>
        /// The Win32 \\?\ prefix, which turns off path normalization and lifts the usual path
        /// length limit.
        /// </summary>
        private readonly string _unrestrictedPathSignature = @"\\?\";

        /// <summary>
        /// Reparse points met during the walk are kept here rather than copied, and the list is
        /// reset at the start of each run.
        /// </summary>
        private List<ReparsePoint> _reparsePoints = new List<ReparsePoint>();

        public VolumeBackup(WmiVolumeInfo sourceVolumeInfo, string mainTargetPath, BackupInfo lastBackupInfo)
        {
            _sourceVolumeInfo = sourceVolumeInfo;
            _mainTargetPath = mainTargetPath;
            // A missing target root is an error, while the volume subfolder below it is created
            // when absent.
            if (!Alph.Directory.Exists(_mainTargetPath))
            {
                throw new ArgumentException("Target path not exist");
            }
            _targetBackupPath = Path.Combine(_unrestrictedPathSignature, _mainTargetPath, FilesDir);
            if (!Alph.Directory.Exists(_targetBackupPath))
            {
                Alph.Directory.CreateDirectory(_targetBackupPath);
            }
            // A record that is not marked valid is ignored, so the run falls back to a full copy.
            if (lastBackupInfo != null && lastBackupInfo.IsValide)
            {
                _lastBackupInfo = lastBackupInfo;
            }
            _currentBackupInfo = new BackupInfo();
        }

        /// <summary>
        /// Name of the subfolder under the target root that receives the copied tree.
        /// </summary>
        public static readonly string FilesDir = @"volume\";

        public void CopyVolumeFilesByVss(bool componentMode)
        {
            Console.WriteLine("Start files backup");
            _currentBackupStart = DateTime.Now;
            try
            {
                bool isSystem;
                int errCode;
                uint sessionId;
                // When the check reports no system rights, the method prints the error code and
                // returns before any snapshot is requested.
                PrivilegesHelper.CheckPrivileges(out isSystem, out errCode, out sessionId);
                if (!isSystem)
                {
                    Console.WriteLine("No Privileges to backup");
                    Console.WriteLine("error code: " + errCode);
                    return;
                }
                _reparsePoints = new List<ReparsePoint>();

                // The snapshot must be set up before its path is requested. FinalizeBackup in the
                // finally block ends the session however the walk ends.
                VolumeShadowService.Instance.InitializeBackup(_sourceVolumeInfo.DeviceID, componentMode);
                _snapShotPath = VolumeShadowService.Instance.GetSnapshotPath(_sourceVolumeInfo.DeviceID);
                var files = Alph.Directory.GetFiles(_snapShotPath);
                foreach (var file in files)
                {
                    var fileName = Alph.Path.GetFileName(file);
                    // The hibernation, paging and swap files are skipped only at the volume root;
                    // files with these names deeper down are copied.
                    if (fileName.Equals("hiberfil.sys", StringComparison.InvariantCultureIgnoreCase) ||
                        fileName.Equals("pagefile.sys", StringComparison.InvariantCultureIgnoreCase) ||
                        fileName.Equals("swapfile.sys", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    if (_lastBackupInfo == null)
                    {
                        CopyFileToStrem(file, _targetBackupPath);
                    }
                    else
                    {
                        CopyModificatedFileToStrem(file, _targetBackupPath);
                    }
                }

                var directories = Alph.Directory.GetDirectories(_snapShotPath);
                foreach (var directory in directories)
                {
                    // Only the recycle bin folder at the root is left out, matched without regard
                    // to case.
                    if (Alph.Path.GetFileName(directory).Equals("$RECYCLE.BIN", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    if (_lastBackupInfo == null)
                    {
                        CopyDir(directory, _targetBackupPath);
                    }
                    else
                    {
                        CopyNewDir(directory, _targetBackupPath);
                    }
                }
                // Reached only when the walk itself did not throw. Failures of single items are
                // caught inside the walkers, so they do not stop the record from being saved and
                // marked valid.
                SaveCurrentBackupInfo();
                // Runs once the current record is complete, because it deletes every path that the
                // earlier record lists and the current one does not.
                RemoveDeletedFiles();
            }
            catch (Exception e)
            {
                // An exception thrown before the save leaves the earlier record file as it was and
                // deletes nothing.
                Console.WriteLine(e.Message);
            }
            finally
            {
                VolumeShadowService.Instance.FinalizeBackup();
            }
            Console.WriteLine("Finish files backup");
        }

        /// <summary>
        /// Export Repasse point to JSON file
        /// </summary>
        /// <param name="exportFilePath"></param>
        public void ExportReparsePoint(string exportFilePath)
        {
            // Nothing is written, not even an empty list, when the last run found no reparse
            // points.
            if (_reparsePoints == null || _reparsePoints.Count == 0)
            {
                return;
            }
            List<ReparsePointDTO> reparsePointDtos = new List<ReparsePointDTO>();
            foreach (var reparsePoint in _reparsePoints)
            {
                reparsePointDtos.Add(reparsePoint.ToReparsePointDTO());
            }
            // CreateText replaces any existing file, and the DTO list is written as one JSON
            // array.
            using (StreamWriter r = Alph.File.CreateText(exportFilePath))
            {
                JsonSerializer json = new JsonSerializer();
                json.Serialize(r, reparsePointDtos);
            }
        }

        /// <summary>
        /// Converts Path To New Path
        /// </summary>
        /// <returns>
        /// File or Folder New Path
        /// </returns>
        /// <param name="oldPath"></param>
        /// <param name="targetPath"></param>
        private string ConvertToNewPath(string oldPath, string targetPath)
        {
            var newPath = new StringBuilder(oldPath);
            // Paths outside the snapshot are returned unchanged. Example: with snapshot root
            // X:\snap and target T:\b, the path X:\snap\d\a.txt becomes T:\b\d\a.txt and then gets
            // the \\?\ prefix, since the target lacks it. This test ignores case, unlike
            // RemoveSnapshotPath.
            if (oldPath.StartsWith(_snapShotPath, StringComparison.InvariantCultureIgnoreCase))
            {
                newPath.Remove(0, _snapShotPath.Length);
                newPath.Insert(0, targetPath);
                if (!targetPath.StartsWith(_unrestrictedPathSignature))
                {
                    newPath.Insert(0, _unrestrictedPathSignature);
                }
            }
            return newPath.ToString();
        }

        /// <summary>
        /// Full-copy walk used when there is no usable previous record. Any failure in a folder
        /// is printed and skips that folder and everything below it; the next run copies them as new.
        /// </summary>
        private void CopyDir(string snapshotFolderPath, string targetPath)
        {
            try
            {
                var dirInfo = Alph.File.GetFileSystemEntryInfo(snapshotFolderPath);
                var targetFolderPath = ConvertToNewPath(snapshotFolderPath, targetPath);
                var relativePath = RemoveSnapshotPath(snapshotFolderPath, _snapShotPath);
                // A reparse folder is only recorded with its attributes: no target folder is made
                // and its contents are not walked.
                if (dirInfo.IsReparsePoint)
                {
                    ReparsePoint repassePoint = ReparsePoint.GetReparsePointFromPathAndTargetPath(snapshotFolderPath,
                        relativePath);
                    repassePoint.FileAttributes = dirInfo.Attributes;
                    _reparsePoints.Add(repassePoint);
                }
                else
                {
                    if (!Alph.Directory.Exists(targetFolderPath))
                    {
                        Alph.Directory.CreateDirectory(targetFolderPath);
                    }
                    // 1. Copy all FILES first
                    foreach (var file in Alph.Directory.GetFiles(snapshotFolderPath))
                    {
                        CopyFileToStrem(file, targetPath);
                    }
                    // 2. Copy all FOLDERS recursively
                    foreach (var directory in Alph.Directory.GetDirectories(snapshotFolderPath))
                    {
                        CopyDir(directory, targetPath);
                    }
                    // Runs after the children, so the copied attributes are set once the folder's
                    // contents are in place.
                    SetFolderAttributes(dirInfo, targetFolderPath);
                }
                // The folder's own key is added after its children. An exception earlier in this
                // call leaves the folder without a key.
                _currentBackupInfo.ElementsSet.Add(relativePath, (uint)dirInfo.Attributes);
            }
            catch (Exception e)
            {
                Console.WriteLine(snapshotFolderPath);
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Copy file to target
        /// </summary>
        /// <param name="filePath">snapshot file path</param>
        /// <param name="fileTargetPath">target file path</param>
        /// <param name="fileInfo">file information</param>
        private void CopyFile(string filePath, string fileTargetPath, Alph.FileSystemEntryInfo fileInfo)
        {
            if (fileInfo.IsReparsePoint)
            {
                // For files the factory gets the snapshot root, whereas the folder case passes a
                // relative path.
                ReparsePoint repassePoint = ReparsePoint.GetReparsePointFromPath(filePath, _snapShotPath);
                repassePoint.FileAttributes = fileInfo.Attributes;
                _reparsePoints.Add(repassePoint);
            }
            else
            {
                // The file is read through the shadow copy service rather than opened as an
                // ordinary path.
                using (var inputStream = VolumeShadowService.Instance.GetStreamFromSnapshotPath(filePath))
                {
                    using (var outputStream = Alph.File.Create(fileTargetPath))
                    {
                        // Start the copy process.
                        inputStream.CopyTo(outputStream);
                    }
                    // The output stream is closed before the attributes are set, so a read-only or
                    // hidden flag lands on a finished file.
                    SetFileAttributes(filePath, fileTargetPath);
                }
            }
        }

        /// <summary>
        /// Copy file to target
        /// </summary>
        /// <param name="filePath">snapshot file path</param>
        /// <param name="targetPath">target path</param>
        private void CopyFileToStrem(string filePath, string targetPath)
        {
            try
            {
                var fileTargetPath = ConvertToNewPath(filePath, targetPath);
                var fileInfo = Alph.File.GetFileSystemEntryInfo(filePath);
                CopyFile(filePath, fileTargetPath, fileInfo);
                // The key is added only after a successful copy, so a file that failed here has no
                // key and is copied as new on the next incremental run.
                _currentBackupInfo.ElementsSet.Add(filePath.Remove(0, _snapShotPath.Length),
                    (uint)fileInfo.Attributes);
            }
            catch (Exception e)
            {
                Console.WriteLine(filePath);
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Copy modified file to target
        /// </summary>
        /// <param name="filePath">snapshot file path</param>
        /// <param name="targetPath">target path</param>
        private void CopyModificatedFileToStrem(string filePath, string targetPath)
        {
            try
            {
                var fileTargetPath = ConvertToNewPath(filePath, targetPath);
                var fileInfo = Alph.File.GetFileSystemEntryInfo(filePath);
                var relativePath = filePath.Remove(0, _snapShotPath.Length);

                // A file is copied when its path is new to the earlier record, or when its
                // modified or created time is later than that record's time. Example: with a
                // record time of 10:00, a file created at 08:00 and modified at 10:05 is copied,
                // while one modified at 09:30 is only recorded.
                if (!_lastBackupInfo.ElementsSet.ContainsKey(relativePath) ||
                    fileInfo.LastModified > _lastBackupInfo.LastBackupDateTime ||
                    fileInfo.Created > _lastBackupInfo.LastBackupDateTime)
                {
                    // The old copy is deleted first, read-only or not, because creating over an
                    // existing file that carries hidden or read-only attributes fails.
                    if (Alph.File.Exists(fileTargetPath))
                    {
                        Alph.File.Delete(fileTargetPath, true);
                    }
                    CopyFile(filePath, fileTargetPath, fileInfo);
                }
                // Unchanged files are still recorded, which keeps RemoveDeletedFiles from deleting
                // their earlier copies. If anything above throws, the file gets no key, and an
                // earlier copy listed in the old record is deleted at the end of the run.
                _currentBackupInfo.ElementsSet.Add(relativePath, (uint)fileInfo.Attributes);
            }
            catch (Exception e)
            {
                Console.WriteLine(filePath);
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Incremental counterpart of CopyDir, used only when an earlier record exists.
        /// </summary>
        private void CopyNewDir(string snapShotfolderPath, string targetPath)
        {
            try
            {
                var dirInfo = Alph.File.GetFileSystemEntryInfo(snapShotfolderPath);
                var targetFolderPath = ConvertToNewPath(snapShotfolderPath, targetPath);
                var relativePath = snapShotfolderPath.Remove(0, _snapShotPath.Length);
                if (dirInfo.IsReparsePoint)
                {
                    ReparsePoint repassePoint = ReparsePoint.GetReparsePointFromPathAndTargetPath(snapShotfolderPath,
                        relativePath);
                    repassePoint.FileAttributes = dirInfo.Attributes;
                    _reparsePoints.Add(repassePoint);
                }
                else
                {
                    // Only creating the target folder depends on the folder's timestamps. Its
                    // files and subfolders are always walked and checked one by one.
                    if (!_lastBackupInfo.ElementsSet.ContainsKey(relativePath) ||
                        dirInfo.LastModified > _lastBackupInfo.LastBackupDateTime ||
                        dirInfo.Created > _lastBackupInfo.LastBackupDateTime)
                    {
                        if (!Alph.Directory.Exists(targetFolderPath))
                        {
                            Alph.Directory.CreateDirectory(targetFolderPath);
                        }
                    }
                    foreach (string file in Alph.Directory.GetFiles(snapShotfolderPath))
                    {
                        CopyModificatedFileToStrem(file, targetPath);
                    }

                    foreach (string directory in Alph.Directory.GetDirectories(snapShotfolderPath))
                    {
                        CopyNewDir(directory, targetPath);
                    }
                    SetFolderAttributes(dirInfo, targetFolderPath);
                }
                _currentBackupInfo.ElementsSet.Add(relativePath, (uint)dirInfo.Attributes);
            }
            catch (Exception e)
            {
                // A folder that cannot be walked keeps its entries, and those below it, from the
                // previous record, so RemoveDeletedFiles does not take its copies for deleted ones.
                Console.WriteLine(snapShotfolderPath);
                Console.WriteLine(e.Message);
                var relativePath = snapShotfolderPath.Remove(0, _snapShotPath.Length);
                foreach (var element in _lastBackupInfo.ElementsSet)
                {
                    if (element.Key == relativePath || element.Key.StartsWith(relativePath + "\\"))
                    {
                        _currentBackupInfo.ElementsSet.TryAdd(element.Key, element.Value);
                    }
                }
            }
        }

        private void RemoveDeletedFiles()
        {
            if (_lastBackupInfo != null)
            {
                // Removing every current key from the old set leaves only entries that existed
                // before but were not seen now. This changes _lastBackupInfo itself.
                foreach (var element in _currentBackupInfo.ElementsSet)
                {
                    _lastBackupInfo.ElementsSet.Remove(element.Key);
                }
                foreach (var deletedElement in _lastBackupInfo.ElementsSet)
                {
                    Console.WriteLine("To Delete: " + deletedElement);

                    // A key with a leading backslash would make Combine return it as a rooted path.
                    var pathToDelete = Alph.Path.Combine(_targetBackupPath, deletedElement.Key.TrimStart('\\'));
                    // Each path is checked before it is deleted, with read-only entries removed
                    // too. Once a deleted folder's listed children come up, they are found missing
                    // and skipped, so the order of entries does not matter.
                    if (Alph.File.Exists(pathToDelete))
                    {
                        Alph.File.Delete(pathToDelete, true);
                    }
                    else if (Alph.Directory.Exists(pathToDelete))
                    {
                        Alph.Directory.Delete(pathToDelete, true, true);
                    }
                }
            }
        }

        private string RemoveSnapshotPath(string path, string snapshotPath)
        {
            // The prefix match is case-sensitive, unlike ConvertToNewPath. A mismatch throws,
            // which CopyDir catches and treats as a failed folder.
            if (path.StartsWith(snapshotPath))
            {
                path = path.Remove(0, snapshotPath.Length);
                return path;
            }
            throw new ArgumentException($"{path} not start with {snapshotPath}");
        }

        private void SaveCurrentBackupInfo()
        {
            // The record sits in the target root, beside the volume folder rather than inside it.
            var filePath = Alph.Path.Combine(_mainTargetPath, StrConst.BackupInfoFileName);
            if (Alph.File.Exists(filePath))
            {
                Alph.File.Delete(filePath);
            }
            // The run's start time, in Unix seconds, becomes the time the next run compares
            // against.
            _currentBackupInfo.LastBackupTime = DateTimeHelper.DateTimeToUnixSecond(_currentBackupStart);
            //validate after backup completion as the case in unfinished backup.
            _currentBackupInfo.IsValide = true;
            using (StreamWriter r = Alph.File.CreateText(filePath))
            {
                JsonSerializer json = new JsonSerializer();
                json.Serialize(r, _currentBackupInfo);
            }
        }

        private void SetFileAttributes(string oldFilePath, string TargetFilePath)
        {
            // Reads the attributes again from the snapshot entry rather than reusing the info the
            // caller already holds.
            var fileInfo = Alph.File.GetFileSystemEntryInfo(oldFilePath);
            var dest = new Alph.FileInfo(TargetFilePath);
            dest.Attributes = fileInfo.Attributes;
        }

        private void SetFolderAttributes(Alph.FileSystemEntryInfo oldDirectory, string FolderTargetPath)
        {
            // Uses the attributes read before the folder's contents were walked.
            var dest = new Alph.DirectoryInfo(FolderTargetPath);
            dest.Attributes = oldDirectory.Attributes;
        }
    }
}
