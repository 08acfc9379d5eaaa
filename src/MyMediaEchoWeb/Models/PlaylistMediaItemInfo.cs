/*
 * Extends a playlist entry with its full MediaItem, which is null until assigned.
 */
namespace MyMediaEchoWeb.Models
{
    public class PlaylistMediaItemInfo : PlaylistMediaItem
    {
        public MediaItem MediaItem;
    }
}
