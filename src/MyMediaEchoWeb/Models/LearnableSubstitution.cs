/*
 * A serializable pairing of search criteria (album, artist, genre, song, playlist, book, or an
 * everything flag) with trained replacement values; ID, timestamp and index come from the Record
 * base class.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    [Serializable]
    [DataContract]
    public class LearnableSubstitution : Record
    {
        [DataMember]
        public String CriteriaAlbum { get; set; }
        [DataMember]
        public String CriteriaArtist { get; set; }
        [DataMember]
        public String CriteriaGenre { get; set; }
        [DataMember]
        public String CriteriaSong { get; set; }
        [DataMember]
        public String CriteriaPlaylist { get; set; }
        [DataMember]
        public String CriteriaBook { get; set; }
        /// <summary>
        /// The only criterion that is a bool rather than a string.
        /// </summary>
        [DataMember]
        public bool CriteriaEverything { get; set; }
        /// <summary>
        /// Each trained value mirrors one criteria field, but CriteriaEverything has no trained
        /// counterpart.
        /// </summary>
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
    }
}
