/*
 * The JSON shape of one element of the /DownloadItems body. ToInfomationQueueItem parses Id as the
 * kind named by Type and builds a queue item carrying the given Resolution.
 */
using YoutubeExplode.Channels;
using YoutubeExplode.Playlists;
using YoutubeExplode.Videos;

namespace NORRANEX.Server.Models
{
    public class IDResolutionTypeTriplet
    {
        public string Id { get; set; }
        public Resolution Resolution { get; set; }
        public InfoType Type { get; set; }

        // Null when Id does not parse as the Type.
        public InfomationQueueItem ToInfomationQueueItem(bool downloadActualDataAfterwards)
        {
            switch (Type)
            {
                case InfoType.Video:
                    // TryParse gives null for text that is not a valid id, so the pattern fails
                    // and the method returns null.
                    return VideoId.TryParse(Id) is VideoId vid ? new InfomationQueueItem(vid, Resolution, downloadActualDataAfterwards) : null;
                case InfoType.Playlist:
                    return PlaylistId.TryParse(Id) is PlaylistId pid ? new InfomationQueueItem(pid, Resolution, downloadActualDataAfterwards) : null;
                // Channel and any Type value outside the enum both land here, so (InfoType)7 is
                // parsed as a channel id; user names have no case.
                default:
                    return ChannelId.TryParse(Id) is ChannelId cid ? new InfomationQueueItem(cid, Resolution, downloadActualDataAfterwards) : null;
            }
        }
    }
}
