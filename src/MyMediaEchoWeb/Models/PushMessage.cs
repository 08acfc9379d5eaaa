/*
 * Defines the JSON push messages and how they are decoded by type. Every message derives from
 * PushMessage, which carries a locale, a transaction ID and a MessageType. Deserialize first
 * parses the text as the base type to read MessageType, then parses the same text again as the
 * matching subclass. Response types add an HttpStatusCode that defaults to OK, and request types
 * carry the playlist, entry or media item IDs they act on.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace MyMediaEchoWeb.Models
{
    public class PushMessage
    {
        /// <summary>
        /// Json.NET runs field initializers before it fills fields, so Locale stays en-US when the
        /// JSON does not set it.
        /// </summary>
        public string Locale = "en-US";
        public Guid TransactionID = Guid.Empty;
        public PushMessageType MessageType;

        /// <summary>
        /// Decodes in two passes with Json.NET: the base pass only finds MessageType, and the
        /// second pass fills every field of the chosen subclass. JSON whose MessageType is
        /// GetPlaylistResponse returns a PushMessageGetPlaylistResponse typed as PushMessage, so
        /// callers cast it to reach its fields.
        /// </summary>
        public static PushMessage Deserialize(string json)
        {
            PushMessage obj;
            obj = JsonConvert.DeserializeObject<PushMessage>(json);
            // If the JSON omits MessageType, the field keeps the enum's zero value, and the switch
            // acts on that.
            switch (obj.MessageType)
            {
                case PushMessageType.GetPlaylistRequest:
                    {
                        return JsonConvert.DeserializeObject<PushMessageGetPlaylistRequest>(json);
                    }
                case PushMessageType.GetPlaylistResponse:
                    {
                        return JsonConvert.DeserializeObject<PushMessageGetPlaylistResponse>(json);
                    }
                case PushMessageType.GetPlaylistItemRequest:
                    {
                        return JsonConvert.DeserializeObject<PushMessageGetPlaylistItemRequest>(json);
                    }
                case PushMessageType.GetPlaylistItemResponse:
                    {
                        return JsonConvert.DeserializeObject<PushMessageGetPlaylistItemResponse>(json);
                    }
                case PushMessageType.PushMediaItemRequest:
                    {
                        return JsonConvert.DeserializeObject<PushMessagePushMediaItemRequest>(json);
                    }
                case PushMessageType.PushMediaItemResponse:
                    {
                        return JsonConvert.DeserializeObject<PushMessagePushMediaItemResponse>(json);
                    }
                case PushMessageType.GetMediaItemInfoRequest:
                    {
                        return JsonConvert.DeserializeObject<PushMessageGetMediaItemInfoRequest>(json);
                    }
                case PushMessageType.GetMediaItemInfoResponse:
                    {
                        return JsonConvert.DeserializeObject<PushMessageGetMediaItemInfoResponse>(json);
                    }
                // The enum member has no Request suffix, but it decodes to
                // PushMessageNotifyPlaybackUpdateRequest.
                case PushMessageType.NotifyPlaybackUpdate:
                    {
                        return JsonConvert.DeserializeObject<PushMessageNotifyPlaybackUpdateRequest>(json);
                    }
                case PushMessageType.AddMediaItemToPlaylistRequest:
                    {
                        return JsonConvert.DeserializeObject<PushMessageAddMediaItemToPlaylistRequest>(json);
                    }
                case PushMessageType.IgnoreMediaItemRequest:
                    {
                        return JsonConvert.DeserializeObject<PushMessageIgnoreMediaItemRequest>(json);
                    }
                case PushMessageType.AddMediaItemToPlaylistResponse:
                    {
                        return JsonConvert.DeserializeObject<PushMessageAddMediaItemToPlaylistResponse>(json);
                    }
                case PushMessageType.IgnoreMediaItemResponse:
                    {
                        return JsonConvert.DeserializeObject<PushMessageIgnoreMediaItemResponse>(json);
                    }
                // A MessageType with no case here returns null rather than a base PushMessage.
                default:
                    {
                        return null;
                    }
            }
        }
    }

    /// <summary>
    /// ResponseCode defaults to OK, so a response whose JSON omits it decodes as OK; the other
    /// response types do the same.
    /// </summary>
    public class PushMessageGetPlaylistResponse:PushMessage
    {
        public HttpStatusCode ResponseCode = HttpStatusCode.OK;
        /// <summary>
        /// Starts as a new empty Playlist, so it is non-null when the JSON lacks the field.
        /// </summary>
        public Playlist Playlist = new Playlist();
    }

    public class PushMessageNotifyPlaybackUpdateRequest: PushMessage
    {
        public string DeviceID = "";
        public Guid PlaylistID = Guid.Empty;
        public Guid MediaItemID = Guid.Empty;
        public Guid MediaPlaylistItemID = Guid.Empty;
        /// <summary>
        /// Has no initializer, so it is PlaybackStarted, the zero member, when the JSON omits it.
        /// </summary>
        public NotifyTypes NotifyType;
        /// <summary>
        /// A 64-bit position whose unit this class does not define.
        /// </summary>
        public Int64 Offset;
        /// <summary>
        /// ErrorCode and ErrorMessage default to empty strings, not null.
        /// </summary>
        public string ErrorCode = "";
        public string ErrorMessage = "";

        public enum NotifyTypes { PlaybackStarted, PlaybackPaused, PlaybackResumed, PlaybackStopped, PlaybackFailed };
    }

    /// <summary>
    /// Carries only the ID of the media item to push.
    /// </summary>
    public class PushMessagePushMediaItemRequest: PushMessage
    {
        public Guid MediaItemID = Guid.Empty;
    }

    public class PushMessagePushMediaItemResponse : PushMessage
    {
        public HttpStatusCode ResponseCode = HttpStatusCode.OK;
    }

    public class PushMessageGetMediaItemInfoResponse : PushMessage
    {
        public HttpStatusCode ResponseCode = HttpStatusCode.OK;
        public MediaItem MediaItem = new MediaItem();
    }

    /// <summary>
    /// Identifies the item by playlist ID and playlist-entry ID rather than by media item ID.
    /// </summary>
    public class PushMessageGetMediaItemInfoRequest : PushMessage
    {
        public Guid PlaylistID = Guid.Empty;
        public Guid PlaylistMediaItemID = Guid.Empty;
    }

    public class PushMessageAddMediaItemToPlaylistRequest : PushMessage
    {
        public Guid PlaylistID = Guid.Empty;
        /// <summary>
        /// The destination is given by name, while the source is given by the two IDs around it.
        /// </summary>
        public string DestinationPlaylist = "";
        public Guid PlaylistMediaItemID = Guid.Empty;
    }

    public class PushMessageAddMediaItemToPlaylistResponse : PushMessage
    {
        public HttpStatusCode ResponseCode = HttpStatusCode.OK;
    }

    /// <summary>
    /// Has the same shape as the info request, a playlist ID and a playlist-entry ID.
    /// </summary>
    public class PushMessageIgnoreMediaItemRequest : PushMessage
    {
        public Guid PlaylistID = Guid.Empty;
        public Guid PlaylistMediaItemID = Guid.Empty;
    }

    public class PushMessageIgnoreMediaItemResponse : PushMessage
    {
        public HttpStatusCode ResponseCode = HttpStatusCode.OK;
    }

    /// <summary>
    /// Holds the query fields for finding a playlist. Album, Song, Artist, Genre and BookTitle each
    /// have an EN twin, such as Album and AlbumEN; Playlist, WatchFolderLabel, SourceID and
    /// SourceName have none.
    /// </summary>
    public class PushMessageGetPlaylistRequest : PushMessage
    {
        public string Album { get; set; }
        public string AlbumEN { get; set; }
        public string Song { get; set; }
        public string SongEN { get; set; }
        public string Artist { get; set; }
        public string ArtistEN { get; set; }
        public string Genre { get; set; }
        public string GenreEN { get; set; }
        public string Playlist { get; set; }
        public string WatchFolderLabel { get; set; }
        public string BookTitle { get; set; }
        public string BookTitleEN { get; set; }
        /// <summary>
        /// BookChapter is 0 and BookResume is false when they are not set.
        /// </summary>
        public int BookChapter { get; set; }
        public bool BookResume { get; set; }
        private bool _shuffle;
        public bool Shuffle { get { return _shuffle; } set { _shuffle = value; } }
        /// <summary>
        /// Type is QueryBased (0) when not set.
        /// </summary>
        public Playlist.PlaylistType Type { get; set; }
        public string SourceID { get; set; }
        public string SourceName { get; set; }
        /// <summary>
        /// Lists nine query fields but leaves out the EN variants, the book fields and Shuffle;
        /// null fields print as empty text, so with only Album X set the result begins
        /// "QueryParameters - Album X, Song , Artist ,".
        /// </summary>
        public override string ToString()
        {
            // The array supplies nine values, in order, for placeholders 0 to 8.
            return string.Format("QueryParameters - Album {0}, Song {1}, Artist {2}, Genre {3}, Playlist {4}, PlaylistType {5}, WatchFolderLabel {6}, SourceID {7}, SourceName {8}",
                new object[]{Album, Song, Artist, Genre, Playlist, Type.ToString(), WatchFolderLabel, SourceID, SourceName});
        }
    }
}
