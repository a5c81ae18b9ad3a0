// Stand-in for the CefSharp browser runtime: no Chromium engine runs here. Initialize keeps the
// settings from which each stand-in ChromiumWebBrowser builds its HTTP client: the user agent and
// the proxy command-line arguments, proxy-server (ip:port, as Chromium takes it, with no user or
// password), no-proxy-server, or neither for the system's proxy.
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
        private static CefSettings _settings = new CefSettings();

        public static bool? IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            _settings = settings;
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        // A proxy that asks for a user and password gets them from proxyCredentials.
        internal static HttpClient CreateClient(ICredentials proxyCredentials)
        {
            var handler = new HttpClientHandler();
            if (_settings.CefCommandLineArgs.TryGetValue("proxy-server", out var proxyServer))
            {
                handler.Proxy = new WebProxy(proxyServer) { Credentials = proxyCredentials };
            }
            else if (_settings.CefCommandLineArgs.ContainsKey("no-proxy-server"))
            {
                handler.UseProxy = false;
            }
            var client = new HttpClient(handler);
            if (!string.IsNullOrEmpty(_settings.UserAgent))
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", _settings.UserAgent);
            }
            return client;
        }
    }

    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IAuthCallback : IDisposable
    {
        void Continue(string username, string password);
    }

    public interface IRequestHandler
    {
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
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

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        bool IRequestHandler.GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return GetAuthCredentials(chromiumWebBrowser, browser, originUrl, isProxy, host, port, realm, scheme, callback);
        }

        protected virtual bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }
    }
}
