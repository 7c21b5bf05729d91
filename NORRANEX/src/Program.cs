/*
 * Runs a local HTTP server whose routes queue downloads, save info, search, manage the queue and
 * cancel the running download, mostly through static members of Downloader. Main parses an
 * optional port, calls Start, then blocks until Ctrl+C sets ApiLoader.StartTermination and
 * releases it. Start first loads the extensions. It then launches two background loops on the
 * Downloader.DL instance and registers the routes with Downloader.RouteAdd. Finally it starts the
 * HTTP listener and, when config/broadcast.json asks for it, a UDP discovery responder. The help
 * route renders Downloader.Endpoints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRANEX.Server;
using NORRANEX.Server.Functions;
using NORRANEX.Server.Models;
using SimpleHttp;

namespace NORRANEX
{
    public class Program
    {
        /// <summary>
        /// Used when Main gets no argument; the same number serves HTTP over TCP and discovery over
        /// UDP.
        /// </summary>
        public const ushort DefaultPort = 8080;

        public static void Main(string[] args)
        {
            // ushort.Parse throws on text that is not a number or lies outside 0 to 65535, so for
            // example 70000 stops the program before anything starts; further arguments are
            // ignored.
            ushort port = args.Length > 0 ? ushort.Parse(args[0]) : DefaultPort;
            Start(port);
            Console.WriteLine("Listening on port " + port);
            // Main blocks here because the download loops, the listener and discovery all run as
            // thread-pool tasks, and those do not keep the process alive once Main returns.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                // Stops the runtime from ending the process at once, so Main returns by itself
                // after the event is set.
                e.Cancel = true;
                ApiLoader.StartTermination = true;
                stop.Set();
            };
            stop.Wait();
        }

        /// <summary>
        /// Reads the res query value by enum name, ignoring case, so res=audio gives Audio.
        /// Enum.Parse also takes numbers, so res=2 gives Audio too. An unknown name throws
        /// ArgumentException out of the route handler, and without res the result is NoConvert.
        /// </summary>
        static Resolution Res(Dictionary<string, string> args)
        {
            return args.TryGetValue("res", out string res) ? Enum.Parse<Resolution>(res, true) : Resolution.NoConvert;
        }

        /// <summary>
        /// Sets RedownloadIt before cancelling, so the flag is already in place when the cancelled
        /// download reacts. The cancel is done while holding the lock on cancelSrc, so it cannot
        /// interleave with other code locking that object.
        /// </summary>
        static void Cancel(bool redownload)
        {
            Downloader.RedownloadIt = redownload;
            lock (Downloader.DL.cancelSrc) Downloader.DL.cancelSrc.Item.Cancel();
        }

        // Makes the working folders, loads the extensions, starts the download loops and serves the routes and discovery on port.
        public static void Start(ushort port)
        {
            // Creating the downloader makes the working folders.
            Downloader dl = Downloader.DL;
            // Load finishes before either loop starts or any route is added.
            ApiLoader.Load();
            // Both loops are started and left running; Start does not wait on them.
            Task.Run(() => dl.DownloadThread());
            Task.Run(() => dl.ListenForQueueItem());

            // Each handler gets the request, the response and args, a dictionary of query values,
            // so args["id"] throws KeyNotFoundException when that parameter is missing.
            Downloader.RouteAdd("/", "Help", "This page.", (rq, rp, args) => rp.AsText(EndpointsPage()));
            Downloader.RouteAdd("/DownloadItem", "Download", "Queues a video, playlist, channel or user: ?id=ID or URL&res=Convert|NoConvert|Audio (default NoConvert).",
                (rq, rp, args) => { Downloader.DownloadItem(args["id"], Res(args)); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/DownloadItems", "Download", "Queues several: the body is a JSON list of {Id, Resolution, Type}.",
                (rq, rp, args) => { Downloader.DownloadItems(JsonConvert.DeserializeObject<List<IDResolutionTypeTriplet>>(rq.Body())); rp.AsText("OK", "text/plain"); }, "POST");
            Downloader.RouteAdd("/DownloadFile", "Download", "Downloads a plain file into Download/: ?url=URL.",
                (rq, rp, args) => { Downloader.DownloadFile(args["url"]); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/DownloadCaptions", "Download", "Saves a video's closed captions into Info/: ?id=ID.",
                (rq, rp, args) => { Downloader.DownloadCaptions(args["id"]); rp.AsText("OK", "text/plain"); });
            // The Download routes above call synchronous methods and answer OK when these return.
            // These Info routes await their work instead, so OK is written only after it
            // completes, and an exception from it takes the place of the OK.
            Downloader.RouteAdd("/DownloadVideoInfo", "Info", "Saves a video's info and thumbnails, no media: ?id=ID.",
                async (rq, rp, args) => { await Downloader.DownloadVideoInfo(args["id"], Res(args)); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/DownloadPlaylistOnly", "Info", "Saves the info of a playlist's videos: ?id=ID.",
                async (rq, rp, args) => { await Downloader.DownloadPlaylistOnly(args["id"], Res(args)); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/DownloadChannelOnly", "Info", "Saves the info of a channel's uploads: ?id=ID.",
                async (rq, rp, args) => { await Downloader.DownloadChannelOnly(args["id"]); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/DownloadUserOnly", "Info", "Saves the info of a user's uploads: ?id=NAME.",
                async (rq, rp, args) => { await Downloader.DownloadUserOnly(args["id"]); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/Search", "Search", "Searches YouTube for videos, playlists and channels: ?q=TEXT.",
                async (rq, rp, args) => rp.AsText(JsonConvert.SerializeObject(await Downloader.Search(args["q"])), "application/json"));
            Downloader.RouteAdd("/SearchFor", "Search", "Searches the saved videos: ?q=title prefix, *, v/ID, c/channel, longer/TIME or shorter/TIME.",
                (rq, rp, args) => rp.AsText(JsonConvert.SerializeObject(Downloader.SearchFor(args["q"])), "application/json"));
            Downloader.RouteAdd("/GetQueue", "Queue", "The videos waiting for download.",
                (rq, rp, args) => rp.AsText(Downloader.GetQueue(), "application/json"));
            // Replies with the queue as it stands after the move; ModQueue takes mvto before
            // index.
            Downloader.RouteAdd("/ModQueue", "Queue", "Moves a queued video by its position: ?index=N or last&mvto=top|bottom|up|down|remove|N.",
                (rq, rp, args) => { Downloader.ModQueue(args["mvto"], args["index"]); rp.AsText(Downloader.GetQueue(), "application/json"); });
            Downloader.RouteAdd("/ModQueue2", "Queue", "Moves a queued video by its id: ?id=ID&mvto=top|bottom|up|down|remove|N.",
                (rq, rp, args) => { Downloader.ModQueue2(args["mvto"], args["id"]); rp.AsText(Downloader.GetQueue(), "application/json"); });
            Downloader.RouteAdd("/GetProgress", "Progress", "The current download's progress.",
                (rq, rp, args) => rp.AsText(JsonConvert.SerializeObject(Downloader.GetProgress()), "application/json"));
            Downloader.RouteAdd("/Cancel", "Progress", "Cancels the current download.",
                (rq, rp, args) => { Cancel(false); rp.AsText("OK", "text/plain"); });
            Downloader.RouteAdd("/Redownload", "Progress", "Cancels the current download and downloads it again.",
                (rq, rp, args) => { Cancel(true); rp.AsText("OK", "text/plain"); });
            // Runs with CancellationToken.None, so only the end of the process stops the listener.
            Task.Run(() => HttpServer.ListenAsync(port, CancellationToken.None));

            // Resolved against the working directory; without the file, the BroadcastSettings
            // defaults decide whether discovery runs.
            string settingsFile = Path.Combine("config", "broadcast.json");
            BroadcastSettings settings = File.Exists(settingsFile) ? JsonConvert.DeserializeObject<BroadcastSettings>(File.ReadAllText(settingsFile)) : new BroadcastSettings();
            if (settings.broadcast)
                Task.Run(() => Discovery(port, settings));
        }

        /// <summary>
        /// Builds the help page: one heading per group of Downloader.Endpoints, then one paragraph
        /// per endpoint giving its method, uri and description.
        /// </summary>
        static string EndpointsPage()
        {
            var sb = new StringBuilder("<html><body><h1>NORRANEX</h1>");
            foreach (var group in Downloader.Endpoints)
            {
                sb.Append("<h2>" + WebUtility.HtmlEncode(group.Key) + "</h2>");
                foreach (var e in group.Value)
                    sb.Append("<p><b>" + e.method + "</b> " + e.uri + "<br>" + e.description + "</p>");
            }
            return sb.Append("</body></html>").ToString();
        }

        // Answers every datagram on port with the JSON of Broadcast, to its sender only.
        static async Task Discovery(ushort port, BroadcastSettings settings)
        {
            // Binds UDP on the same number as the HTTP port, which does not clash because TCP and
            // UDP ports are separate.
            using (var udp = new UdpClient(port))
            {
                // The reply is serialized once, since port and name do not change while the loop
                // runs.
                byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Broadcast(port, settings.name)));
                // StartTermination is checked only between datagrams, because ReceiveAsync waits
                // without a timeout.
                while (!ApiLoader.StartTermination)
                {
                    UdpReceiveResult r = await udp.ReceiveAsync();
                    await udp.SendAsync(answer, answer.Length, r.RemoteEndPoint);
                }
            }
        }
    }
}
