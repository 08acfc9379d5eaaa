/*
 * Maps a PlayTokens row that ties a media client and a media item to an expiry time, with a
 * database-generated id.
 */
using System;
using System.Data.Linq.Mapping;

namespace MyMediaEchoWeb.Models
{
    [Table(Name = "PlayTokens")]
    public class PlayToken
    {
        [Column(IsPrimaryKey = true, Name = "id", IsDbGenerated = true)]
        public Guid ID
        {
            get;
            set;
        }

        [Column]
        public Guid MediaClientID
        {
            get;
            set;
        }

        [Column]
        public Guid MediaItemID
        {
            get;
            set;
        }

        /// <summary>
        /// A plain DateTime; this class does not fix whether it is local time or UTC.
        /// </summary>
        [Column]
        public DateTime Expires
        {
            get;
            set;
        }
    }
}
