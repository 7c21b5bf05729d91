/*
 * Title, id and kind of a saved video, playlist or channel.
 */
namespace NORRANEX.Server.Models
{
    public class SavedMedia
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public InfoType Kind { get; set; }
    }
}
