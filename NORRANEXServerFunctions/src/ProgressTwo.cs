using System;

namespace NORRANEX.Server.Functions
{
    // Combines the progress of a video and an audio download into one total, weighted by their sizes.
    public class ProgressTwo
    {
        double video, audio;

        public IProgress<double> Video { get; }
        public IProgress<double> Audio { get; }

        public ProgressTwo(long videoBytes, long audioBytes, IProgress<double> total)
        {
            Action report = () => total.Report((video * videoBytes + audio * audioBytes) / (videoBytes + audioBytes));
            Video = new Progress<double>(p => { video = p; report(); });
            Audio = new Progress<double>(p => { audio = p; report(); });
        }
    }
}
