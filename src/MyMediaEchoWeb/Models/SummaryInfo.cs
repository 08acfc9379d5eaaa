/*
 * Serializable status snapshot: library counts, migration progress, server version, OS, address,
 * client GUID, start and next resync times, suggestions and a connection status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class SummaryInfo
    {
        /// <summary>
        /// Objects created with new start with an empty list. DataContractSerializer does not run
        /// field initializers, so a deserialized object gets Suggestions only from the data.
        /// </summary>
        List<Suggestion> _Suggestions = new List<Suggestion>();
        [DataMember]
        public int WatchFolders { get; set; }
        [DataMember]
        public int Tracks { get; set; }
        [DataMember]
        public int MigrationProgress { get; set; }
        [DataMember]
        public int Albums { get; set; }
        [DataMember]
        public string ServerVersion { get; set; }
        [DataMember]
        public DateTime NextResync { get; set; }
        [DataMember]
        public string OS { get; set; }
        [DataMember]
        public string IPAddress { get; set; }
        [DataMember]
        public string MediaClientGUID { get; set; }
        [DataMember]
        public DateTime Started { get; set; }
        [DataMember]
        public int Artists { get; set; }
        [DataMember]
        public List<Suggestion> Suggestions { get { return _Suggestions; } set { _Suggestions = value; } }

        int _connectionStatus = 0;
        [DataMember]
        public int ConnectionStatus { get { return _connectionStatus; } set { _connectionStatus = value; } }
    }
    
}
