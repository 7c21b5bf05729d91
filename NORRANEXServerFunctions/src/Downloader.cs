/*
 * Runs a download service: it registers HTTP routes and records them in a catalogue, and it keeps
 * a two-stage queue. Requests for videos, playlists, channels, users, captions or plain URLs go
 * into infoQueue. ListenForQueueItem resolves each one through DownloadData and can push the
 * resulting SavedVideoObject entries onto Queue. DownloadThread then takes Queue entries one at a
 * time and streams them to disk, appending to partial files so that an interrupted job can resume.
 * The pieces share state through the static DL instance, the P progress object, the replaceable
 * cancelSrc and RedownloadIt, and they lock on infoQueue and on Queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CookiesTxt;
using Dasync.Collections;
using Newtonsoft.Json;
using SimpleHttp;
using NORRANEX.Server.Models;
using YoutubeExplode;
using YoutubeExplode.Channels;
using YoutubeExplode.Common;
using YoutubeExplode.Exceptions;
using YoutubeExplode.Playlists;
using YoutubeExplode.Search;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.ClosedCaptions;
using YoutubeExplode.Videos.Streams;

namespace NORRANEX.Server.Functions
{
    /// <summary>
    /// Static members reach the one shared instance, DL, which owns both queues, the cancellation
    /// source, the YoutubeClient and the progress reporter.
    /// </summary>
    public class Downloader
    {
        /// <summary>
        /// CreateYoutubeClient assigns this each time it runs, so it holds the client behind the
        /// most recently built YoutubeClient and carries the cookies loaded at that moment. File
        /// downloads and HTTP thumbnail fetches use it directly.
        /// </summary>
        private static HttpClient Http;
        /// <summary>
        /// Each of the three stream download methods fetches its manifest through this public
        /// delegate rather than calling the client itself, so assigning another function changes
        /// how every manifest is obtained.
        /// </summary>
        public static Func<YoutubeClient, VideoId, Task<StreamManifest>> GetManifest = (ytc, Id) => ytc.Videos.Streams.GetManifestAsync(Id).AsTask();
        /// <summary>
        /// Keyed by group name. Each entry holds the HTML-encoded path, the HTML-formatted
        /// description and the HTTP method, and RouteAdd fills it.
        /// </summary>
        public static Dictionary<string, List<(string uri, string description, string method)>> Endpoints = new Dictionary<string, List<(string uri, string description, string method)>>();
        /// <summary>
        /// Wraps a replaceable item together with the factory that made it. A used-up value, such
        /// as a cancelled token source, can be swapped for a fresh one while callers keep the same
        /// wrapper reference to lock on.
        /// </summary>
        public class Lockable<T>
        {
            Func<T> _recreate;
            public Lockable(Func<T> recreate)
            {
                _recreate = recreate;
                // The factory runs once here, so Item already holds a real value before any caller
                // reads it.
                Item = recreate();
            }
            public void Recreate()
            {
                // Replaces Item with a new factory result without disposing the old one. Every
                // shown caller disposes cancelSrc.Item just before calling this.
                Item = _recreate();
            }
            public T Item { get; set; }
            public void Change(T item)
            {
                Item = item;
            }

            /// <summary>
            /// Lets a Lockable&lt;T&gt; be used wherever a T is expected, and yields whatever Item
            /// holds at the moment of conversion.
            /// </summary>
            public static implicit operator T(Lockable<T> item)
            {
                return item.Item;
            }
        }
        /// <summary>
        /// When true, a cancelled job is retried with a token from the recreated source instead of
        /// being abandoned. DownloadItem also puts the entry back at the head of Queue.
        /// </summary>
        public static bool RedownloadIt = false;
        /// <summary>
        /// Splits on '\n' only, so any '\r' from CRLF text stays on its line. Each line is prefixed
        /// with four &amp;nbsp; and followed by &lt;br&gt;, so "a\nb" becomes two indented lines.
        /// The text itself is not HTML-encoded, unlike the path.
        /// </summary>
        static string HandleDescription(string desc)
        {
            StringBuilder sb = new StringBuilder();
            foreach(string i in desc.Split('\n'))
            {
                sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;" + i + "<br>");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Records the route in Endpoints under its group before registering it with Route, so the
        /// catalogue and the router get the same path and method. Only the catalogue copy of the
        /// path is HTML-encoded.
        /// </summary>
        public static void RouteAdd(string path, string group, string description, HttpActionAsync act, string method = "GET")
        {
            Endpoints.AddToList(group, (WebUtility.HtmlEncode(path), HandleDescription(description), method));
            Route.Add(path, act, method);
        }
        /// <summary>
        /// Same as the overload above, but for synchronous HttpAction handlers.
        /// </summary>
        public static void RouteAdd(string path, string group, string description, HttpAction act, string method = "GET")
        {
            Endpoints.AddToList(group, (WebUtility.HtmlEncode(path), HandleDescription(description), method));
            Route.Add(path, act, method);
        }
        public static List<SavedVideo> SearchFor(string str)
        {
            Func<SavedVideo, bool> check = (e) =>
            {
                if (string.IsNullOrWhiteSpace(str)) return true;
                else if (str == "*") return true;
                else if (str.StartsWith("v/", StringComparison.Ordinal))
                {
                    // "v/abc" compares "abc" with the Id by ordinal string equality, so there is
                    // no partial or case-insensitive match.
                    return str.Substring(2) == e.Id;
                }
                else if (str.StartsWith("c/", StringComparison.Ordinal))
                {
                    string s = str.Substring(2);
                    return s == e.AuthorChannelId || s == e.AuthorTitle;
                }
                else if (str.StartsWith("longer/", StringComparison.Ordinal))
                {
                    string tm = str.Substring(7);
                    // Requiring ':' stops a bare number from parsing as days, since TimeSpan reads
                    // "90" as 90 days. "1:30" parses as 1 hour 30 minutes, which is 5400 seconds,
                    // so "longer/1:30" keeps videos whose Duration exceeds 5400.
                    if (tm.Contains(':') && TimeSpan.TryParse(tm, out var res))
                    {
                        return e.Duration > res.TotalSeconds;
                    }
                    else
                    {
                        // A plain number is taken as seconds, so "longer/90" keeps Duration > 90.
                        // If tm is neither form, this branch returns nothing, and control falls
                        // through to the title-prefix test with the whole query string.
                        if (long.TryParse(tm, out var ln))
                            return e.Duration > ln;
                    }
                }
                if (str.StartsWith("shorter/", StringComparison.Ordinal))
                {
                    string tm = str.Substring(8);
                    if (tm.Contains(':') && TimeSpan.TryParse(tm, out var res))
                    {
                        return e.Duration < res.TotalSeconds;
                    }
                    else
                    {
                        // Unlike the longer/ branch, an unparsable value here returns false, so
                        // "shorter/abc" matches nothing.
                        return long.TryParse(tm, out var ln) && e.Duration < ln;
                    }
                }
                // The length guard is needed because Remove(n) throws when the title is shorter
                // than n. For example, the title "Hello world" with the query "Hello" truncates to
                // "Hello" and matches.
                if (e.Title.Length < str.Length) return false;
                else return e.Title.Remove(str.Length) == str;
            };
            List<SavedVideo> videos = new List<SavedVideo>();
            string[] files = Directory.GetFiles("Info", "*.json");
            foreach (string file in files)
            {
                // Deserialization runs with no per-file error handling. If any one file throws,
                // the exception leaves SearchFor and no list is returned.
                SavedVideo video = JsonConvert.DeserializeObject<SavedVideo>(File.ReadAllText(file));
                if (check(video)) videos.Add(video);
            }
            return videos;
        }

        /// <summary>
        /// The single progress object that the download methods update (Length, Progress,
        /// ProgressRaw, Saved) and that GetProgress hands out. Every job overwrites it, so it
        /// describes only the current download.
        /// </summary>
        private static VideoDownloadProgress P = new VideoDownloadProgress();
        /// <summary>
        /// Counts SendProgress calls since the last one that was forwarded.
        /// </summary>
        static int WAITS = 0;
        /// <summary>
        /// Creating the instance here runs the instance field initializers, including ytc, whose
        /// initializer assigns the static Http. File and thumbnail downloads depend on that.
        /// </summary>
        public static Downloader DL = new Downloader();
        /// <summary>
        /// Creates the working folders relative to the current directory. CreateDirectory does
        /// nothing for folders that already exist, so a second construction raises no error.
        /// </summary>
        public Downloader()
        {
            foreach (string dir in new[] { "Info", "Converted", "NotConverted", "Audio", "Download" }) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Builds a fresh handler. When config/cookies.txt exists, it is parsed by the CookiesTxt
        /// Parser into the handler's cookie container, so YoutubeClient requests carry those
        /// cookies. Each call also overwrites the static Http, so the newest client is the one that
        /// file and thumbnail downloads share.
        /// </summary>
        public static YoutubeClient CreateYoutubeClient()
        {
            var handler = new HttpClientHandler();
            Directory.CreateDirectory("config");
            if (File.Exists(Path.Combine("config", "cookies.txt")))
            {
                string cfilepath = Path.Combine("config", "cookies.txt");
                CookieCollection cookies = Parser.ParseFileAsCookieCollection(cfilepath);
                handler.CookieContainer.Add(cookies);
            }
            Http = new HttpClient(handler);
            return new YoutubeClient(Http);
        }
        /// <summary>
        /// Built once for each Downloader instance; GetClient returns DL's client.
        /// </summary>
        internal YoutubeClient ytc = CreateYoutubeClient();
        public static YoutubeClient GetClient() => DL.ytc;
        public static VideoDownloadProgress GetProgress()
        {
            return P;
        }
        const int NUM_WAITS = 5;
        /// <summary>
        /// Forwards only every sixth call. WAITS counts 1 to 5 and returns; the sixth call resets
        /// it to 0 and calls ApiLoader.SetProgress. Over calls 1 to 12, only calls 6 and 12 reach
        /// ApiLoader.
        /// </summary>
        public static void SendProgress(double p)
        {
            WAITS++;
            if (WAITS <= NUM_WAITS) return;
            else WAITS = 0;
            ApiLoader.SetProgress(p);
        }
        /// <summary>
        /// Serializes under the Queue lock, so no concurrent insert or removal can change the list
        /// while Select enumerates it. Only the Video part of each entry is sent.
        /// </summary>
        public static string GetQueue()
        {
            string res;
            lock (DL.Queue)
            {
                // IEnumerable to native array actually works!
                res = JsonConvert.SerializeObject(DL.Queue.Select(o => o.Video));
            }
            return res;
        }
        /// <summary>
        /// Worker loop for infoQueue. It takes index 0 under the lock and then resolves it outside
        /// the lock. Producers also insert at index 0, so the most recently added request is
        /// resolved first. Objects from items flagged DownloadActualDataAfterwards are pushed onto
        /// Queue. Exceptions are written to the console and the loop keeps going.
        /// </summary>
        public async Task ListenForQueueItem()
        {
            while (true)
            {
                bool got = false;
                InfomationQueueItem item;
                lock (infoQueue)
                {
                    // The check and the removal happen in the same lock, so two listeners can
                    // never take the same item.
                    got = infoQueue.Count > 0;
                    if (got)
                    {
                        item = infoQueue[0];
                        infoQueue.RemoveAt(0);
                    }
                    else item = null;
                }
                if (got)
                {
                    try
                    {
                        // DownloadData is awaited outside the lock, so a slow network lookup does
                        // not stop other threads from adding to infoQueue.
                        SavedVideoObject[] objs = await item.DownloadData();
                        if (item.DownloadActualDataAfterwards)
                            _DownloadVideos(objs);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }

        }
        /// <summary>
        /// Same moves as ModQueue, but the entry is found by its video id instead of by position.
        /// An id that is not in the queue returns without changing anything.
        /// </summary>
        public static void ModQueue2(string mvto, string index)
        {
            try
            {
                lock (Downloader.DL.Queue)
                {
                    int act = -1;
                    for (int i = 0; i < Downloader.DL.Queue.Count; i++)
                    {
                        if (Downloader.DL.Queue[i].Video.Id == index)
                        {
                            act = i;
                            break;
                        }
                    }
                    // The return happens inside the lock statement, which still releases the lock.
                    if (act < 0) return;
                    if (mvto == "top")
                    {
                        SavedVideoObject o = Downloader.DL.Queue[act];
                        Downloader.DL.Queue.Remove(o);
                        Downloader.DL.Queue.Insert(0, o);
                    }
                    else if (mvto == "bottom")
                    {
                        SavedVideoObject o = Downloader.DL.Queue[act];
                        Downloader.DL.Queue.Remove(o);
                        Downloader.DL.Queue.Add(o);
                    }
                    else if (mvto == "remove")
                    {
                        SavedVideoObject o = Downloader.DL.Queue[act];
                        Downloader.DL.Queue.Remove(o);
                    }
                    else if (mvto == "up")
                    {
                        // "up" on the first entry and "down" on the last entry leave the queue as
                        // it is.
                        if (act > 0)
                        {
                            SavedVideoObject o = Downloader.DL.Queue[act];
                            Downloader.DL.Queue.Remove(o);
                            Downloader.DL.Queue.Insert(act - 1, o);
                        }
                    }
                    else if (mvto == "down")
                    {
                        if (act < Downloader.DL.Queue.Count - 1)
                        {
                            SavedVideoObject o = Downloader.DL.Queue[act];
                            Downloader.DL.Queue.Remove(o);
                            Downloader.DL.Queue.Insert(act + 1, o);
                        }
                    }
                    else
                    {
                        // A numeric mvto is the position before which the entry should land,
                        // counted in the list before removal. Moving forward subtracts one because
                        // removal shifts later entries left. With [A,B,C,D], moving A to 3 gives
                        // [B,C,A,D]; moving D to 1 gives [A,D,B,C].
                        if (int.TryParse(mvto, out var res))
                        {
                            // Clamping to Count, not Count-1, allows a move to the very end.
                            // Moving A to 4 in [A,B,C,D] inserts it at index 3 of [B,C,D], which
                            // gives [B,C,D,A].
                            res = Math.Clamp(res, 0, Downloader.DL.Queue.Count);
                            SavedVideoObject o = Downloader.DL.Queue[act];
                            Downloader.DL.Queue.Remove(o);
                            if (res > act)
                            {
                                Downloader.DL.Queue.Insert(res - 1, o);
                            }
                            else
                                Downloader.DL.Queue.Insert(res, o);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Position-based reordering. index is "last" or a number; text that is not a number falls
        /// back to 0, and a number past the end is pulled back to the last index. mvto accepts the
        /// same words and numeric targets as ModQueue2.
        /// </summary>
        public static void ModQueue(string mvto, string index)
        {
            try
            {
                lock (Downloader.DL.Queue)
                {
                    int act = 0;
                    if (index == "last")
                        act = Downloader.DL.Queue.Count - 1;
                    else
                    {
                        if (!int.TryParse(index, out act)) act = 0;
                    }
                    // Negative numbers are not clamped here. On an empty queue, act becomes -1,
                    // and for top, bottom, remove or a numeric target the indexer throws. The
                    // catch only logs it, so the queue stays unchanged.
                    if (act >= Downloader.DL.Queue.Count) act = Downloader.DL.Queue.Count - 1;
                    if (mvto == "top")
                    {
                        SavedVideoObject o = Downloader.DL.Queue[act];
                        Downloader.DL.Queue.Remove(o);
                        Downloader.DL.Queue.Insert(0, o);
                    }
                    else if (mvto == "bottom")
                    {
                        SavedVideoObject o = Downloader.DL.Queue[act];
                        Downloader.DL.Queue.Remove(o);
                        Downloader.DL.Queue.Add(o);
                    }
                    else if (mvto == "remove")
                    {
                        SavedVideoObject o = Downloader.DL.Queue[act];
                        Downloader.DL.Queue.Remove(o);
                    }
                    else if (mvto == "up")
                    {
                        if (act > 0)
                        {
                            SavedVideoObject o = Downloader.DL.Queue[act];
                            Downloader.DL.Queue.Remove(o);
                            Downloader.DL.Queue.Insert(act - 1, o);
                        }
                    }
                    else if (mvto == "down")
                    {
                        if (act < Downloader.DL.Queue.Count - 1)
                        {
                            SavedVideoObject o = Downloader.DL.Queue[act];
                            Downloader.DL.Queue.Remove(o);
                            Downloader.DL.Queue.Insert(act + 1, o);
                        }
                    }
                    else
                    {
                        if (int.TryParse(mvto, out var res))
                        {
                            res = Math.Clamp(res, 0, Downloader.DL.Queue.Count);
                            SavedVideoObject o = Downloader.DL.Queue[act];
                            Downloader.DL.Queue.Remove(o);
                            if (res > act)
                            {
                                Downloader.DL.Queue.Insert(res - 1, o);
                            }
                            else
                                Downloader.DL.Queue.Insert(res, o);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Resolves the channel's information right away in the caller instead of queuing it. The
        /// returned objects are discarded, so nothing is added to Queue. An id that
        /// ChannelId.TryParse rejects does nothing.
        /// </summary>
        public static async Task DownloadChannelOnly(string id)
        {
            if (ChannelId.TryParse(id) is ChannelId cid)
            {
                InfomationQueueItem item = new InfomationQueueItem(cid, Resolution.NoConvert, false);
                await item.DownloadData();
            }
        }
        /// <summary>
        /// Converts each triplet with ToInfomationQueueItem(true) and drops null results. All items
        /// are inserted at the front in one lock, which keeps their order: [X,Y] onto the old list
        /// gives [X,Y,...], and X is resolved first.
        /// </summary>
        public static void DownloadItems(List<IDResolutionTypeTriplet> id)
        {
            List<InfomationQueueItem> items = new List<InfomationQueueItem>();
            foreach (IDResolutionTypeTriplet i in id)
            {
                InfomationQueueItem item = i.ToInfomationQueueItem(true);
                if (item != null)
                    items.Add(item);

            }
            if (items.Count > 0)
                lock (DL.infoQueue) { DL.infoQueue.InsertRange(0, items); }
        }
        /// <summary>
        /// User-name counterpart of DownloadChannelOnly: the lookup is awaited in the caller and
        /// its result is discarded.
        /// </summary>
        public static async Task DownloadUserOnly(string id)
        {
            if (UserName.TryParse(id) is UserName uid)
            {
                InfomationQueueItem item = new InfomationQueueItem(uid, Resolution.NoConvert, false);
                await item.DownloadData();
            }
        }
        /// <summary>
        /// Pending lookups. Every shown access locks on this list, with insertion at index 0 and
        /// removal from index 0, so the newest request is taken first.
        /// </summary>
        public List<InfomationQueueItem> infoQueue = new List<InfomationQueueItem>();
        /// <summary>
        /// Inserting each object at index 0 in turn reverses the batch at the head. [a,b,c] onto
        /// [Q] gives [c,b,a,Q], so DownloadItem fetches c first.
        /// </summary>
        private void _DownloadVideos(SavedVideoObject[] items)
        {
            lock (Queue)
            {
                foreach (SavedVideoObject item in items)
                {
                    Queue.Insert(0, item);
                }
            }
        }
        /// <summary>
        /// True when the path is missing or empty, meaning the finished file still has to be
        /// produced. A non-empty finished file makes the download methods skip the whole job.
        /// </summary>
        public bool Continue(string v)
        {
            if (File.Exists(v))
            {
                using (FileStream fs = File.OpenRead(v))
                    return fs.Length == 0;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Step function for a while loop that looks for an unused name. The first call (i == 1)
        /// only tests nameSrc and leaves nameDest unchanged. Later calls build "name (i).ext" in
        /// the same folder. If a.zip and a (2).zip exist, the loop stops with nameDest set to a
        /// (3).zip.
        /// </summary>
        public bool FileExists(string nameSrc, ref string nameDest, ref int i)
        {
            if (i == 1)
            {
                i++;
                return File.Exists(nameSrc);
            }
            nameDest = Path.Combine(Path.GetDirectoryName(nameSrc), string.Format("{0} ({1}){2}", Path.GetFileNameWithoutExtension(nameSrc), i, Path.GetExtension(nameSrc)));
            i++;
            return File.Exists(nameDest);
        }
        /// <summary>
        /// Downloads the best video-only stream and the highest-bitrate audio-only stream
        /// separately, appending each to a partial file so an interrupted run resumes from the
        /// bytes on disk. It then passes both to ffmpeg.mux into Converted/conv.mkv and renames the
        /// result to Converted/&lt;id&gt;.mp4. The audio step is skipped when Audio/&lt;id&gt;.mp4
        /// already has content, so an earlier audio-only download is reused.
        /// </summary>
        async Task DownloadHDVideo(SavedVideoObject v, CancellationToken token)
        {
            // This video-only partial keeps its .bkp name after muxing; it is neither renamed nor
            // deleted here.
            string mypath = Path.Combine("Converted", v.Video.Id + "-vidonly.bkp");
            string mypathaudio = Path.Combine("Audio", v.Video.Id + "incomplete.mp4");
            string mypathCompleteAudio = Path.Combine("Audio", v.Video.Id + ".mp4");
            string mypathComplete = Path.Combine("Converted", v.Video.Id + ".mp4");
            string mypathIncompleteConverting = Path.Combine("Converted", "conv.mkv");
            if (Continue(mypathComplete))
            {
                StreamManifest manifest = await GetManifest(ytc, v.Video.Id);
                var audiostrm = manifest.GetAudioOnlyStreams().GetWithHighestBitrate();
                var videostrm = manifest
                .GetVideoOnlyStreams()
                .GetWithHighestVideoQuality();
                // P.Length holds the combined byte size of both streams. ProgressTwo receives both
                // sizes and DownloadP, and each half reports its own 0..1 fraction through
                // progress.Video or progress.Audio.
                P.Length = videostrm.Size.Bytes + audiostrm.Size.Bytes;
                var progress = new ProgressTwo(videostrm.Size.Bytes, audiostrm.Size.Bytes, DownloadP);
                long pos = 0;
                long len = 0;
                // OpenOrCreate does not truncate, so bytes from an earlier run stay, and their
                // count becomes the resume offset.
                using (FileStream destinationStream = File.Open(mypath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    using (var videoStream = await ytc.Videos.Streams.GetAsync(videostrm, token))
                    {
                        // This cancellation block repeats after every await below. The spent
                        // source is disposed and recreated so the next job gets a live token. With
                        // RedownloadIt, the streams are closed and the method restarts with the
                        // new token, resuming from the partial file. Otherwise the job ends,
                        // leaving the partial file in place.
                        if (token.IsCancellationRequested)
                        {
                            cancelSrc.Item.Dispose();
                            cancelSrc.Recreate();
                            if (RedownloadIt)
                            {
                                videoStream.Dispose();
                                destinationStream.Dispose();
                                lock (cancelSrc)
                                {
                                    // The new token is read under the same wrapper lock that other
                                    // users of cancelSrc take.
                                    token = cancelSrc.Item.Token;
                                }
                                await DownloadHDVideo(v, token);
                            }
                            return;
                        }
                        len = videoStream.Length;
                        pos = destinationStream.Length;
                        // A partial file that is already as long as the remote stream is reported
                        // complete before the copy loop starts.
                        if (pos >= len)
                        {
                            progress.Video.Report(1);
                        }
                        // Both streams move to the end of the partial file, so copying continues
                        // where it stopped. With 1,000,000 of 5,000,000 bytes on disk, reading
                        // resumes at byte 1,000,000, and the first report is about
                        // (1,000,000+4096)/5,000,000 ≈ 0.2008.
                        videoStream.Seek(destinationStream.Length, SeekOrigin.Begin);
                        destinationStream.Seek(destinationStream.Length, SeekOrigin.Begin);
                        byte[] buffer = new byte[4096];
                        int read = 0;
                        do
                        {
                            read = await videoStream.ReadAsync(buffer, 0, buffer.Length, token);
                            // A termination request ends the job right after the read, without
                            // writing that chunk, and leaves the partial file to be resumed later.
                            if (ApiLoader.StartTermination) return;
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    videoStream.Dispose();
                                    destinationStream.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadHDVideo(v, token);
                                }
                                return;
                            }
                            await destinationStream.WriteAsync(buffer, 0, read, token);
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    videoStream.Dispose();
                                    destinationStream.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadHDVideo(v, token);
                                }
                                return;
                            }
                            pos += read;
                            // The last pass reads 0 bytes, writes nothing, reports the same
                            // fraction again and ends the loop.
                            progress.Video.Report((double)pos / len);
                        } while (read > 0);
                    }
                }
                progress.Video.Report(1);
                if (Continue(mypathCompleteAudio))
                {
                    len = 0;
                    pos = 0;
                    using (FileStream destinationStreama = File.Open(mypathaudio, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    using (Stream audiostm = await ytc.Videos.Streams.GetAsync(audiostrm, token))
                    {
                        if (token.IsCancellationRequested)
                        {
                            cancelSrc.Item.Dispose();
                            cancelSrc.Recreate();
                            if (RedownloadIt)
                            {
                                audiostm.Dispose();
                                destinationStreama.Dispose();
                                lock (cancelSrc)
                                {
                                    token = cancelSrc.Item.Token;
                                }
                                await DownloadHDVideo(v, token);
                            }
                            return;
                        }
                        // Here pos holds the remote length and len holds the bytes on disk, the
                        // reverse of the video part. The ratio len/pos below is therefore still
                        // the completed fraction.
                        pos = audiostm.Length;
                        len = destinationStreama.Length;
                        if (len >= pos)
                        {
                            progress.Audio.Report(1);
                        }
                        audiostm.Seek(destinationStreama.Length, SeekOrigin.Begin);
                        destinationStreama.Seek(destinationStreama.Length, SeekOrigin.Begin);
                        byte[] buffer = new byte[4096];
                        int reada = 0;
                        do
                        {
                            reada = await audiostm.ReadAsync(buffer, 0, buffer.Length, token);
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    audiostm.Dispose();
                                    destinationStreama.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadHDVideo(v, token);
                                }
                                return;
                            }
                            await destinationStreama.WriteAsync(buffer, 0, reada, token);
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    audiostm.Dispose();
                                    destinationStreama.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadHDVideo(v, token);
                                }
                                return;
                            }
                            len += reada;
                            progress.Audio.Report((double)len / pos);

                        } while (reada > 0);
                    }
                    // Only a fully copied audio part gets its final name, which is what lets a
                    // later Continue check skip it.
                    File.Move(mypathaudio, mypathCompleteAudio);
                }
                progress.Video.Report(1);
                // Muxing writes to the fixed file Converted/conv.mkv, which every HD job shares,
                // and the result is renamed afterwards. Converted/<id>.mp4 therefore appears only
                // after ffmpeg.mux has returned.
                ffmpeg.mux(mypath, mypathCompleteAudio, mypathIncompleteConverting);
                File.Move(mypathIncompleteConverting, mypathComplete);
            }
        }
        /// <summary>
        /// Single-file variant. It downloads the highest-quality muxed stream (video with audio)
        /// into NotConverted/&lt;id&gt;incomplete.mp4, resuming from its length, and renames it to
        /// NotConverted/&lt;id&gt;.mp4 once the copy loop finishes. There is no ffmpeg step.
        /// </summary>
        async Task DownloadSDVideo(SavedVideoObject v, CancellationToken token)
        {
            string mypath = Path.Combine("NotConverted", v.Video.Id + "incomplete.mp4");
            string mypathComplete = Path.Combine("NotConverted", v.Video.Id + ".mp4");
            if (Continue(mypathComplete))
            {
                StreamManifest manifest = await GetManifest(ytc, v.Video.Id);
                IVideoStreamInfo videostrm = manifest.GetMuxedStreams().GetWithHighestVideoQuality();
                // P.Length is this stream's size, and fractions go straight to DownloadP because
                // only one stream is involved.
                P.Length = videostrm.Size.Bytes;
                using (FileStream destinationStream = File.Open(mypath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    long pos = 0;
                    long len = 0;
                    using (var videoStream = await ytc.Videos.Streams.GetAsync(videostrm, token))
                    {
                        if (token.IsCancellationRequested)
                        {
                            cancelSrc.Item.Dispose();
                            cancelSrc.Recreate();
                            if (RedownloadIt)
                            {
                                videoStream.Dispose();
                                destinationStream.Dispose();
                                lock (cancelSrc)
                                {
                                    token = cancelSrc.Item.Token;
                                }
                                await DownloadSDVideo(v, token);
                            }
                            return;
                        }
                        len = videoStream.Length;
                        pos = destinationStream.Length;
                        if (pos >= len)
                        {
                            DownloadP.Report(1);
                        }
                        videoStream.Seek(destinationStream.Length, SeekOrigin.Begin);
                        destinationStream.Seek(destinationStream.Length, SeekOrigin.Begin);
                        byte[] buffer = new byte[4096];
                        int read = 0;
                        // Download video (with audio)
                        do
                        {
                            read = await videoStream.ReadAsync(buffer, 0, buffer.Length, token);
                            if (ApiLoader.StartTermination) return;
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    videoStream.Dispose();
                                    destinationStream.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadSDVideo(v, token);
                                }
                                return;
                            }
                            await destinationStream.WriteAsync(buffer, 0, read, token);
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    videoStream.Dispose();
                                    destinationStream.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadSDVideo(v, token);
                                }
                                return;
                            }
                            pos += read;
                            DownloadP.Report((double)pos / len);
                        } while (read > 0);
                    }
                }
                // Early returns for cancellation or termination skip this rename, so the
                // incomplete file remains for the next attempt. A retried call performs its own
                // rename.
                File.Move(mypath, mypathComplete);
            }
        }
        /// <summary>
        /// Same flow as DownloadSDVideo for the highest-bitrate audio-only stream. It writes to the
        /// same Audio/&lt;id&gt;incomplete.mp4 and Audio/&lt;id&gt;.mp4 paths that DownloadHDVideo
        /// uses, so each method can resume or reuse the other's audio file.
        /// </summary>
        async Task DownloadAudio(SavedVideoObject v, CancellationToken token)
        {
            string mypath = Path.Combine("Audio", v.Video.Id + "incomplete.mp4");
            string mypathComplete = Path.Combine("Audio", v.Video.Id + ".mp4");
            if (Continue(mypathComplete))
            {
                StreamManifest manifest = await GetManifest(ytc, v.Video.Id);
                IStreamInfo audiostrm = manifest.GetAudioOnlyStreams().GetWithHighestBitrate();
                P.Length = audiostrm.Size.Bytes;
                using (FileStream destinationStream = File.Open(mypath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    long pos = 0;
                    long len = 0;
                    using (var audiostm = await ytc.Videos.Streams.GetAsync(audiostrm, token))
                    {
                        if (token.IsCancellationRequested)
                        {
                            cancelSrc.Item.Dispose();
                            cancelSrc.Recreate();
                            if (RedownloadIt)
                            {
                                audiostm.Dispose();
                                destinationStream.Dispose();
                                lock (cancelSrc)
                                {
                                    token = cancelSrc.Item.Token;
                                }
                                await DownloadAudio(v, token);
                            }
                            return;
                        }
                        len = audiostm.Length;
                        pos = destinationStream.Length;
                        if (pos >= len)
                        {
                            DownloadP.Report(1);
                        }
                        audiostm.Seek(destinationStream.Length, SeekOrigin.Begin);
                        destinationStream.Seek(destinationStream.Length, SeekOrigin.Begin);
                        byte[] buffer = new byte[4096];
                        int read = 0;
                        do
                        {
                            read = await audiostm.ReadAsync(buffer, 0, buffer.Length, token);
                            if (ApiLoader.StartTermination) return;
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    audiostm.Dispose();
                                    destinationStream.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadAudio(v, token);
                                }
                                return;
                            }
                            await destinationStream.WriteAsync(buffer, 0, read, token);
                            if (token.IsCancellationRequested)
                            {
                                cancelSrc.Item.Dispose();
                                cancelSrc.Recreate();
                                if (RedownloadIt)
                                {
                                    audiostm.Dispose();
                                    destinationStream.Dispose();
                                    lock (cancelSrc)
                                    {
                                        token = cancelSrc.Item.Token;
                                    }
                                    await DownloadAudio(v, token);
                                }
                                return;
                            }
                            pos += read;
                            DownloadP.Report((double)pos / len);
                        } while (read > 0);
                    }
                }
                File.Move(mypath, mypathComplete);
            }
        }
        /// <summary>
        /// Reduces a name taken from a header or URL to a bare file name. It strips surrounding
        /// quotes, keeps only the text after the last / or \, and falls back to file.bin for empty,
        /// ".", ".." or names with invalid characters. "\"../x/report.pdf\"" becomes report.pdf,
        /// and "dir/" becomes empty and then file.bin.
        /// </summary>
        private static string LocalFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "file.bin";
            name = name.Trim('"');
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "file.bin";
            return name;
        }
        /// <summary>
        /// For regular files, Video.Id holds the absolute URL. The method sends a GET through the
        /// shared Http and takes the name from Content-Disposition, or else from the last URL path
        /// segment. It cleans the name with LocalFileName, finds an unused name under Download and
        /// streams the body there. It does not resume: a retry makes a new request and writes a new
        /// numbered file.
        /// </summary>
        async Task DownloadFileAsync(SavedVideoObject v, CancellationToken token)
        {
            // GetAsync without a completion option reads the whole response body before returning.
            // The copy loop below therefore reads from memory, and its progress covers only the
            // write to disk.
            var request = await Http.GetAsync(v.Video.Id, token);
            if (token.IsCancellationRequested)
            {
                cancelSrc.Item.Dispose();
                cancelSrc.Recreate();
                if (RedownloadIt)
                {
                    lock (cancelSrc)
                    {
                        token = cancelSrc.Item.Token;
                    }
                    await DownloadFileAsync(v, token);
                }
                return;
            }
            long? contentLength = request.Content.Headers.ContentLength;
            Uri u = new Uri(v.Video.Id);
            string path = u.AbsolutePath;
            string fileName = "file.bin";
            if (path.Contains("/"))
                fileName = path.Substring(path.LastIndexOf('/') + 1);
            // ContentDisposition.FileName can return the name still quoted, or null when only
            // filename* is given. LocalFileName removes the quotes and maps null to file.bin.
            if (request.Content.Headers.Contains("Content-Disposition"))
            {
                fileName = request.Content.Headers.ContentDisposition.FileName;
            }
            fileName = LocalFileName(fileName);
            int i = 1;
            // The title is set to the bare name before the folder is prepended, so progress shows
            // only the file name.
            P.Saved.Title = fileName;
            fileName = Path.Combine("Download", fileName);
            string dest = fileName;
            while (FileExists(fileName, ref dest, ref i)) ;
            // Without a positive Content-Length, Len2 stays at long.MaxValue, and the reported
            // fraction stays near zero until the final Report(1). For example, 10 MB divided by
            // long.MaxValue is about 1e-12.
            long Len2 = long.MaxValue;
            if (contentLength != null && contentLength.Value > 0)
            {
                Len2 = contentLength.Value;
            }
            P.Length = Len2;
            // Download the file
            long Pos = 0;
            var buffer = new byte[4096];
            var Cycles = 0;
            // Cycles must exceed 1, so progress goes out on every second chunk: after chunks 2, 4,
            // 6 and so on.
            const int CYCLES_BETWEEN_REPORT = 1;
            using (var srcFile = await request.Content.ReadAsStreamAsync())
            using (var destFile = File.Create(dest))
            {
                while (true)
                {
                    var read = await srcFile.ReadAsync(buffer, 0, buffer.Length, token);
                    if (token.IsCancellationRequested)
                    {
                        cancelSrc.Item.Dispose();
                        cancelSrc.Recreate();
                        if (RedownloadIt)
                        {
                            srcFile.Dispose();
                            destFile.Dispose();
                            lock (cancelSrc)
                            {
                                token = cancelSrc.Item.Token;
                            }
                            await DownloadFileAsync(v, token);
                        }
                        return;
                    }
                    await destFile.WriteAsync(buffer, 0, read, token);
                    if (token.IsCancellationRequested)
                    {
                        cancelSrc.Item.Dispose();
                        cancelSrc.Recreate();
                        if (RedownloadIt)
                        {
                            srcFile.Dispose();
                            destFile.Dispose();
                            lock (cancelSrc)
                            {
                                token = cancelSrc.Item.Token;
                            }
                            await DownloadFileAsync(v, token);
                        }
                        return;
                    }
                    Pos += read;
                    if (++Cycles > CYCLES_BETWEEN_REPORT)
                    {
                        Cycles = 0;
                        DownloadP.Report((double)Pos / Len2);
                    }
                    // The end-of-stream read of 0 bytes still passes through the write and the
                    // count before this break, with no effect on either.
                    if (read <= 0)
                        break;
                }
            }
            DownloadP.Report(1);
        }
        /// <summary>
        /// One cycle of the download worker. It resets progress, waits two seconds, and takes
        /// Queue's head under the lock. It then lets ApiLoader.DownloadStarted veto the job through
        /// e.Cancel and dispatches on RegularFile and Resolution. Finally it raises
        /// DownloadComplete and calls ffmpeg.on_video_done. The two-second wait also runs when
        /// Queue is empty, which sets the pace of the DownloadThread loop.
        /// </summary>
        async Task DownloadItem(CancellationToken token)
        {
            P.Progress = 0;
            P.ProgressRaw = 0;
            // Wait for 2 seconds
            await Task.Delay(2000);
            bool Got = false;
            SavedVideoObject v;
            {
                lock (Queue)
                {
                    Got = Queue.Count > 0;
                    if (Got)
                    {
                        v = Queue[0];
                        Queue.RemoveAt(0);
                        P.Saved = v.Video;
                        // For regular files the log shows Id, which holds the URL.
                        if (v.RegularFile)
                            Console.WriteLine("Download: " + v.Video.Id);
                        else
                            Console.WriteLine("Download: " + v.Video.Title);
                    }
                    else
                        v = null;
                }
            }
            if (Got)
            {
                // Send event
                DownloadStartEventArgs e = new DownloadStartEventArgs();
                e.Cancel = false;
                e.RegularFile = v.RegularFile;
                e.Video = v.Video;
                ApiLoader.DownloadStarted(this, e);
                // A vetoed entry has already been removed from Queue, so it is dropped rather than
                // retried.
                if (e.Cancel) return;
                try
                {
                    // Download
                    if (v.RegularFile)
                    {
                        await DownloadFileAsync(v, token);
                    }
                    else
                    {
                        // A Resolution outside these three cases downloads nothing but still
                        // raises DownloadComplete.
                        switch (v.Resolution)
                        {
                            case Resolution.Convert:
                                await DownloadHDVideo(v, token);
                                break;
                            case Resolution.NoConvert:
                                await DownloadSDVideo(v, token);
                                break;
                            case Resolution.Audio:
                                await DownloadAudio(v, token);
                                break;
                        }
                    }
                    // Send download complete event
                    DownloadCompleteEventArgs c = new DownloadCompleteEventArgs();
                    c.RegularFile = v.RegularFile;
                    c.Video = v.Video;
                    ApiLoader.DownloadComplete(this, c);
                    // The Resolution is passed as its integer value.
                    ffmpeg.on_video_done(v.Video.Id, (int)v.Resolution);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The reads and writes throw on a cancelled token before the checks after them run.
                    cancelSrc.Item.Dispose();
                    cancelSrc.Recreate();
                    // With RedownloadIt, the entry goes back to the head of Queue, and the next
                    // cycle resumes it from its partial file. Otherwise it is dropped. Other
                    // OperationCanceledExceptions fall through to the general catch below.
                    if (RedownloadIt)
                        lock (Queue) Queue.Insert(0, v);
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine(ex.Message);
                }

            }
        }
        /// <summary>
        /// Shared cancellation source for the worker. Cancelling cancelSrc.Item stops the running
        /// download. Each cancellation path disposes and recreates it, so the next job starts with
        /// an uncancelled token.
        /// </summary>
        public Lockable<CancellationTokenSource> cancelSrc = new Lockable<CancellationTokenSource>(() => new CancellationTokenSource());
        /// <summary>
        /// Runs jobs one after another until ApiLoader.StartTermination is set. The token is read
        /// again each iteration, so a recreated source takes effect from the next job.
        /// </summary>
        public async Task DownloadThread()
        {
            while (true)
            {
                if (ApiLoader.StartTermination) return;
                await DownloadItem(cancelSrc.Item.Token);
            }
        }
        /// <summary>
        /// Progress&lt;double&gt; posts each report through the SynchronizationContext captured
        /// when it is created, or the thread pool if there is none, so handler calls can lag behind
        /// the copy loop. Each call stores a whole percent and the raw value, then goes through
        /// SendProgress's throttle. For example, 0.4567 gives a Progress of 45.
        /// </summary>
        private IProgress<double> DownloadP = new Progress<double>(e =>
        {
            P.Progress = (int)(e * 100);
            P.ProgressRaw = e;
            SendProgress(e);
        });
        /// <summary>
        /// Caches a thumbnail at Thumbnails/&lt;w&gt;x&lt;h&gt;/&lt;id&gt;.jpg and calls
        /// ffmpeg.download_thumbnail only when that file is missing. Errors are written to the
        /// console and go no further.
        /// </summary>
        internal void _DownloadThumbnail(int w, int h, string id, string tnail)
        {
            try
            {
                string pth = Path.Combine("Thumbnails", w + "x" + h, id + ".jpg");
                Directory.CreateDirectory(Path.GetDirectoryName(pth));
                if (!File.Exists(pth))
                    ffmpeg.download_thumbnail(tnail, pth);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Same cache layout, but the image is fetched with the shared Http. .Result blocks the
        /// calling thread until the response stream is available, and the copy to disk runs
        /// synchronously.
        /// </summary>
        internal void _DownloadThumbnailHttp(int w, int h, string id, string tnail)
        {
            try
            {
                string pth = Path.Combine("Thumbnails", w + "x" + h, id + ".jpg");
                Directory.CreateDirectory(Path.GetDirectoryName(pth));
                if (!File.Exists(pth))
                {
                    using (Stream strm = Http.GetStreamAsync(tnail).Result)
                    using (FileStream fs = File.Create(pth))
                    {
                        strm.CopyTo(fs);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Runs three searches in sequence — videos, then playlists, then channels — over
        /// YoutubeExplode's async result streams. When downloadThumbs is set, each result's
        /// thumbnails are cached as they arrive. Results are returned in that order, tagged by
        /// Kind. Any exception silently ends the search and returns what was collected so far, so a
        /// failing channel search still yields the video and playlist results.
        /// </summary>
        public static async Task<List<SavedMedia>> Search(string text, bool downloadThumbs = true)
        {
            List<SavedMedia> media = new List<SavedMedia>();
            try
            {
                await DL.ytc.Search.GetVideosAsync(text)
                    .ForEachAsync(e =>
                    {
                        if (downloadThumbs)
                        {
                            foreach (Thumbnail i in e.Thumbnails)
                                DL._DownloadThumbnailHttp(i.Resolution.Width, i.Resolution.Height, e.Id, i.Url);
                        }
                        media.Add(new SavedMedia() { Title = e.Title, Id = e.Id, Kind = InfoType.Video });
                    });
                await DL.ytc.Search.GetPlaylistsAsync(text)
                .ForEachAsync(e =>
                {
                    if (downloadThumbs)
                    {
                        foreach (Thumbnail i in e.Thumbnails)
                            DL._DownloadThumbnailHttp(i.Resolution.Width, i.Resolution.Height, e.Id, i.Url);
                    }
                    media.Add(new SavedMedia() { Title = e.Title, Id = e.Id, Kind = InfoType.Playlist });
                });
                await DL.ytc.Search.GetChannelsAsync(text)
                .ForEachAsync(e =>
                {
                    if (downloadThumbs)
                    {
                        foreach (Thumbnail i in e.Thumbnails)
                            DL._DownloadThumbnailHttp(i.Resolution.Width, i.Resolution.Height, e.Id, i.Url);
                    }
                    media.Add(new SavedMedia() { Title = e.Title, Id = e.Id, Kind = InfoType.Channel });
                });
            }
            catch (Exception)
            {
            }
            return media;
        }
        /// <summary>
        /// Returns the live list, not a copy, so callers that change or enumerate it need the same
        /// lock on it that the other members take.
        /// </summary>
        public static List<SavedVideoObject> GetQueueItems()
        {
            return DL.Queue;
        }
        /// <summary>
        /// Entries ready to download. DownloadItem takes index 0, producers insert at the front,
        /// and ModQueue or ModQueue2 reorder it; each of these does so under a lock on the list
        /// itself.
        /// </summary>
        public List<SavedVideoObject> Queue = new List<SavedVideoObject>();
        /// <summary>
        /// new Uri throws for a string that is not an absolute URI, before anything is queued.
        /// </summary>
        public static void DownloadFile(string id)
        {
            // Add to info queue
            InfomationQueueItem item = new InfomationQueueItem(new Uri(id));
            lock (DL.infoQueue)
            {
                DL.infoQueue.Insert(0, item);
            }
        }
        /// <summary>
        /// An id that VideoId.TryParse rejects is ignored without any message. Accepted ids go to
        /// the front of infoQueue, so the latest request is resolved first.
        /// </summary>
        public static void DownloadVideo(string id, Resolution res)
        {
            // Add to info queue
            if (VideoId.TryParse(id) is VideoId vid)
            {
                InfomationQueueItem item = new InfomationQueueItem(vid, res, true);
                lock (DL.infoQueue)
                {
                    DL.infoQueue.Insert(0, item);
                }
            }
        }
        /// <summary>
        /// Resolves the video's information right away in the caller, bypassing infoQueue. The
        /// result is discarded, so nothing reaches Queue.
        /// </summary>
        public static async Task DownloadVideoInfo(string id, Resolution res)
        {
            if (VideoId.TryParse(id) is VideoId vid)
            {
                InfomationQueueItem item = new InfomationQueueItem(vid, res, false);
                await item.DownloadData();
            }
        }
        public static void DownloadVideo(string v) => DownloadVideo(v, Resolution.NoConvert);
        /// <summary>
        /// Uses the single-argument InfomationQueueItem constructor and queues the item. Whether a
        /// Queue entry follows depends on that item's DownloadActualDataAfterwards flag.
        /// </summary>
        public static void DownloadCaptions(string id)
        {
            // Add to info queue.
            if (VideoId.TryParse(id) is VideoId vid)
            {
                InfomationQueueItem item = new InfomationQueueItem(
                    vid
                    );
                lock (DL.infoQueue)
                {
                    DL.infoQueue.Insert(0, item);
                }
            }
        }
        /// <summary>
        /// An id that PlaylistId.TryParse rejects is ignored. Otherwise the playlist goes to the
        /// front of infoQueue, and DownloadData expands it later.
        /// </summary>
        public static void DownloadPlaylist(string id, Resolution res)
        {
            if (PlaylistId.TryParse(id) is PlaylistId pid)
            {
                InfomationQueueItem item = new InfomationQueueItem(pid, res, true);
                lock (DL.infoQueue)
                {
                    DL.infoQueue.Insert(0, item);
                }
            }
        }
        /// <summary>
        /// Resolves the playlist in the caller without queuing anything for download; the returned
        /// objects are discarded.
        /// </summary>
        public static async Task DownloadPlaylistOnly(string id, Resolution res)
        {
            if (PlaylistId.TryParse(id) is PlaylistId pid)
            {
                InfomationQueueItem item = new InfomationQueueItem(pid, res, false);
                await item.DownloadData();
            }
        }
        public static void DownloadPlaylist(string id) => DownloadPlaylist(id, Resolution.NoConvert);
        /// <summary>
        /// Channel counterpart of DownloadPlaylist. Ids that ChannelId.TryParse rejects are
        /// ignored.
        /// </summary>
        public static void DownloadChannel(string id, Resolution res)
        {
            if (ChannelId.TryParse(id) is ChannelId pid)
            {
                InfomationQueueItem item = new InfomationQueueItem(pid, res, true);
                lock (DL.infoQueue)
                {
                    DL.infoQueue.Insert(0, item);
                }
            }
        }
        public static void DownloadChannel(string id) => DownloadChannel(id, Resolution.NoConvert);
        public static void DownloadItem(string id) => DownloadItem(id, Resolution.NoConvert);
        /// <summary>
        /// Guesses what kind of id it has been given. A string of exactly 11 characters is tried
        /// only as a video id, so one that fails that parse is dropped. Other strings are tried as
        /// channel, playlist, video and user name in that order, and the first successful parse
        /// wins. The parsed id converts implicitly to string for the overload it calls, where it is
        /// parsed again.
        /// </summary>
        public static void DownloadItem(string id, Resolution res)
        {
            if (id.Length == 11)
            {
                if (VideoId.TryParse(id) is VideoId v) DownloadVideo(v, res);
            }
            else if (ChannelId.TryParse(id) is ChannelId cid) DownloadChannel(cid, res);
            else if (PlaylistId.TryParse(id) is PlaylistId pid) DownloadPlaylist(pid, res);
            else if (VideoId.TryParse(id) is VideoId vid) DownloadVideo(vid, res);
            else if (UserName.TryParse(id) is UserName uid) DownloadUser(uid, res);
        }

        /// <summary>
        /// User-name counterpart of DownloadChannel. Names that UserName.TryParse rejects are
        /// ignored.
        /// </summary>
        public static void DownloadUser(string name, Resolution res)
        {
            if (UserName.TryParse(name) is UserName pid)
            {
                InfomationQueueItem item = new InfomationQueueItem(pid, res, true);
                lock (DL.infoQueue)
                {
                    DL.infoQueue.Insert(0, item);
                }
            }
        }
        public static void DownloadUser(string name) => DownloadUser(name, Resolution.NoConvert);
    }
}
