/*
 * Runs the ffmpeg executable found on PATH. mux copies the video of one file and the audio of
 * another into the output without re-encoding. download_thumbnail has ffmpeg read an image URL and
 * write it in the format chosen by the path's extension. run blocks until ffmpeg exits and throws
 * with its error text on a nonzero exit code.
 */
using System;
using System.Diagnostics;

namespace NORRANEX.Server.Functions
{
    // Runs the ffmpeg program.
    public static class ffmpeg
    {
        // Called after each finished download with its id and (int)Resolution; set it to act on finished downloads.
        public static Action<string, int> on_video_done = (id, resolution) => { };

        public static void mux(string video, string audio, string output)
        {
            run("-i", video, "-i", audio, "-map", "0:v", "-map", "1:a", "-c", "copy", output);
        }
        public static void download_thumbnail(string url, string path)
        {
            run("-i", url, path);
        }
        static void run(params string[] args)
        {
            var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
            // -nostdin keeps ffmpeg from waiting on console input, -y overwrites the output, and
            // -loglevel error leaves only errors on stderr.
            foreach (string a in new[] { "-nostdin", "-y", "-loglevel", "error" }) info.ArgumentList.Add(a);
            foreach (string a in args) info.ArgumentList.Add(a);
            using (Process p = Process.Start(info))
            {
                // Reading stderr to the end before WaitForExit keeps a full pipe from stalling
                // ffmpeg.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("ffmpeg: " + err);
            }
        }
    }
}
