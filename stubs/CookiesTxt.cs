// Stand-in for the CookiesTxt package, which NuGet does not serve here: reads a Netscape cookies.txt file.
using System;
using System.IO;
using System.Net;

namespace CookiesTxt
{
    public static class Parser
    {
        // Each line: domain, include-subdomains flag, path, secure flag, expiry (Unix seconds), name, value; tab separated.
        public static CookieCollection ParseFileAsCookieCollection(string path)
        {
            var cookies = new CookieCollection();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.StartsWith("#HttpOnly_") ? raw.Substring(10) : raw;
                string[] f = line.Split('\t');
                if (line.StartsWith("#") || f.Length < 7) continue;
                var cookie = new Cookie(f[5], f[6], f[2], f[0]) { Secure = f[3] == "TRUE", HttpOnly = line != raw };
                if (long.TryParse(f[4], out long exp) && exp > 0)
                    cookie.Expires = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                cookies.Add(cookie);
            }
            return cookies;
        }
    }
}
