using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{
    //This class is used to store basic details of the current played item. It is used by 3 different AWS entities:
    //1. Alexa (We want to keep data to a minimal to speed up processing time)
    //2. Our service (Alexa sends minimal info to our service as the metadata of it's responses)
    //3. Album Artwork Service (Currently playing album/artist artwork).
    [Serializable]
    [DataContract]
    public class NowPlayingInfo
    {
        /// <summary>
        /// Only members marked DataMember travel through the data contract. A new property needs
        /// the attribute too.
        /// </summary>
        [DataMember]
        public Guid PlaylistId { get; set; }
        [DataMember]
        public Guid MediaItemId { get; set; }
        [DataMember]
        public Guid PlaylistMediaItemId { get; set; }
        /// <summary>
        /// This carries a whole MediaItem. Device lists replace this object after loading to keep
        /// the stored JSON small.
        /// </summary>
        [DataMember]
        public MediaItem MediaItem { get; set; }
        [DataMember]
        public long Offset { get; set; }
        [DataMember]
        public string PlaylistName { get; set;}
    }
}
