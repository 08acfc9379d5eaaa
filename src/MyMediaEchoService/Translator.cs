using System.Collections.Generic;

namespace MyMediaEchoService
{
    /// <summary>
    /// Texts shown or spoken to the user, by key. Only English is held, so every locale gets it; an unknown key comes back as itself.
    /// Texts with {0}/{1} are format strings the callers fill.
    /// </summary>
    public static class Translator
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            // names of the playlists built for a voice request
            { "PLAYLIST_NAME_ALBUM", "Album {0}" },
            { "PLAYLIST_NAME_ARTIST", "Artist {0}" },
            { "PLAYLIST_NAME_GENRE", "Genre {0}" },
            { "PLAYLIST_NAME_ALBUMARTIST", "Album {0} by {1}" },
            { "PLAYLIST_NAME_TRACK", "Song {0}" },
            { "PLAYLIST_NAME_BOOK", "Book {0}" },
            { "PLAYLIST_NAME_TRACKARTIST", "Song {0} by {1}" },
            { "EVERYTHING", "Everything" },

            // things to say, suggested on the dashboard
            { "INTENT_PLAYALBUM", "Alexa, ask My Media to play the album {0}" },
            { "INTENT_PLAYARTIST", "Alexa, ask My Media to play songs by {0}" },
            { "INTENT_PLAYGENRE", "Alexa, ask My Media to play some {0}" },
            { "INTENT_PLAYSONG", "Alexa, ask My Media to play the song {0}" },
            { "INTENT_PLAYSONGARTIST", "Alexa, ask My Media to play {0} by {1}" },
            { "INTENT_WHATSPLAYING", "Alexa, ask My Media what's playing" },
            { "INTENT_PLAYPLAYLIST", "Alexa, ask My Media to play the playlist <playlist name>" },
            { "INTENT_READBOOK", "Alexa, ask My Media to read <book title>" },
            { "INTENT_SKIP", "Alexa, next" },
            { "INTENT_PREVIOUS", "Alexa, previous" },
            { "INTENT_SHUFFLE", "Alexa, shuffle on" },
            { "INTENT_LOOP", "Alexa, loop on" },
            { "INTENT_STOP", "Alexa, stop" },
            { "INTENT_CURRENTSERVER", "Alexa, ask My Media which server it is using" },
            { "INTENT_SWITCHSERVERS", "Alexa, ask My Media to switch servers" },
            { "INTENT_INVITATIONS", "Alexa, ask My Media to check my invitations" },
        };

        public static string Translate(string key)
        {
            return Translate(key, "en-US");
        }

        public static string Translate(string key, string locale)
        {
            string text;
            if (key != null && English.TryGetValue(key, out text))
                return text;
            return key ?? "";
        }
    }
}
