/*
 * Lists the categories a suggestion can belong to; Generic is the zero default.
 */
using System.Net.Http;

namespace MyMediaEchoWeb.Models
{
    public enum SuggestionType
    {
        Generic,
        Album,
        Artist,
        Genre,
        Playlist,
        Song
    }
}
