// Stand-in for YouTube's servers, which can't be reached here. It is a CONNECT proxy on 127.0.0.1 that ends TLS
// with a CA it makes, and answers what YoutubeExplode 6.6.2 asks of www.youtube.com, *.googlevideo.com and the
// image hosts from a small catalogue built at start, with media made by ffmpeg. Each request is logged with the
// names of the cookies it carried. Usage: YouTubeStandIn DIR PORT (writes DIR/ca.pem, then prints "ready").
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Server.Kestrel.Core;

string dir = args[0];
int port = int.Parse(args[1]);
var json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

string Make(string name, string ffmpegArgs)
{
    string path = Path.Combine(dir, name);
    var p = System.Diagnostics.Process.Start("ffmpeg", "-nostdin -y -loglevel error " + ffmpegArgs + " " + path);
    p.WaitForExit();
    return path;
}
string src = "-f lavfi -i testsrc=size=160x120:rate=10:duration=2";
string sine = "-f lavfi -i sine=duration=2";
var media = new Dictionary<int, (string file, string mime, string quality)>
{
    // Every video is served from these same two-second clips, whatever its catalogue length of
    // 125, 250 or 61 seconds; YouTube's streams match each video.
    [18] = (Make("muxed.mp4", $"{src} {sine} -c:v libx264 -c:a aac -movflags +faststart"), "video/mp4; codecs=\"avc1.42001E, mp4a.40.2\"", "120p"),
    [134] = (Make("video.mp4", $"{src} -c:v libx264 -movflags +faststart"), "video/mp4; codecs=\"avc1.4d401e\"", "120p"),
    [140] = (Make("audio.m4a", $"{sine} -c:a aac -movflags +faststart"), "audio/mp4; codecs=\"mp4a.40.2\"", null),
};
byte[] jpg = File.ReadAllBytes(Make("thumb.jpg", "-f lavfi -i testsrc=size=120x90 -frames:v 1"));

// The catalogue: one channel (with a user name) whose uploads are every video, one playlist, captions for one video.
const string channel = "UCnorranexstandin0000001", channelTitle = "Clip channel", user = "standin";
const string playlist = "PLstandin0001", playlistTitle = "Clip playlist";
var videos = new[] { ("alpha000001", "Alpha clip", 125), ("bravo000002", "Bravo clip", 250), ("charlie0003", "Charlie song", 61) };
string[] playlistVideos = { "alpha000001", "bravo000002" };
string captioned = "alpha000001";

object Thumbs(string url, int w, int h) => new { thumbnails = new[] { new { url, width = w, height = h } } };
object Byline() => new { runs = new[] { new { text = channelTitle, navigationEndpoint = new { browseEndpoint = new { browseId = channel } } } } };
string Length(int s) => $"{s / 60}:{s % 60:00}";

object Format(string id, int itag)
{
    var m = media[itag];
    return new
    {
        itag, bitrate = 100000, url = $"https://rr1---sn-standin.googlevideo.com/videoplayback?id={id}&itag={itag}", mimeType = m.mime,
        contentLength = new FileInfo(m.file).Length.ToString(), qualityLabel = m.quality, width = m.quality == null ? (int?)null : 160,
        height = m.quality == null ? (int?)null : 120, fps = m.quality == null ? (int?)null : 10
    };
}

object Player(string id)
{
    var v = videos.FirstOrDefault(x => x.Item1 == id);
    if (v.Item1 == null) return new { playabilityStatus = new { status = "ERROR", reason = "Video unavailable" } };
    object captions = id != captioned ? null : new
    {
        playerCaptionsTracklistRenderer = new
        {
            captionTracks = new[] { new { baseUrl = $"https://www.youtube.com/api/timedtext?v={id}&lang=en", languageCode = "en", name = new { simpleText = "English" }, vssId = ".en" } }
        }
    };
    // Every video here gets the same upload date, description and view count, where YouTube gives
    // each video its own.
    return new
    {
        playabilityStatus = new { status = "OK" },
        videoDetails = new
        {
            videoId = id, title = v.Item2, author = channelTitle, channelId = channel, lengthSeconds = v.Item3.ToString(),
            shortDescription = "Stand-in video", viewCount = "1", thumbnail = Thumbs($"https://i.ytimg.com/vi/{id}/sddefault.jpg", 640, 480)
        },
        microformat = new { playerMicroformatRenderer = new { uploadDate = "2024-01-01T00:00:00+00:00" } },
        streamingData = new { formats = new[] { Format(id, 18) }, adaptiveFormats = new[] { Format(id, 134), Format(id, 140) } },
        captions
    };
}

