/*
 * Names the kinds of push message. Most come as request/response pairs for getting playlists,
 * playlist items and item info, pushing or adding items, and ignoring items, with a single
 * playback-update notification besides.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Net.WebSockets;
using MyMediaEchoService;
using System.Drawing.Imaging;
using Newtonsoft.Json.Converters;

namespace MyMediaEchoWeb.Models
{
    public enum PushMessageType
    {
        /// <summary>
        /// Unknown is value 0, so an unset PushMessageType reads as Unknown. Values are implicit,
        /// so inserting a member shifts every later number.
        /// </summary>
        Unknown,
        GetPlaylistRequest,
        GetPlaylistResponse,
        GetPlaylistItemRequest,
        GetPlaylistItemResponse,
        PushMediaItemRequest,
        PushMediaItemResponse,
        GetMediaItemInfoRequest,
        GetMediaItemInfoResponse,
        NotifyPlaybackUpdate,
        AddMediaItemToPlaylistRequest,
        AddMediaItemToPlaylistResponse,
        IgnoreMediaItemRequest,
        IgnoreMediaItemResponse
    }
}
