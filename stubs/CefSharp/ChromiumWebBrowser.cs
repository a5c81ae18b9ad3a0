// Stand-in for CefSharp's WPF browser element: it renders nothing. LoadUrlAsync fetches the page
// over HTTP, whatever its status, and raises FrameLoadEnd for the main frame; GetSourceAsync
// returns that page's HTML. When the proxy asks for a user and password, RequestHandler is asked
// for them, as Chromium does. It touches no WPF state, so it may be called from a worker thread.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : FrameworkElement, IWebBrowser
    {
        private string _html = string.Empty;
        private HttpClient _client;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public IRequestHandler RequestHandler { get; set; }

        public async Task LoadUrlAsync(string url)
        {
            try
            {
                // Built at the first load, after Cef.Initialize has taken the settings.
                _client = _client ?? Cef.CreateClient(new ProxyLogin(this));
                var response = await _client.GetAsync(url);
                _html = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                // A page that cannot be reached loads as an empty one, as a browser shows its
                // error page.
                _html = string.Empty;
            }
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Frame = new BrowserFrame { IsMain = true } });
        }

        public Task<string> GetSourceAsync()
        {
            return Task.FromResult(_html);
        }

        // Hands the proxy's challenge to the browser's RequestHandler and its answer back to the
        // HTTP client.
        private class ProxyLogin : ICredentials, IAuthCallback
        {
            private readonly ChromiumWebBrowser _browser;
            private NetworkCredential _credential;

            public ProxyLogin(ChromiumWebBrowser browser)
            {
                _browser = browser;
            }

            public NetworkCredential GetCredential(Uri uri, string authType)
            {
                _credential = null;
                var handler = _browser.RequestHandler;
                if (handler != null && handler.GetAuthCredentials(_browser, null, uri.ToString(), true, uri.Host, uri.Port, null, authType, this))
                {
                    return _credential;
                }
                return null;
            }

            public void Continue(string username, string password)
            {
                _credential = new NetworkCredential(username, password);
            }

            public void Dispose()
            {
            }
        }
    }
}