// The "next" answer for a playlist: its videos from index onward. UU+channel is the channel's uploads.
object Next(string id, int index)
{
    string[] ids = id == playlist ? playlistVideos : id == "UU" + channel.Substring(2) ? videos.Select(v => v.Item1).ToArray() : null;
    if (ids == null) return new { };
    var items = videos.Where(v => ids.Contains(v.Item1)).Select((v, i) => (v, i)).Where(x => x.i >= index).Select(x => new
    {
        playlistPanelVideoRenderer = new
        {
            videoId = x.v.Item1, title = new { simpleText = x.v.Item2 }, longBylineText = Byline(), lengthText = new { simpleText = Length(x.v.Item3) },
            thumbnail = Thumbs($"https://i.ytimg.com/vi/{x.v.Item1}/sddefault.jpg", 640, 480), navigationEndpoint = new { watchEndpoint = new { index = x.i } }
        }
    });
    return new { contents = new { twoColumnWatchNextResults = new { playlist = new { playlist = new { title = playlistTitle, contents = items } } } } };
}

// Search: each kind filtered by the query's words, found in the title.
object Search(string query, string kind)
{
    string[] words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    bool Match(string title) => words.All(w => title.ToLowerInvariant().Contains(w));
    IEnumerable<object> items = kind switch
    {
        "EgIQAQ%3D%3D" => videos.Where(v => Match(v.Item2)).Select(v => (object)new
        {
            videoRenderer = new
            {
                videoId = v.Item1, title = new { runs = new[] { new { text = v.Item2 } } }, longBylineText = Byline(),
                lengthText = new { simpleText = Length(v.Item3) }, thumbnail = Thumbs($"https://i.ytimg.com/vi/{v.Item1}/sddefault.jpg", 640, 480)
            }
        }),
        "EgIQAw%3D%3D" when Match(playlistTitle) => new object[] { new { lockupViewModel = new
        {
            contentId = playlist,
            metadata = new { lockupMetadataViewModel = new { title = new { content = playlistTitle }, metadata = new { metadataParts = new[] { new { text = new
            {
                content = channelTitle, commandRuns = new[] { new { onTap = new { innertubeCommand = new { browseEndpoint = new { browseId = channel } } } } }
            } } } } } },
            contentImage = new { collectionThumbnailViewModel = new { primaryThumbnail = new { thumbnailViewModel = new { image = new
            {
                sources = new[] { new { url = $"https://i.ytimg.com/pl/{playlist}/hqdefault.jpg", width = 480, height = 270 } }
            } } } } }
        } } },
        "EgIQAg%3D%3D" when Match(channelTitle) => new object[] { new
        {
            channelRenderer = new { channelId = channel, title = new { simpleText = channelTitle }, thumbnail = Thumbs("https://yt3.ggpht.com/standin=s88-c-k", 88, 88) }
        } },
        _ => new object[0]
    };
    return new { contents = items };
}

string WatchPage(string id) =>
    $"<html><head><meta property=\"og:url\" content=\"https://www.youtube.com/watch?v={id}\"></head><body><div id=\"player\"></div>" +
    $"<script>var ytInitialPlayerResponse = {JsonSerializer.Serialize(Player(id), json)};</script></body></html>";

string ChannelPage() =>
    $"<html><head><meta property=\"og:url\" content=\"https://www.youtube.com/channel/{channel}\"><meta property=\"og:title\" content=\"{channelTitle}\">" +
    "<meta property=\"og:image\" content=\"https://yt3.ggpht.com/standin=s88-c-k\"></head><body></body></html>";

