/*
 * Sets up one shared environment for every test. The static constructor makes a fresh temp working
 * folder holding config/cookies.txt and a copy of this test assembly in config/extensions. It then
 * picks a free loopback port, starts the program on it and polls /GetQueue until the program
 * answers. After that it serves plain files on Port + 1 from a background thread, records each
 * requested name in Requested, and holds names containing "slow" until Release is signalled.
 * Parallel test execution is turned off, so tests run one at a time against this single folder and
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORRANEX.Server.Functions;
using NORRANEX.Server.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORRANEX.Tests
{
    // Once per run: a fresh working folder with a cookie and this assembly as an extension, then the program's own start.
    public static class Env
    {
        public static readonly ushort Port;
        public static readonly HttpClient Http = new HttpClient();
        static readonly HttpListener files = new HttpListener();
        public static readonly List<string> Requested = new List<string>();
        public static readonly SemaphoreSlim Release = new SemaphoreSlim(0);

        static Env()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norranex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config", "extensions"));
            Directory.SetCurrentDirectory(dir);
            File.WriteAllText(Path.Combine("config", "cookies.txt"), "# Netscape HTTP Cookie File\n.youtube.com\tTRUE\t/\tTRUE\t0\tTESTCOOKIE\tyes\n");
            string self = typeof(Env).Assembly.Location;
            File.Copy(self, Path.Combine("config", "extensions", Path.GetFileName(self)));
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // program can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Program.Start(Port);
            // The file server starts only after the program answers; Get returns null on any
            // failure, so this loops until the first successful response or 60 seconds pass.
            Wait(() => Get("/GetQueue") != null);
            files.Prefixes.Add("http://127.0.0.1:" + (Port + 1) + "/");
            files.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // The plain-file server: /files/NAME answers NAME's bytes; a name with "slow" waits for Release first.
        static void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx = files.GetContext();
                // Substring(7) strips the leading "/files/", which is 7 characters, so
                // "/files/report.txt" gives "report.txt".
                string name = ctx.Request.Url.AbsolutePath.Substring(7);
                // The name is recorded before any slow wait, so Requests counts a fetch as soon as
                // it arrives, which tests use to know a download has begun.
                lock (Requested) Requested.Add(name);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Each slow request takes one Release count; without one it answers anyway
                    // after 30 seconds.
                    if (name.Contains("slow")) Release.Wait(TimeSpan.FromSeconds(30));
                    byte[] data = Encoding.UTF8.GetBytes("content of " + name);
                    // Write errors are swallowed, for example when the program has already dropped
                    // a cancelled connection.
                    try { ctx.Response.OutputStream.Write(data, 0, data.Length); ctx.Response.Close(); }
                    catch (Exception) { }
                });
            }
        }

        public static string FileUrl(string name) => "http://127.0.0.1:" + (Port + 1) + "/files/" + name;

        public static int Requests(string name)
        {
            // Counts exact matches, so a file fetched twice gives 2.
            lock (Requested) return Requested.Count(n => n == name);
        }

        public static string Get(string path)
        {
            // Any failure, including a non-success status that makes GetStringAsync throw, comes
            // back as null, which tests check for.
            try { return Http.GetStringAsync("http://127.0.0.1:" + Port + path).Result; }
            catch (Exception) { return null; }
        }

        public static void Wait(Func<bool> done, int seconds = 60)
        {
            // The condition is tested before each 200 ms sleep, so one that is already true
            // returns at once; after the deadline the assert fails with "timed out".
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                Assert.True(DateTime.Now < end, "timed out");
        }

        public static void Clear(string dir)
        {
            foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
        }

        /// <summary>
        /// Names are sorted so they can be compared with SequenceEqual against sorted expectations.
        /// </summary>
        public static string[] Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
    }

    // Loaded by ApiLoader from config/extensions: notes each start in extension.log and cancels files named cancel*.
    public class TestExtension : Extension
    {
        public override void DownloadStarted(object sender, DownloadStartEventArgs e)
        {
            File.AppendAllText("extension.log", "start " + e.Video.Id + "\n");
            // "/cancel" matches ".../files/cancel.txt" but not ".../files/after-cancel.txt", where
            // a "-" comes before "cancel".
            e.Cancel = e.Video.Id.Contains("/cancel");
        }
    }
}
