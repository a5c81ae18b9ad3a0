// Stand-in for the CefSharp browser runtime: no Chromium engine runs here. Initialize builds the
// HTTP client of the stand-in ChromiumWebBrowser, which loads pages over plain HTTP, with the user
// agent and the proxy command-line arguments: proxy-server (ip:port or ip:port@user:pw),
// no-proxy-server, or neither for the system's proxy.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace CefSharp
{
    public class CefSettings
    {
        public string UserAgent { get; set; }
        public string CachePath { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        internal static HttpClient Client = new HttpClient();

        public static bool? IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            var handler = new HttpClientHandler();
            if (settings.CefCommandLineArgs.TryGetValue("proxy-server", out var proxyServer))
            {
                var parts = proxyServer.Split(new[] { '@' }, 2);
                var proxy = new WebProxy(parts[0]);
                if (parts.Length == 2)
                {
                    var login = parts[1].Split(new[] { ':' }, 2);
                    proxy.Credentials = new NetworkCredential(login[0], login[1]);
                }
                handler.Proxy = proxy;
            }
            else if (settings.CefCommandLineArgs.ContainsKey("no-proxy-server"))
            {
                handler.UseProxy = false;
            }
            Client = new HttpClient(handler);
            if (!string.IsNullOrEmpty(settings.UserAgent))
            {
                Client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", settings.UserAgent);
            }
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }

    public class BrowserFrame
    {
        public bool IsMain { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public BrowserFrame Frame { get; set; }
    }
}
