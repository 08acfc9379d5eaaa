/*
 * A serializable log entry for one playlist lookup that records the criteria asked for, the values
 * found, the trained values, a learned flag, a success int and a track count. The criteria and
 * trained fields match LearnableSubstitution, and this entry can point to one by ID.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class PlaylistHistory
    {
        /// <summary>
        /// Does not derive from Record, so ID, Index and TimeStamp are declared here with the same
        /// defaults.
        /// </summary>
        [DataMember]
        public Guid ID{ get; set; } = System.Guid.NewGuid();
        [DataMember]
        public ulong Index{ get; set; }
        [DataMember]
        public DateTime TimeStamp { get; set; } = DateTime.Now;
        [DataMember]
        public bool Learned { get; set; }
        [DataMember]
        public string CriteriaAlbum { get; set; }
        [DataMember]
        public string CriteriaArtist { get; set; }
        [DataMember]
        public string CriteriaGenre { get; set; }
        [DataMember]
        public string CriteriaSong { get; set; }
        [DataMember]
        public string CriteriaPlaylist { get; set; }
        [DataMember]
        public string CriteriaBook { get; set; }
        [DataMember]
        public bool CriteriaEverything { get; set; }
        [DataMember]
        public string FoundAlbum { get; set; }
        [DataMember]
        public string FoundArtist { get; set; }
        [DataMember]
        public string FoundGenre { get; set; }
        [DataMember]
        public string FoundSong { get; set; }
        [DataMember]
        public string FoundPlaylist { get; set; }
        [DataMember]
        public string FoundBook { get; set; }
        [DataMember]
        public string TrainedAlbum { get; set; }
        [DataMember]
        public string TrainedArtist { get; set; }
        [DataMember]
        public string TrainedGenre { get; set; }
        [DataMember]
        public string TrainedSong { get; set; }
        [DataMember]
        public string TrainedPlaylist { get; set; }
        [DataMember]
        public string TrainedBook { get; set; }
        /// <summary>
        /// Holds a LearnableSubstitution ID as a Guid and starts as Guid.Empty.
        /// </summary>
        [DataMember]
        public Guid LearnableSubstitution { get; set; } = Guid.Empty;
        /// <summary>
        /// Success is an int, not a bool.
        /// </summary>
        [DataMember]
        public int Success { get; set; }
        [DataMember] 
        public int TrackCount { get; set; }
    }
}
