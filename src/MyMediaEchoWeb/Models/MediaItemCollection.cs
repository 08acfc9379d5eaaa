/*
 * Holds an array of media items together with a count that is stored separately.
 */
using System;

namespace MyMediaEchoWeb.Models
{
    public class MediaItemCollection
    {
        public MediaItem[] MediaItems;
        public Int32 Count;
    }
}
