using System;
using System.Reflection;
using CefSharp;
using CefSharp.Handler;

namespace Minetia
{
    /// <summary>
    /// 浏览器的代理认证：Chromium的proxy-server参数不能带账号密码，代理要求认证时由这里交出设置中的代理账号密码
    /// </summary>
    public class ProxyRequestHandler : RequestHandler
    {
        protected override bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            try
            {
                var proxyUser = Properties.Settings.Default.ProxyUser;
                var proxyPw = Properties.Settings.Default.ProxyPw;
                //只在自定义代理（ProxyMode为2）并设了账号密码时回答代理的认证
                if (isProxy && Properties.Settings.Default.ProxyMode == 2 && !string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(proxyPw))
                {
                    using (callback)
                    {
                        callback.Continue(proxyUser, proxyPw);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
            return false;
        }
    }
}