// Certificates: a CA, and a server certificate for the hosts it answers, signed by it.
var now = DateTimeOffset.UtcNow;
var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var caRequest = new CertificateRequest("CN=YouTube stand-in CA", caKey, HashAlgorithmName.SHA256);
caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));
var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=youtube.com", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
foreach (string n in new[] { "youtube.com", "*.youtube.com", "*.ytimg.com", "*.ggpht.com", "*.googlevideo.com" }) names.AddDnsName(n);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
var cert = request.Create(ca, now.AddDays(-1), now.AddDays(29), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen =>
{
    listen.Protocols = HttpProtocols.Http1;
    // Answers the proxy's CONNECT, then hands the tunnel to TLS.
    listen.Use(next => async connection =>
    {
        var input = connection.Transport.Input;
        while (true)
        {
            var read = await input.ReadAsync();
            string head = Encoding.ASCII.GetString(read.Buffer.ToArray());
            int end = head.IndexOf("\r\n\r\n");
            if (end >= 0)
            {
                input.AdvanceTo(read.Buffer.GetPosition(end + 4));
                if (!head.StartsWith("CONNECT ")) return;
                await connection.Transport.Output.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                break;
            }
            if (read.IsCompleted) return;
            input.AdvanceTo(read.Buffer.Start, read.Buffer.End);
        }
        await next(connection);
    });
    listen.UseHttps(cert);
}));
var app = builder.Build();
app.Run(async ctx =>
{
    var rq = ctx.Request;
    var rp = ctx.Response;
    string path = rq.Path.Value, host = rq.Host.Host;
    Console.WriteLine($"{rq.Method} {host} {path} cookies: {string.Join(",", rq.Cookies.Keys)}");
    var body = JsonNode.Parse(rq.Method == "POST" ? await new StreamReader(rq.Body).ReadToEndAsync() : "{}");
    string text = null, type = "application/json";
    byte[] data = null;
    if (host.EndsWith("googlevideo.com") && media.TryGetValue(int.Parse(rq.Query["itag"].ToString()), out var m) && videos.Any(v => v.Item1 == rq.Query["id"]))
    {
        // Only the range query parameter selects the bytes: FROM-TO, inclusive, TO may pass the end.
        byte[] all = File.ReadAllBytes(m.file);
        long[] range = rq.Query["range"].ToString().Split('-').Select(long.Parse).ToArray();
        long from = Math.Min(range[0], all.Length), to = Math.Min(range[1], all.Length - 1);
        data = all.Skip((int)from).Take((int)Math.Max(0, to - from + 1)).ToArray();
        type = "application/octet-stream";
    }
    else if (host.EndsWith("ytimg.com") || host.EndsWith("ggpht.com") || host == "img.youtube.com")
    {
        // Every image URL here answers the same 120x90 JPEG, even where the catalogue advertises
        // 640x480 or other sizes, unlike YouTube, which serves each image.
        data = jpg;
        type = "image/jpeg";
    }
    else if (path == "/watch" && videos.Any(v => v.Item1 == rq.Query["v"]))
    {
        text = WatchPage(rq.Query["v"]);
        type = "text/html";
    }
    else if (path == "/sw.js_data")
        text = ")]}'[[null,null,[[[null,null,null,null,null,null,null,null,null,null,null,null,null,\"CgdzdGFuZGlu\"]]]]]";
    else if (path == "/youtubei/v1/player")
        text = JsonSerializer.Serialize(Player((string)body["videoId"]), json);
    else if (path == "/youtubei/v1/next")
        text = JsonSerializer.Serialize(Next((string)body["playlistId"], (int?)body["playlistIndex"] ?? 0), json);
    else if (path == "/youtubei/v1/search")
        text = JsonSerializer.Serialize(Search((string)body["query"], (string)body["params"]), json);
    else if (path == "/channel/" + channel || path == "/user/" + user)
    {
        text = ChannelPage();
        type = "text/html";
    }
    else if (path == "/api/timedtext" && rq.Query["v"] == captioned)
    {
        text = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><timedtext format=\"3\"><body><p t=\"0\" d=\"1000\">Hello from the stand-in</p>" +
            "<p t=\"1000\" d=\"1000\">Second caption</p></body></timedtext>";
        type = "text/xml";
    }
    if (text != null) data = Encoding.UTF8.GetBytes(text);
    if (data == null)
    {
        rp.StatusCode = 404;
        return;
    }
    rp.ContentType = type;
    rp.ContentLength = data.Length;
    await rp.Body.WriteAsync(data);
});
await app.StartAsync();
File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem());
Console.WriteLine("ready");
await app.WaitForShutdownAsync();
