// Stand-in for the SimpleHTTP package, which NuGet does not serve here: routes with {name} path parts,
// the two action delegates, a listen call and one response helper, on System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleHttp
{
    public delegate void HttpAction(HttpListenerRequest request, HttpListenerResponse response, Dictionary<string, string> args);
    public delegate Task HttpActionAsync(HttpListenerRequest request, HttpListenerResponse response, Dictionary<string, string> args);

    public static class Route
    {
        static List<(string method, string[] parts, HttpActionAsync act)> routes = new List<(string, string[], HttpActionAsync)>();

        public static void Add(string path, HttpAction act, string method = "GET")
        {
            Add(path, (rq, rp, args) => { act(rq, rp, args); return Task.CompletedTask; }, method);
        }
        public static void Add(string path, HttpActionAsync act, string method = "GET")
        {
            lock (routes) routes.Add((method, path.Trim('/').Split('/'), act));
        }

        // Finds the route for a request and fills args with its {name} path parts and query values.
        static HttpActionAsync Find(HttpListenerRequest rq, Dictionary<string, string> args)
        {
            string[] parts = rq.Url.AbsolutePath.Trim('/').Split('/');
            lock (routes)
            {
                foreach (var r in routes)
                {
                    if (r.method != rq.HttpMethod || r.parts.Length != parts.Length) continue;
                    bool ok = true;
                    for (int i = 0; i < parts.Length && ok; i++)
                    {
                        if (r.parts[i].StartsWith("{") && r.parts[i].EndsWith("}"))
                            args[r.parts[i].Trim('{', '}')] = WebUtility.UrlDecode(parts[i]);
                        else
                            ok = r.parts[i] == parts[i];
                    }
                    if (ok) return r.act;
                }
            }
            return null;
        }

        public static async Task OnHttpRequestAsync(HttpListenerContext ctx)
        {
            var args = new Dictionary<string, string>();
            foreach (string key in ctx.Request.QueryString.AllKeys)
                if (key != null) args[key] = ctx.Request.QueryString[key];
            try
            {
                HttpActionAsync act = Find(ctx.Request, args);
                if (act == null)
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.AsText("Not found", "text/plain");
                }
                else await act(ctx.Request, ctx.Response, args);
            }
            catch (Exception e)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.AsText(e.Message, "text/plain");
            }
            finally
            {
                ctx.Response.Close();
            }
        }
    }

    public static class HttpServer
    {
        public static async Task ListenAsync(int port, CancellationToken token)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            using (token.Register(listener.Stop))
            {
                while (!token.IsCancellationRequested)
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    _ = Task.Run(() => Route.OnHttpRequestAsync(ctx));
                }
            }
        }
    }

    public static class ResponseExtensions
    {
        public static void AsText(this HttpListenerResponse response, string text, string mime = "text/html")
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.ContentType = mime + "; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }
    }

    public static class RequestExtensions
    {
        public static string Body(this HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
