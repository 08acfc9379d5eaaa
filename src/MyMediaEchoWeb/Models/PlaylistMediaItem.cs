/*
 * Maps PlaylistMediaItems rows, each placing one media item in a playlist with a PlayOrder, a
 * second PlayOrderRandom order and a 64-bit offset.
 */
using System;
using System.Data.Linq.Mapping;

namespace MyMediaEchoWeb.Models
{
    [Table(Name = "PlaylistMediaItems")]
    public class PlaylistMediaItem
    {
        [Column(IsPrimaryKey = true, Name = "id", IsDbGenerated = true)]
        public Guid ID
        {
            get;
            set;
        }

        [Column]
        public Guid PlaylistID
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

        [Column]
        public Int32 PlayOrder
        {
            get;
            set;
        }

        [Column]
        public Int32 PlayOrderRandom
        {
            get;
            set;
        }

        /// <summary>
        /// Int64, matching the Int64 Offset carried in playback update messages.
        /// </summary>
        [Column]
        public Int64 Offset
        {
            get;
            set;
        }
    }
}
