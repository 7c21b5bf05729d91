/*
 * Calls Downloader's YouTube operations directly and checks the files they leave in NotConverted,
 * Converted, Audio, Info and Thumbnails. The fixed ids and the expected sets reflect what the
 * service the run points at returns: the playlist holds Alpha and Bravo, while the channel and
 * user hold all three videos. Downloads are queued, so most tests poll with Env.Wait until the
 * expected files appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NORRANEX.Server;
using NORRANEX.Server.Functions;
using NORRANEX.Server.Models;
using Xunit;

namespace NORRANEX.Tests
{
    // The YouTube jobs, through Downloader's own calls, against the stand-in (run under stubs/offline).
    public class YouTubeJobsTests
    {
        const string Alpha = "alpha000001", Bravo = "bravo000002", Charlie = "charlie0003";
        const string Playlist = "PLstandin0001", Channel = "UCnorranexstandin0000001";

        public YouTubeJobsTests() => _ = Env.Port;

        /// <summary>
        /// Sorted like Env.Names, so SequenceEqual compares sets regardless of order.
        /// </summary>
        static string[] Mp4(params string[] ids) => ids.Select(id => id + ".mp4").OrderBy(n => n).ToArray();

        [Fact]
        public void DownloadVideo_saves_muxed_converted_and_audio()
        {
            foreach (string dir in new[] { "NotConverted", "Converted", "Audio" }) Env.Clear(dir);
            Downloader.DownloadVideo(Alpha, Resolution.NoConvert);
            Downloader.DownloadVideo(Bravo, Resolution.Convert);
            Downloader.DownloadVideo(Charlie, Resolution.Audio);
            Env.Wait(() => File.Exists(Path.Combine("NotConverted", Alpha + ".mp4")) && File.Exists(Path.Combine("Converted", Bravo + ".mp4"))
                && File.Exists(Path.Combine("Audio", Charlie + ".mp4")));
            Assert.Equal(Mp4(Alpha), Env.Names("NotConverted"));
            // A Convert download also leaves its file in Audio; NotConverted must hold only Alpha.
            Assert.Contains(Bravo + ".mp4", Env.Names("Audio"));
        }

        [Fact]
        public void DownloadItem_tells_video_playlist_channel_and_user_apart()
        {
            var items = new[]
            {
                (Alpha, Mp4(Alpha)),
                (Playlist, Mp4(Alpha, Bravo)),
                (Channel, Mp4(Alpha, Bravo, Charlie)),
                ("https://www.youtube.com/user/standin", Mp4(Alpha, Bravo, Charlie)),
            };
            foreach (var (id, files) in items)
            {
                // Audio is cleared for each item so every expected set is compared on its own.
                Env.Clear("Audio");
                Downloader.DownloadItem(id, Resolution.Audio);
                Env.Wait(() => Env.Names("Audio").SequenceEqual(files));
            }
        }

        [Fact]
        public void DownloadItems_queues_each_triplet_and_skips_one_that_does_not_parse()
        {
            Env.Clear("NotConverted");
            Downloader.DownloadItems(new List<IDResolutionTypeTriplet>()
            {
                new IDResolutionTypeTriplet() { Id = "not an id!", Resolution = Resolution.NoConvert, Type = InfoType.Video },
                new IDResolutionTypeTriplet() { Id = Playlist, Resolution = Resolution.NoConvert, Type = InfoType.Playlist },
                new IDResolutionTypeTriplet() { Id = Charlie, Resolution = Resolution.NoConvert, Type = InfoType.Video },
            });
            // The id that does not parse is skipped while the others are still queued: the
            // playlist expands to Alpha and Bravo, and Charlie is added to them.
            Env.Wait(() => Env.Names("NotConverted").SequenceEqual(Mp4(Alpha, Bravo, Charlie)));
        }

        [Fact]
        public void DownloadCaptions_saves_the_caption_tracks()
        {
            string file = Path.Combine("Info", Alpha + ".en.srt");
            // File.Delete does not throw when the file is absent, so the test also runs on a fresh
            // folder.
            File.Delete(file);
            Downloader.DownloadCaptions(Alpha);
            Env.Wait(() => File.Exists(file) && File.ReadAllText(file).Contains("Hello from the stand-in"));
        }

        [Fact]
        public async Task The_info_only_calls_save_info_and_thumbnails_and_no_media()
        {
            // The "srch" files are excluded in case LocalJobsTests has written them since the last
            // clear.
            Func<string[]> info = () => Env.Names("Info").Where(n => n.EndsWith(".json") && !n.StartsWith("srch")).ToArray();
            Func<string[], string[]> json = ids => ids.Select(id => id + ".json").OrderBy(n => n).ToArray();
            Env.Clear("Info");
            await Downloader.DownloadVideoInfo(Charlie, Resolution.NoConvert);
            Assert.Equal(json(new[] { Charlie }), info());
            Assert.True(File.Exists(Path.Combine("Thumbnails", "640x480", Charlie + ".jpg")));
            Env.Clear("Info");
            await Downloader.DownloadPlaylistOnly(Playlist, Resolution.NoConvert);
            Assert.Equal(json(new[] { Alpha, Bravo }), info());
            Env.Clear("Info");
            await Downloader.DownloadChannelOnly(Channel);
            Assert.Equal(json(new[] { Alpha, Bravo, Charlie }), info());
            Env.Clear("Info");
            await Downloader.DownloadUserOnly("standin");
            Assert.Equal(json(new[] { Alpha, Bravo, Charlie }), info());
            // None of the info-only calls queued a download.
            Assert.Equal("[]", Downloader.GetQueue());
        }

        [Fact]
        public async Task A_video_the_stand_in_does_not_have_saves_nothing()
        {
            // Any exception is accepted; the point is that no info file is written for an unknown
            // id.
            await Assert.ThrowsAnyAsync<Exception>(() => Downloader.DownloadVideoInfo("zzzzzzzzzzz", Resolution.NoConvert));
            Assert.False(File.Exists(Path.Combine("Info", "zzzzzzzzzzz.json")));
        }

        [Fact]
        public async Task Search_finds_videos_playlists_and_channels_and_saves_thumbnails()
        {
            // Creating first means Delete cannot fail on a missing folder, so Search must make
            // Thumbnails again.
            Directory.CreateDirectory("Thumbnails");
            Directory.Delete("Thumbnails", true);
            List<SavedMedia> found = await Downloader.Search("clip");
            // Order matters: videos first, then the playlist, then the channel, each with
            // thumbnails at a different size.
            Assert.Equal(new[] { "Video " + Alpha, "Video " + Bravo, "Playlist " + Playlist, "Channel " + Channel }, found.Select(m => m.Kind + " " + m.Id));
            Assert.True(File.Exists(Path.Combine("Thumbnails", "640x480", Alpha + ".jpg")));
            Assert.True(File.Exists(Path.Combine("Thumbnails", "480x270", Playlist + ".jpg")));
            Assert.True(File.Exists(Path.Combine("Thumbnails", "88x88", Channel + ".jpg")));
        }

        [Fact]
        public async Task Cookies_from_cookies_txt_reach_YouTube()
        {
            await Downloader.DownloadVideoInfo(Alpha, Resolution.NoConvert);
            // YT_STANDIN_LOG names a log of the requests received; the /watch request must carry
            // TESTCOOKIE from the cookies.txt that Env wrote.
            Assert.Contains(File.ReadAllLines(Environment.GetEnvironmentVariable("YT_STANDIN_LOG")),
                l => l.StartsWith("GET www.youtube.com /watch") && l.Contains("TESTCOOKIE"));
        }
    }
}
