/*
 * Calls Downloader's local operations directly inside the working folder Env prepares. The tests
 * search saved video info files, reorder the live queue, download plain files from Env's file
 * server, combine two progress reports into one total, and check that the loaded extension can
 * cancel a start. Results are checked through files in Info and Download, the JSON from GetQueue,
 * and the counts Env keeps of served requests.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NORRANEX.Server.Functions;
using NORRANEX.Server.Models;
using Xunit;

namespace NORRANEX.Tests
{
    // The jobs that need no YouTube, through Downloader's own calls.
    public class LocalJobsTests
    {
        /// <summary>
        /// Reading Env.Port runs Env's static constructor, so the program is running before any
        /// test body.
        /// </summary>
        public LocalJobsTests() => _ = Env.Port;

        [Fact]
        public void SearchFor_finds_saved_videos_by_prefix_id_channel_and_duration()
        {
            // Writes three saved videos as Info/<id>.json with durations of 30, 600 and 90. The
            // "srch" prefix lets results ignore other videos that tests leave in Info.
            foreach (var v in new[] { ("srch0000001", "Zulu one", "UCsearch", "Search Tester", 30), ("srch0000002", "Zulu two", "UCsearch", "Search Tester", 600), ("srch0000003", "Yankee", "UCother", "Other", 90) })
                File.WriteAllText(Path.Combine("Info", v.Item1 + ".json"), JsonConvert.SerializeObject(new SavedVideo() { Id = v.Item1, Title = v.Item2, AuthorChannelId = v.Item3, AuthorTitle = v.Item4, Duration = v.Item5 }));
            // Keeps only the "srch" ids, sorted and comma-joined, so each assertion compares one
            // string.
            Func<string, string> ids = q => string.Join(",", Downloader.SearchFor(q).Select(v => v.Id).Where(id => id.StartsWith("srch")).OrderBy(id => id));
            Assert.Equal("srch0000001,srch0000002", ids("Zulu"));
            Assert.Equal("srch0000001,srch0000002,srch0000003", ids("*"));
            Assert.Equal("srch0000003", ids("v/srch0000003"));
            // "c/" matches either the author title ("Search Tester") or the channel id
            // ("UCother").
            Assert.Equal("srch0000001,srch0000002", ids("c/Search Tester"));
            Assert.Equal("srch0000003", ids("c/UCother"));
            // "0:01:00" is 60: 600 and 90 are longer and 30 is shorter; below, a plain "100"
            // leaves 30 and 90 as shorter.
            Assert.Equal("srch0000002,srch0000003", ids("longer/0:01:00"));
            Assert.Equal("srch0000001", ids("shorter/0:01:00"));
            Assert.Equal("srch0000001,srch0000003", ids("shorter/100"));
            Assert.Empty(Downloader.SearchFor("Nothing matches this"));
        }

        [Fact]
        public void ModQueue_and_ModQueue2_reorder_the_queue()
        {
            // The list returned is the live queue itself, so clearing and filling it here changes
            // what GetQueue reports.
            var queue = Downloader.GetQueueItems();
            // Held so the download loop takes nothing meanwhile.
            lock (queue)
            {
                try
                {
                    queue.Clear();
                    foreach (string id in new[] { "A", "B", "C", "D" })
                        queue.Add(new SavedVideoObject() { Video = new SavedVideo() { Id = id } });
                    Func<string> order = () => string.Concat(JsonConvert.DeserializeObject<SavedVideo[]>(Downloader.GetQueue()).Select(v => v.Id));
                    // Trace: index 2 (C) goes to the front, giving CABD; "bottom" 0 sends C to the
                    // end, giving ABDC; "up" last lifts C one place, giving ABCD; "down" 0 gives
                    // BACD; "remove" last gives BAC.
                    Downloader.ModQueue("top", "2");
                    Assert.Equal("CABD", order());
                    Downloader.ModQueue("bottom", "0");
                    Assert.Equal("ABDC", order());
                    Downloader.ModQueue("up", "last");
                    Assert.Equal("ABCD", order());
                    Downloader.ModQueue("down", "0");
                    Assert.Equal("BACD", order());
                    Downloader.ModQueue("remove", "last");
                    Assert.Equal("BAC", order());
                    // A number as the action moves item 0 (B) to the third place, so BAC becomes
                    // ACB.
                    Downloader.ModQueue("3", "0");
                    Assert.Equal("ACB", order());
                    // ModQueue2 finds the item by Id instead of by index; an Id that is absent
                    // ("Z") leaves the order unchanged.
                    Downloader.ModQueue2("top", "C");
                    Assert.Equal("CAB", order());
                    Downloader.ModQueue2("down", "A");
                    Assert.Equal("CBA", order());
                    Downloader.ModQueue2("remove", "Z");
                    Assert.Equal("CBA", order());
                }
                finally
                {
                    // Clearing in finally leaves the queue empty for later tests, one of which
                    // expects GetQueue to be "[]".
                    queue.Clear();
                }
            }
        }

        [Fact]
        public void DownloadFile_saves_under_a_free_name()
        {
            // Emptying Download makes "report.txt" free, so the second download must take "report
            // (2).txt".
            Env.Clear("Download");
            Downloader.DownloadFile(Env.FileUrl("report.txt"));
            Env.Wait(() => File.Exists(Path.Combine("Download", "report.txt")));
            Downloader.DownloadFile(Env.FileUrl("report.txt"));
            Env.Wait(() => File.Exists(Path.Combine("Download", "report (2).txt")));
            // The file server answers "content of " + name, so the copy carries the original
            // name's content.
            Assert.Equal("content of report.txt", File.ReadAllText(Path.Combine("Download", "report (2).txt")));
        }

        class Total : IProgress<double>
        {
            public double Last;
            public void Report(double value) => Last = value;
        }

        [Fact]
        public void ProgressTwo_weights_the_total_by_bytes()
        {
            var total = new Total();
            // Weights are 300 and 100: a full video gives 300/400 = 0.75, and half the audio adds
            // 50/400, giving 0.875. Wait polls because the total may be reported a little later.
            var p = new ProgressTwo(300, 100, total);
            ((IProgress<double>)p.Video).Report(1);
            Env.Wait(() => total.Last == 0.75, 5);
            ((IProgress<double>)p.Audio).Report(0.5);
            Env.Wait(() => total.Last == 0.875, 5);
        }

        [Fact]
        public void An_extension_is_told_of_a_start_and_can_cancel_it()
        {
            string url = Env.FileUrl("cancel.txt");
            Downloader.DownloadFile(url);
            Env.Wait(() => File.Exists("extension.log") && File.ReadAllText("extension.log").Contains("start " + url));
            Downloader.DownloadFile(Env.FileUrl("after-cancel.txt"));
            // Waiting for the next download gives the cancelled one time to be handled before the
            // checks below.
            Env.Wait(() => File.Exists(Path.Combine("Download", "after-cancel.txt")));
            // Zero requests shows the cancel took effect before the file was ever fetched.
            Assert.Equal(0, Env.Requests("cancel.txt"));
            Assert.False(File.Exists(Path.Combine("Download", "cancel.txt")));
        }
    }
}
