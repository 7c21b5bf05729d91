/*
 * Drives the running program over its network interfaces. It checks the HTTP routes on Env.Port,
 * the reply to a UDP datagram sent to the same port, and the /Cancel and /Redownload routes, using
 * slow files from Env's server that stay in progress until Release is signalled.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace NORRANEX.Tests
{
    // The program's start: its routes over HTTP, discovery over UDP, and cancelling a download.
    public class ProgramTests
    {
        /// <summary>
        /// Forces Env's setup to run before any test.
        /// </summary>
        public ProgramTests() => _ = Env.Port;

        [Fact]
        public async Task The_routes_serve_the_jobs_over_HTTP()
        {
            string page = Env.Get("/");
            Assert.Contains("<h2>Queue</h2>", page);
            Assert.Contains("<b>POST</b> /DownloadItems", page);
            // An empty id still answers "OK".
            Assert.Equal("OK", Env.Get("/DownloadItem?id="));
            // Expects an empty queue, which depends on earlier tests leaving none queued.
            Assert.Equal("[]", Env.Get("/GetQueue"));
            Assert.Contains("\"Id\":\"PLstandin0001\",\"Kind\":1", Env.Get("/Search?q=clip+playlist"));
            // An unknown res value makes the route fail, and Get turns that failure into null.
            Assert.Null(Env.Get("/DownloadItem?id=alpha000001&res=Bogus"));
            // Uses Http directly, because Get would hide the status code.
            Assert.Equal(HttpStatusCode.NotFound, (await Env.Http.GetAsync("http://127.0.0.1:" + Env.Port + "/NoSuchRoute")).StatusCode);
        }

        [Fact]
        public async Task Discovery_answers_a_datagram_with_the_port_and_name()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                await udp.SendAsync(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, Env.Port));
                Task<UdpReceiveResult> answer = udp.ReceiveAsync();
                // Racing a 10 second delay makes a missing reply fail the test instead of hanging
                // it.
                Assert.Same(answer, await Task.WhenAny(answer, Task.Delay(10000)));
                Broadcast b = JsonConvert.DeserializeObject<Broadcast>(Encoding.UTF8.GetString((await answer).Buffer));
                Assert.Equal(Env.Port, b.port);
                Assert.Equal(Dns.GetHostName(), b.name);
            }
        }

        [Fact]
        public void Cancel_stops_the_download_the_next_still_runs_and_Redownload_fetches_it_again()
        {
            Env.Get("/DownloadFile?url=" + WebUtility.UrlEncode(Env.FileUrl("slow1.bin")));
            // Once the server has recorded the request, slow1 is in progress and held, so the
            // cancel hits it rather than next.bin.
            Env.Wait(() => Env.Requests("slow1.bin") == 1);
            Env.Get("/DownloadFile?url=" + WebUtility.UrlEncode(Env.FileUrl("next.bin")));
            Assert.Equal("OK", Env.Get("/Cancel"));
            Env.Wait(() => File.Exists(Path.Combine("Download", "next.bin")));
            // The cancelled slow1 is never written, while next.bin, queued behind it, still
            // completes.
            Assert.False(File.Exists(Path.Combine("Download", "slow1.bin")));

            Env.Get("/DownloadFile?url=" + WebUtility.UrlEncode(Env.FileUrl("slow2.bin")));
            Env.Wait(() => Env.Requests("slow2.bin") == 1);
            Assert.Equal("OK", Env.Get("/Redownload"));
            // Redownload starts slow2 over, which shows up as a second request.
            Env.Wait(() => Env.Requests("slow2.bin") == 2);
            // Three requests are held: slow1's, which ignored the cancel, and both slow2 fetches;
            // three counts free them all.
            Env.Release.Release(3);
            Env.Wait(() => File.Exists(Path.Combine("Download", "slow2.bin")));
        }
    }
}
