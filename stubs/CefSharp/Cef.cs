// Stand-in for the CefSharp browser runtime: no Chromium engine runs here. Initialize keeps the
// user agent for the stand-in ChromiumWebBrowser, which loads pages over plain HTTP.
using System;
using System.Collections.Generic;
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
        internal static readonly HttpClient Client = new HttpClient();

        public static bool? IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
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
