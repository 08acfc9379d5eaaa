/*
 * Request and response messages, both derived from PushMessage, for fetching one playlist item,
 * with flags for loop, shuffle and images.
 */
using System;

namespace MyMediaEchoWeb.Models
{
    public class PushMessageGetPlaylistItemRequest : PushMessage
    {
        public enum TrackRequestTypes
        {
            FirstTrack,
            NextTrack,
            PreviousTrack,
            CurrentTrack,
            FromBookmark
        }
        public Guid PlaylistId { get; set; }
        public Guid? PreviousPlaylistMediaItem { get; set; }
        public TrackRequestTypes TrackRequest { get; set; }
        public Boolean Loop { get; set; }
        public Boolean Shuffle { get; set; }
        public Boolean SendImages {get;set;}
    }

    public class PushMessageGetPlaylistItemResponse : PushMessage
    {
        /// <summary>
        /// SmallImage and LargeImage stay null unless set, while the two item fields start as new
        /// empty objects and ResponseCode starts as OK.
        /// </summary>
        public byte[] SmallImage;
        public byte[] LargeImage;
        public System.Net.HttpStatusCode ResponseCode = System.Net.HttpStatusCode.OK;
        public PlaylistMediaItem PlaylistMediaItem = new PlaylistMediaItem();
        public MediaItem MediaItem = new MediaItem();
    }
}
