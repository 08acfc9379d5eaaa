/*
 * A serializable saved position that names a media item, an offset into it, a search hash and a
 * last-used time.
 */
using System;
using System.Runtime.Serialization;

namespace MyMediaEchoWeb.Models
{

    [Serializable]
    [DataContract]
    public class Bookmark
    {
        /// <summary>
        /// Each new instance gets a fresh random ID and stamps LastUsed with local time.
        /// </summary>
        [DataMember]
        public Guid ID { get; set; } = System.Guid.NewGuid();
        [DataMember]
        public string SearchHash { get; set; } = "";
        [DataMember]
        public Guid CurrentMediaItemID { get; set; } = Guid.Empty;
        [DataMember]
        public long CurrentPosition { get; set; }
        [DataMember]
        public DateTime LastUsed { get; set; } = DateTime.Now;

    }
}
