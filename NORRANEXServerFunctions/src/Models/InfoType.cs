/*
 * Names which kind of YouTube id an item or saved entry refers to.
 */
namespace NORRANEX.Server.Models
{
    public enum InfoType
    {
        Video,
        Playlist,
        Channel
    }
}
