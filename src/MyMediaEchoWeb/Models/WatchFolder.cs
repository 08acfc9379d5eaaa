using System;
using System.Runtime.Serialization;
using MyMediaEchoService;

namespace MyMediaEchoWeb.Models
{
    /// <summary>
    /// A folder (or an iTunes library) whose music is indexed. Kept in WatchFolders.xml and returned by GET /api/WatchFolders.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WatchFolder
    {
        public enum WatchFolderType { Folder = 0, iTunes = 1 }

        public enum Statuses { Queued = 0, Scanning = 1, Idle = 2, Error = 3 }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public WatchFolderType Type { get; set; }

        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public Statuses Status { get; set; }

        [DataMember]
        public string Label { get; set; }

        /// <summary>
        /// The number of media files indexed from the folder.
        /// </summary>
        [DataMember]
        public int Count { get; set; }

        /// <summary>
        /// The log of the folder's last scan (served at /importlog): WatchLogs/{Guid}.log in the data folder.
        /// </summary>
        public string GetLogPath()
        {
            return System.IO.Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.WatchFolderLogsDirectory, Guid.ToString() + ".log");
        }
    }
}
