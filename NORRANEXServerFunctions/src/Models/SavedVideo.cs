/*
 * Video info stored as Info/{id}.json; for a plain file, Id and Title both hold its URL.
 */
namespace NORRANEX.Server.Models
{
    public class SavedVideo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string AuthorChannelId { get; set; }
        public string AuthorTitle { get; set; }
        // In seconds.
        public long Duration { get; set; }
    }
}
