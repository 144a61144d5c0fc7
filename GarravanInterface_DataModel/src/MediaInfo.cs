/*
 * Mutable holder for the artist, album and title of one media item.
 */
namespace GarravanInterface_DataModel
{
    public class MediaInfo
    {
        public string Artist;
        public string Album;
        public string Title;
    }
}
