/*
 * Event data for the start and end of a download; both carry the video and the plain-file flag,
 * and only the start carries Cancel.
 */
using System;

namespace NORRANEX.Server.Models
{
    public class DownloadStartEventArgs : EventArgs
    {
        // An extension sets this to skip the download.
        public bool Cancel { get; set; }
        public bool RegularFile { get; set; }
        public SavedVideo Video { get; set; }
    }
    public class DownloadCompleteEventArgs : EventArgs
    {
        public bool RegularFile { get; set; }
        public SavedVideo Video { get; set; }
    }
}
