using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    public static class M3UParser
    {
        /// <summary>
        /// The stored playlist's tracks as extended M3U text: one #EXTINF line (seconds, artist - title) and the file path per track.
        /// Tracks no longer in the index are left out.
        /// </summary>
        public static string ExportPlaylist(Playlist playlist)
        {
            List<Guid> trackIds;
            lock (Program.ServiceAgent.ServerPlaylists)
            {
                if (!Program.ServiceAgent.ServerPlaylists.TryGetValue(playlist, out trackIds))
                    trackIds = new List<Guid>();
                trackIds = trackIds.ToList();
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("#EXTM3U");
            foreach (Guid id in trackIds)
            {
                MediaItem mi;
                lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                {
                    mi = Program.ServiceAgent.LuceneManager.GetMediaItem(id);
                }
                if (mi == null)
                {
                    Logger.Log("M3UParser::ExportPlaylist - track " + id + " of playlist " + playlist.Name + " is not in the library");
                    continue;
                }
                sb.AppendLine("#EXTINF:" + (mi.Duration > 0 ? mi.Duration : -1) + "," + (string.IsNullOrEmpty(mi.ContributingArtists) ? "" : mi.ContributingArtists + " - ") + mi.Title);
                sb.AppendLine(mi.FileName);
            }
            return sb.ToString();
        }
    }
}
