using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
namespace Minetia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        public ObservableCollection<WaProfile> WaProfileList { get; }
        public ChromiumWebBrowser gBrowser;
        public bool _isRun;
        public CancellationTokenSource _cts = new CancellationTokenSource();
        public int _failCount;
        public string _keyWord = string.Empty;
        public List<KeyWordInfo> _kwList = new List<KeyWordInfo>();
        /// <summary>
        /// 初始化主窗口
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                //初始化代理
                InitializeHc();
                //绑定数据，列表要在DataContext之前创建
                WaProfileList = new ObservableCollection<WaProfile>();
                DataContext = this;
                GlobalVars.GlobalHcApp = new HttpClient();
                //从服务器上获取爬取配置和UserAgent
                InitializeConf();
                //同步关键字
                new Keyword().SyncKeyword();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                //初始化CEF类
                InitializeCef();
                gBrowser = new ChromiumWebBrowser();
                gBrowser.RequestHandler = new ProxyRequestHandler();
                gBrowser.FrameLoadEnd += GoogleBrowser_FrameLoadEnd;
                gridWeb.Children.Add(gBrowser);
                //检查更新
                CheckUpdate();
                //检查登录状态
                CheckLoginStatus();
                //测试网络
                TestNet();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #region 初始化
        #region 初始化Cef内核
        /// <summary>
        /// 初始化Cef内核
        /// </summary>
        public void InitializeCef()
        {
            try
            {
                var isInitialized = Cef.IsInitialized;
                if (isInitialized == null || !(bool)isInitialized)
                {
                    //设置独立的UserAgent和缓存路径区分软件
                    var cachePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                    var settings = new CefSettings();
                    settings.UserAgent = Properties.Settings.Default.UserAgent;
                    settings.CachePath = cachePath;
                    switch (Properties.Settings.Default.ProxyMode)
                    {
                        case 2:
                            //socks5网络代理设置
                            var proxyIp = Properties.Settings.Default.ProxyIp;
                            var proxyPort = Properties.Settings.Default.ProxyPort;
                            //proxy-server只能是ip:port，代理的账号密码由浏览器的ProxyRequestHandler提供
                            var proxyStr = proxyIp + ":" + proxyPort;
                            settings.CefCommandLineArgs.Add("proxy-server", proxyStr);
                            break;
                        case 3:
                            //none禁用网络代理
                            settings.CefCommandLineArgs.Add("no-proxy-server", "1");
                            break;
                        case 1:
                        default:
                            //System系统默认网络代理，不作任何修改
                            break;
                    }
                    Cef.Initialize(settings);
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 初始化C#爬取代理
        /// <summary>
        /// 初始化C#爬取代理
        /// </summary>
        public void InitializeHc()
        {
            try
            {
                HttpClientHandler hcHandler;
                switch (Properties.Settings.Default.ProxyMode)
                {
                    case 2:
                        //socks5网络代理设置
                        var proxy = Properties.Settings.Default.ProxyIp + ":" + Properties.Settings.Default.ProxyPort;
                        var proxyUser = Properties.Settings.Default.ProxyUser;
                        var proxyPw = Properties.Settings.Default.ProxyPw;
                        var proxyCredentials = new NetworkCredential(proxyUser, proxyPw);
                        IWebProxy proxyConf;
                        if (string.IsNullOrEmpty(proxyUser))
                        {
                            proxyConf = new WebProxy(proxy);
                        }
                        else
                        {
                            proxyConf = new WebProxy(proxy)
                            {
                                Credentials = proxyCredentials,
                            };
                        }
                        hcHandler = new HttpClientHandler()
                        {
                            UseProxy = true,
                            Proxy = proxyConf
                        };
                        break;
                    case 3:
                        //none禁用网络代理
                        hcHandler = new HttpClientHandler()
                        {
                            UseProxy = false,
                            Proxy = null
                        };
                        break;
                    case 1:
                    default:
                        //System系统默认网络代理，不作任何修改
                        hcHandler = new HttpClientHandler();
                        break;
                }
                GlobalVars.GlobalHcWhatsapp = new HttpClient(hcHandler);
                //设置默认UserAgent和其他Header
                GlobalVars.GlobalHcWhatsapp.DefaultRequestHeaders.Add("User-Agent", Properties.Settings.Default.UserAgent);//设置爬取探探的UserAgent
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 从服务器上获取爬取配置和UserAgent
        /// <summary>
        /// 从服务器上获取爬取配置和UserAgent
        /// </summary>
        public async void InitializeConf()
        {
            try
            {
                var request = new CelAppNet();
                Hashtable hashtable = new Hashtable
                {
                };
                var requestApi = await request.PostAsync("getConf", JsonConvert.SerializeObject(hashtable));
                if (requestApi == 1)
                {
                    var jo = request.Jo;
                    if (jo != null)
                    {
                        var result = (int)jo["result"];
                        if (result == 1)
                        {
                            //如果user_agent返回不为空，则更新整个软件统一使用的user_agent
                            if (!string.IsNullOrEmpty(jo["user_agent"].ToString()))
                            {
                                Properties.Settings.Default.UserAgent = jo["user_agent"].ToString();
                            }
                            //如果conf返回不为空，则更新用户使用的conf配置
                            if (!string.IsNullOrEmpty(jo["conf"].ToString()))
                            {
                                Properties.Settings.Default.Conf = jo["conf"].ToString();
                            }
                            Properties.Settings.Default.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 检查软件升级更新
        /// <summary>
        /// 检查软件升级更新
        /// </summary>
        public async void CheckUpdate()
        {
            try
            {
                MinetiaApp minetiaApp = new MinetiaApp();
                var result = await minetiaApp.CheckUpdateAsync();
                switch (result)
                {
                    case 2:
                        if (System.Windows.MessageBox.Show("发现新版本，建议更新使用，确定要更新吗", "软件更新", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            if (minetiaApp.Update())
                            {
                                Close();
                            }
                            else if (System.Windows.MessageBox.Show("自动更新失败，请尝试手动官网下载更新", "更新失败", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/#download", UseShellExecute = true, CreateNoWindow = false });
                            }
                        }
                        break;
                    case 3:
                        System.Windows.MessageBox.Show("发现新版本，请更新", "软件更新", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Question);
                        if (minetiaApp.Update())
                        {
                            Close();
                        }
                        else if (System.Windows.MessageBox.Show("自动更新失败，请尝试手动官网下载更新", "更新失败", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/#download", UseShellExecute = true, CreateNoWindow = false });
                        }
                        break;
                    case 4:
                        if (minetiaApp.Update())
                        {
                            Close();
                        }
                        else if (System.Windows.MessageBox.Show("自动更新失败，请尝试手动官网下载更新", "更新失败", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/#download", UseShellExecute = true, CreateNoWindow = false });
                        }
                        break;
                    case 0:
                    case 1:
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 检查登录状态
        /// <summary>
        /// 检查登录状态
        /// </summary>
        public void CheckLoginStatus()
        {
            try
            {
                if (string.IsNullOrEmpty(Properties.Settings.Default.Account) || string.IsNullOrEmpty(Properties.Settings.Default.UserId) || string.IsNullOrEmpty(Properties.Settings.Default.Token))
                {
                    new MinetiaApp().ShowLoginDialog();
                }
                else
                {
                    GetAccountInfo();
                }

            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
                new MinetiaApp().ShowLoginDialog();
            }
        }
        #endregion
        #region 测试网络
        /// <summary>
        /// 测试网络
        /// </summary>
        public async void TestNet()
        {
            try
            {
                var result = await new MinetiaApp().TestNetAsync();
                if (result == 200)
                {
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        textBlockStatus.Text = "网络正常";
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
                else
                {
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        textBlockStatus.Text = "网络异常，网络无法正常访问WhatsApp";
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 获取账号信息
        /// <summary>
        /// 获取账号信息
        /// </summary>
        private async void GetAccountInfo()
        {
            try
            {
                var request = new CelAppNet();
                Hashtable hashtable = new Hashtable
                {
                };
                var requestApi = await request.PostAsync("getAccountInfo", JsonConvert.SerializeObject(hashtable));
                if (requestApi != 0)
                {
                    if (requestApi == 1)
                    {
                        var jo = request.Jo;
                        if (jo != null)
                        {
                            var result = (int)jo["result"];
                            if (result != 0)
                            {
                                if (result == 1)
                                {
                                    Properties.Settings.Default.Level = (int)jo["data"]["level"];
                                    Properties.Settings.Default.Save();
                                    if ((int)jo["data"]["level"] >3)
                                    {
                                        new WindowPermission("试用会员，每天有30个爬取名额，需要更多名额，请升级会员") { Owner = this }.ShowDialog();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #endregion

        #region 常用业务逻辑
        #region 开始爬取事件
        /// <summary>
        /// 开始爬取事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonSingleCollect_Click(object sender, RoutedEventArgs e)
        {
            StartSingleCollect();
        }
        #endregion
        #region 文本框回车事件
        /// <summary>
        /// 文本框回车事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxKeyWord_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    if (!_isRun)
                    {
                        StartSingleCollect();
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 开始爬取
        /// <summary>
        /// 开始爬取
        /// </summary>
        private async void StartSingleCollect()
        {
            new MinetiaApp().ResetCollectCount();
            try
            {
                //判断爬取名额
                if (Properties.Settings.Default.Level > 3 && Properties.Settings.Default.CollectCount >= 30)
                {
                    new WindowPermission("试用会员每天有30个爬取名额，今天名额已用完，请明天再来或升级会员") { Owner = this }.ShowDialog();
                    return;
                }
                string keyWord = textBoxKeyWord.Text.Trim().ToLower();
                if (string.IsNullOrEmpty(keyWord))
                {
                    Tip("请输入关键词");
                    return;
                }
                if (_isRun)
                {
                    StopShow();
                    return;
                }
                StartShow();
                textBlockStatus.Text = "检测网络中...";
                var result = await new MinetiaApp().TestNetAsync();
                switch (result)
                {
                    case 0:
                        StopShow();
                        await Dispatcher.BeginInvoke(new Action(() =>
                        {
                            //显示软件简介
                            stackPanelIntro.Visibility = Visibility.Visible;
                            textBlockIntro.Text = "网络异常，网络无法打开WhatsApp网站，请确保网络正常";
                            textBlockStatus.Text = "网络异常，网络无法打开WhatsApp网站，请确保网络正常";
                            Tip("网络无法打开WhatsApp网站，请确保网络正常");
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                        return;
                    case 200:
                        textBlockStatus.Text = "网络正常";
                        if (_isRun)
                        {
                            //只有在栈内关键词变化的情况下，才会进行分词查询
                            if (keyWord != _keyWord || _kwList.Count <= 0)
                            {
                                _kwList = new Keyword().GetSimilarKeyword(keyWord);
                                if (_kwList == null || _kwList.Count <= 0)
                                {
                                    _kwList = _kwList ?? new List<KeyWordInfo>();
                                    _kwList.Add(new KeyWordInfo
                                    {
                                        KeyWord = keyWord,
                                        Page = 1,
                                        Status = 1,
                                    });
                                }
                                WaProfileList.Clear();//只有在变化之后清空列表
                                _keyWord = keyWord;
                            }
                            _cts = new CancellationTokenSource();
                            Task.Run(delegate
                            {
                                SingleCollect();
                            }, _cts.Token);
                        }
                        break;
                    case 429:
                        StopShow();
                        await Dispatcher.BeginInvoke(new Action(() =>
                        {
                            //显示软件简介
                            stackPanelIntro.Visibility = Visibility.Visible;
                            textBlockIntro.Text = "爬取太频繁，请过段时间再来或尝试切换IP";
                            textBlockStatus.Text = "爬取太频繁，请过段时间再来或尝试切换IP";
                            Tip("爬取太频繁，请过段时间再来或尝试切换IP");
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                        break;
                    default:
                        StopShow();
                        await Dispatcher.BeginInvoke(new Action(() =>
                        {
                            //显示软件简介
                            stackPanelIntro.Visibility = Visibility.Visible;
                            textBlockIntro.Text = "网络异常，网络无法访问WhatsApp网站，请确保网络正常";
                            textBlockStatus.Text = "网络异常，网络无法访问WhatsApp网站，请确保网络正常";
                            Tip("网络无法访问WhatsApp网站，请确保网络正常");
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                        break;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
                System.Windows.MessageBox.Show("爬取失败，请尝试重启软件", "失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
        #region 爬取谷歌网站过程
        /// <summary>
        /// 爬取谷歌网站过程
        /// </summary>
        public void SingleCollect()
        {
            //记下本次爬取的取消源，停止后重新开始会换新的_cts，旧线程仍按自己的取消源退出
            var cts = _cts;
            try
            {
                var minTime = Properties.Settings.Default.MinTime;
                var maxTime = Properties.Settings.Default.MaxTime;
                var intervalTime = Properties.Settings.Default.IntervalTime;
                _failCount = 0;
                while (_kwList != null && _kwList.Count > 0 && _failCount <= 3)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    //使用上次爬取的页面爬取
                    int pageStart = new Keyword().CheckCollectStatus(_kwList[0].KeyWord);
                    if (pageStart == 0)//页码为0表示该关键词已经爬取完成了，跳过该关键词
                    {
                        _kwList.RemoveAt(0);
                        continue;
                    }
                    else//这次打开应用可以继续爬取其他关键词与其他页码
                    {
                        if (pageStart >= 30)
                        {
                            _kwList.RemoveAt(0);
                            continue;
                        }
                        _kwList[0].Page = pageStart;
                    }
                    while (_kwList[0] != null && _kwList[0].Page <= 30 && _kwList[0].Status == 1 && _failCount <= 3)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        try
                        {
                            int start = (_kwList[0].Page - 1) * 10;
                            if (start < 0)
                            {
                                start = 0;
                            }
                            _kwList[0].Page++;
                            new Keyword().UpdateSonKeywordPage(_kwList[0].KeyWord, _kwList[0].Page);
                            var url = "https://www.google.com/search?q=" + Uri.EscapeDataString(_kwList[0].KeyWord) + "+site:https://wa.me&start=" + start.ToString();
                            gBrowser.LoadUrlAsync(url);
                            Thread.Sleep(new Random().Next(minTime * 1000,maxTime* 1000)*10+intervalTime * 1000);
                        }
                        catch (Exception ex)
                        {
                            new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
                        }
                    }
                    _kwList.RemoveAt(0);
                    Thread.Sleep(1000);
                }
                StopShow();
            }
            catch (OperationCanceledException)
            {
                //已重新开始时不能停掉新的爬取
                if (cts == _cts)
                {
                    StopShow();
                }
            }
            catch (Exception ex)
            {
                StopShow();
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 爬取完成事件
        /// <summary>
        /// 爬取完成事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GoogleBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            try
            {
                if (e.Frame.IsMain)
                {
                    GetWaHrefSingle();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        /// <summary>
        /// 提取google搜索结果的WhatsApp链接并爬取
        /// </summary>
        public async void GetWaHrefSingle()
        {
            try
            {
                var html = await gBrowser.GetSourceAsync();
                var gSearch = new GSearch();
                var result = gSearch.GetWaHref(html, _kwList[0].KeyWord);
                switch (result)
                {
                    case 1:
                        _failCount = 0;
                        new Keyword().UpdateSonKeywordStatus(_kwList[0].KeyWord, 1);
                        var minTime = Properties.Settings.Default.MinTime;
                        var maxTime = Properties.Settings.Default.MaxTime;
                        //根据用户爬取配置获取是否完整WhatsApp个人资料，以及对应的隐藏规则
                        JObject joConf = (JObject)JsonConvert.DeserializeObject(Properties.Settings.Default.Conf);
                        foreach (var item in gSearch.UrlList)
                        {
                            _cts.Token.ThrowIfCancellationRequested();
                            //判断爬取名额
                            if (Properties.Settings.Default.Level > 3 && Properties.Settings.Default.CollectCount >= 30)
                            {
                                StopShow();
                                if (System.Windows.MessageBox.Show("试用会员每天有30个爬取名额，今天名额已用完，请明天再来或升级会员", "没有名额", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    new MinetiaApp().Upgrade();
                                }
                                return;
                            }
                            Task.Run(async delegate
                            {
                                var collect = new Collect();
                                var request = await collect.CollectWhatsappAsync(item.Url);
                                switch (request)
                                {
                                    case 1:
                                    case 3:
                                        try
                                        {
                                            if (Properties.Settings.Default.Level > 3 && (bool)joConf["hideData"])
                                            {
                                                //隐藏部分数据，根据用户配置，试用会员客户可以在设置中关闭此功能
                                                collect.WhatsAppProfile.Phone = new Regex(@"(?<=\+\d{3})\d{3}").Replace(collect.WhatsAppProfile.Phone, "***", 1);
                                                if (!string.IsNullOrEmpty(collect.WhatsAppProfile.Email))
                                                {
                                                    collect.WhatsAppProfile.Email = new Regex(".{3}@").Replace(collect.WhatsAppProfile.Email, "***@", 1);
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {

                                        }
                                        await Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            if (!string.IsNullOrEmpty(collect.WhatsAppProfile.WaAccount))
                                            {
                                                WaProfileList.Add(collect.WhatsAppProfile);
                                            }
                                            textBlockStatus.Text = "已爬取：" + WaProfileList.Count + "条";
                                        }), System.Windows.Threading.DispatcherPriority.Normal);
                                        break;
                                    case 407:
                                        StopShow();
                                        System.Windows.MessageBox.Show("网络无法访问WhatsApp，请正确设置网络", "网络异常", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                        break;
                                    case 429:
                                        StopShow();
                                        System.Windows.MessageBox.Show("爬取太频繁，请过段时间再来或尝试切换IP", "操作频繁", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                                        break;
                                    default:
                                        break;
                                }
                            }, _cts.Token);
                            Thread.Sleep(new Random().Next(minTime*1000,maxTime*1000));
                        }
                        break;
                    case 2:
                        _kwList[0].Status = 2;
                        new Keyword().UpdateSonKeywordStatus(_kwList[0].KeyWord, 2);
                        break;
                    case 429:
                        StopShow();
                        System.Windows.MessageBox.Show("爬取太频繁，请歇一会或尝试切换IP", "操作频繁", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        break;
                    case 0:
                    default:
                        _failCount++;
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                StopShow();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #endregion

        #region Start_Stop按钮
        #region 开始按钮
        /// <summary>
        /// 开始按钮
        /// </summary>
        public void StartShow()
        {
            try
            {
                //隐藏Readme文本框
                stackPanelIntro.Visibility = Visibility.Collapsed;
                _isRun = true;
                wrapPanelAction.IsEnabled = false;
                gridStatus.Visibility = Visibility.Visible;
                imageStart.Source = new BitmapImage(new Uri("/icon/icon_disable.png", UriKind.Relative));
                textBlockStart.Text = "停止";
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 停止按钮
        /// <summary>
        /// 停止按钮
        /// </summary>
        public async void StopShow()
        {
            try
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                }
                _isRun = false;
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    gridStatus.Visibility = Visibility.Collapsed;
                    wrapPanelAction.IsEnabled = true;
                    imageStart.Source = new BitmapImage(new Uri("/icon/icon_search.png", UriKind.Relative));
                    textBlockStart.Text = "开始";
                }), System.Windows.Threading.DispatcherPriority.Normal);
                new MinetiaApp().UploadAsync();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #endregion

        #region Menu菜单栏
        #region 查看爬取记录
        /// <summary>
        /// 查看爬取记录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemCollectRecord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (Window window in System.Windows.Application.Current.Windows)
                {
                    if (window.Name == "wcr")
                    {
                        window.WindowState = WindowState.Normal;
                        window.Activate();
                        return;
                    }
                }
                WindowCollectRecord w = new WindowCollectRecord();
                w.Show();
                return;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 退出登录
        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemLogout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (System.Windows.MessageBox.Show("确定要退出WhatsApp探探账号吗？", "退出账号", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    //清除Token
                    Properties.Settings.Default.Token = string.Empty;
                    Properties.Settings.Default.UserId = string.Empty;
                    Properties.Settings.Default.Save();
                    foreach (Window window in System.Windows.Application.Current.Windows)
                    {
                        if (window != this && window.Name != "wl")
                        {
                            window.Close();
                        }
                    }
                    CheckLoginStatus();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
                System.Windows.MessageBox.Show("账号退出失败，请尝试重启软件", "失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
        #region 批量爬取
        /// <summary>
        /// 批量爬取
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemBatchCollect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (Window window in System.Windows.Application.Current.Windows)
                {
                    if (window.Name == "wbc")
                    {
                        window.WindowState = WindowState.Normal;
                        window.Activate();
                        return;
                    }
                }
                WindowBatchCollect w = new WindowBatchCollect
                {
                    Owner = this
                };
                w.Show();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 使用说明
        /// <summary>
        /// 使用说明
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemInduction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/help?o=overview", UseShellExecute = true, CreateNoWindow = false });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 获取教程
        /// <summary>
        /// 获取教程
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/help?o=collect", UseShellExecute = true, CreateNoWindow = false });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 联系我们
        /// <summary>
        /// 联系我们
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemContactUs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new WindowContactUs
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 关于软件
        /// <summary>
        /// 关于软件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemAboutSoft_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new WindowAboutSoft
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 网络代理设置
        /// <summary>
        /// 网络代理设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemProxy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new WindowProxy
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 爬取设置
        /// <summary>
        /// 爬取设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new WindowSettings
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 账号管理
        /// <summary>
        /// 账号管理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new WindowAccount { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 进入个人中心
        /// <summary>
        /// 进入个人中心
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemPersonal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/personal", UseShellExecute = true, CreateNoWindow = false });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 导出数据
        /// <summary>
        /// 导出数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataGridWa.SelectedItem != null)
                {
                    List<WaProfile> waProfiles = new List<WaProfile>();
                    foreach (WaProfile item in dataGridWa.SelectedItems)
                    {
                        waProfiles.Add(item);
                    }
                    new WindowExport(waProfiles)
                    {
                        Owner = this
                    }.ShowDialog();
                }
                else
                {
                    System.Windows.MessageBox.Show("请先选择要导出的", "未选择", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
                System.Windows.MessageBox.Show("导出失败：" + ex.Message, "导出失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
        #region VIP会员
        /// <summary>
        /// VIP会员
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemPermission_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new MinetiaApp().Upgrade();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 科学上网
        /// <summary>
        /// 科学上网
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemIndex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root, UseShellExecute = true, CreateNoWindow = false });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #region 更多服务
        /// <summary>
        /// 更多服务
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemMore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Properties.Settings.Default.Root + "/more", UseShellExecute = true, CreateNoWindow = false });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #endregion

        #region 关闭主窗口事件
        /// <summary>
        /// 关闭主窗口事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Cef.Shutdown();
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion

        #region 数据表格事件
        #region 数据表格双击复制事件
        /// <summary>
        /// 数据表格双击复制事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGridWa_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var wa = (sender as System.Windows.Controls.DataGrid).CurrentItem as WaProfile;
                if (wa != null)
                {
                    var cell = (sender as System.Windows.Controls.DataGrid).CurrentCell;
                    if (cell.Column != null)
                    {
                        var t = cell.Column.Header.ToString();
                        string text = string.Empty;
                        switch (t)
                        {
                            case "邮箱":
                                text = wa.Email;
                                break;
                            case "电话":
                                text = wa.Phone;
                                break;
                            case "WhatsApp账号":
                                text = wa.WaAccount;
                                break;
                            case "姓名":
                                text = wa.WaName;
                                break;
                            case "网站":
                                text = wa.Websites;
                                break;
                            case "行业":
                                text = wa.Categories;
                                break;
                            case "WhatsApp链接":
                                text = wa.WaUrl;
                                break;
                            case "Facebook链接":
                                text = wa.FbHref;
                                break;
                            case "Instagram链接":
                                text = wa.IgHref;
                                break;
                            case "地址":
                                text = wa.Address;
                                break;
                            default:
                                break;
                        }
                        if (!string.IsNullOrEmpty(text))
                        {
                            if (Properties.Settings.Default.Level > 3)
                            {
                                if (System.Windows.MessageBox.Show("试用会员不支持复制到剪贴板，升级会员解锁权限", "没有权限", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    new MinetiaApp().Upgrade();
                                }
                                return;
                            }
                            System.Windows.Clipboard.SetText(text);
                            Tip("已复制到剪贴板！");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType() + "：" + ex.Message);
            }
        }
        #endregion
        #endregion

        #region 公用函数
        public void Tip(string msg)
        {
            //弹出提示信息，msg：提示内容
            try
            {
                new WindowTip(msg) { Owner = this }.Show();
            }
            catch (Exception)
            {

            }
        }
        public void Tip(string msg,int time)
        {
            //弹出提示信息，msg：提示内容
            try
            {
                new WindowTip(msg,time) { Owner = this }.Show();
            }
            catch (Exception)
            {

            }
        }
        #endregion
    }
}
