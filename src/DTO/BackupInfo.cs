using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selridor.BareMachineRecovery.Helpers;

namespace Selridor.BareMachineRecovery.DTO
{
    /// <summary>
    /// The record of a volume backup: every element copied (relative path to its attributes) and
    /// when the backup started.
    /// </summary>
    public class BackupInfo
    {
        public Dictionary<string, uint> ElementsSet { get; set; } = new Dictionary<string, uint>();

        /// <summary>
        /// Start of the backup, in Unix seconds.
        /// </summary>
        public long LastBackupTime { get; set; }

        [JsonIgnore]
        public DateTime LastBackupDateTime
        {
            get { return DateTimeHelper.UnixSecondToDateTime(LastBackupTime); }
        }

        /// <summary>
        /// Set only once the backup has completed.
        /// </summary>
        public bool IsValide { get; set; }
    }
}
