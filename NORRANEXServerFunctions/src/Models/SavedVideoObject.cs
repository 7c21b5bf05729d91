/*
 * A saved video paired with how to fetch it: plain file or not, and resolution.
 */
namespace NORRANEX.Server.Models
{
    public class SavedVideoObject
    {
        public SavedVideo Video { get; set; }
        public bool RegularFile { get; set; }
        public Resolution Resolution { get; set; }
    }
}
