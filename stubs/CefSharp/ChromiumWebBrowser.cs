// Stand-in for CefSharp's WPF browser element: it renders nothing. LoadUrlAsync fetches the page
// over HTTP, whatever its status, and raises FrameLoadEnd for the main frame; GetSourceAsync
// returns that page's HTML. It touches no WPF state, so it may be called from a worker thread.
using System;
using System.Threading.Tasks;
using System.Windows;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : FrameworkElement
    {
        private string _html = string.Empty;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public async Task LoadUrlAsync(string url)
        {
            try
            {
                var response = await Cef.Client.GetAsync(url);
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
    }
}
