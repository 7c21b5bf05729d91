/*
 * Progress of one download: the saved video, a length, and progress as a percent and as a
 * fraction.
 */
namespace NORRANEX.Server.Models
{
    public class VideoDownloadProgress
    {
        public SavedVideo Saved { get; set; }
        public long Length { get; set; }
        // 0 to 100.
        public int Progress { get; set; }
        // 0 to 1.
        public double ProgressRaw { get; set; }
    }
}
