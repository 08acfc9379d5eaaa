/*
 * Maps the Playlists table for LINQ to SQL and also carries runtime-only data. Columns hold the
 * owning client, name, type, shuffle, loop, temporary and source fields. LastUsed, DeviceID,
 * IsAudioBook, TrackCount, Bookmark and SearchHash have no Column attribute, so they are not
 * stored with the row.
 */
using System;
using System.Data.Linq.Mapping;

namespace MyMediaEchoWeb.Models
{
    [Table(Name = "Playlists")]
    public class Playlist
    {
        /// <summary>
        /// The stored numbers are what the int Type column holds; Any is -1, apart from the stored
        /// types 0 to 4.
        /// </summary>
        public enum PlaylistType { QueryBased = 0, iTunes = 1, File = 2, MyMedia = 3, WebStream = 4, Any = -1 };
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


        /// <summary>
        /// The database generates this value; until a row is loaded, the initializer leaves it at
        /// tick 0 in UTC.
        /// </summary>
        [Column(IsDbGenerated = true)]
        public DateTime CreateDate
        {
            get;
            set;
        } = new DateTime(0, DateTimeKind.Utc);

        public DateTime LastUsed
        {
            get;
            set;
        } = new DateTime(0, DateTimeKind.Utc);

        [Column]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as an int column that can be null, using the numeric values of PlaylistType.
        /// </summary>
        [Column(DbType = "int", CanBeNull = true)]
        public Playlist.PlaylistType Type
        {
            get;
            set;
        }

        [Column]
        public bool Shuffle
        {
            get;
            set;
        }

        [Column]
        public bool Loop
        {
            get;
            set;
        }

        [Column]
        public bool Temporary
        {
            get;
            set;
        }

        public string DeviceID
        {
            get;
            set;
        } = "";
        public bool IsAudioBook
        {
            get;
            set;
        }

        public int TrackCount
        {
            get;
            set;
        }

        /// <summary>
        /// Not initialized, so it is null until assigned.
        /// </summary>
        public Bookmark Bookmark
        {
            get;
            set;
        }


        public string SearchHash { get; set; } = "";

        [Column]
        public string SourceID
        {
            get;
            set;
        }

        [Column]
        public string SourceName
        {
            get;
            set;
        }
    }
}
