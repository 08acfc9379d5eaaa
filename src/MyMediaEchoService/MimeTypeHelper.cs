/*
 * Maps a file's extension to the Content-Type value served for it: web console assets, audio
 * formats, and downloadable archives, playlists and text. A lookup is one dictionary probe with a
 * fallback.
 */
using System.Collections.Generic;
using System.IO;

namespace MyMediaEchoService
{
    public static class MimeTypeHelper
    {
        /// <summary>
        /// Keys keep the leading dot, as FileInfo.Extension returns it (".mp3", not "mp3"). Every
        /// key is lowercase, so a lookup must lowercase its input first.
        /// </summary>
        static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
        {
            // web console
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".json", "application/json" }, { ".map", "application/json" },
            { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" },
            // media
            { ".mp3", "audio/mpeg" }, { ".flac", "audio/flac" }, { ".m4a", "audio/mp4" }, { ".m4b", "audio/mp4" },
            { ".aac", "audio/aac" }, { ".ogg", "audio/ogg" }, { ".wav", "audio/wav" }, { ".wma", "audio/x-ms-wma" },
            { ".aif", "audio/aiff" }, { ".aiff", "audio/aiff" },
            // downloads
            { ".zip", "application/zip" }, { ".m3u", "audio/x-mpegurl" }, { ".pls", "audio/x-scpls" },
            { ".log", "text/plain" }, { ".txt", "text/plain" }, { ".xml", "text/xml" },
        };

        /// <summary>
        /// The MIME type for the file's extension; application/octet-stream when unknown.
        /// </summary>
        public static string GetMimeType(FileInfo fi)
        {
            string mimeType;
            // ToLowerInvariant lets "Song.MP3" match ".mp3" in any culture. A null FileInfo falls
            // through to the octet-stream default, and so does a file with no extension, since ""
            // is not a key.
            if (fi != null && MimeTypes.TryGetValue(fi.Extension.ToLowerInvariant(), out mimeType))
                return mimeType;
            return "application/octet-stream";
        }
    }
}
