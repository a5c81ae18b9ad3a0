/*
 * Keeps a per-user keyword queue in the SQLite table sp_keyword and runs a batch crawl over it.
 * Keywords are added, imported or deleted through the grid, and ShowKeyWord reloads the grid after
 * each change. Start loads the pending keywords, tests the network and runs BatchCollect on a
 * worker thread. BatchCollect expands each main keyword into similar keywords and drives the
 * embedded Chromium browser through Google result pages limited to wa.me. Each finished main-frame
 * load runs GetWaHref, which parses the page, feeds the failure counter and sub-keyword status
 * back to the loop, and starts one Collect task per link found; StopShow cancels the run and
 * resets the buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Net.Http;
using CefSharp;
using CefSharp.Wpf;

namespace Minetia
{
    /// <summary>
    /// WindowBatchCollect.xaml 的交互逻辑
    /// </summary>
    public partial class WindowBatchCollect : Window
    {
        /// <summary>
        /// Bound to the keyword grid through DataContext; ShowKeyWord clears and refills it from
        /// sp_keyword.
        /// </summary>
        public ObservableCollection<KeyWordInfo> KeyWordList { get; set; }
        /// <summary>
        /// Created in Window_Loaded, so any navigation before the window has loaded would find it
        /// null; BatchCollect loads each search page into it and GetWaHref reads the page back.
        /// </summary>
        public ChromiumWebBrowser gBrowser;

        /// <summary>
        /// Shared cancellation source: StartBatchCollect replaces it for each run, StopShow and
        /// Window_Closed cancel it, and GetWaHref checks it before each link.
        /// </summary>
        public CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Reset to 0 by BatchCollect at the start of a run; collect tasks raise it with
        /// Interlocked and show it in the status bar.
        /// </summary>
        public int _collectCount = 0;
        /// <summary>
        /// Pending main keywords for the current run, newest first; BatchCollect always works on
        /// element 0 and removes it when it is finished.
        /// </summary>
        public List<KeyWordInfo> _mainKwList = new List<KeyWordInfo>();
        /// <summary>
        /// Similar keywords for the current main keyword; GetWaHref reads element 0 as the keyword
        /// whose results page has just loaded.
        /// </summary>
        public List<KeyWordInfo> _sonKwList = new List<KeyWordInfo>();
        /// <summary>
        /// Set by StartShow and cleared by StopShow; the Start button uses it to choose between
        /// starting and stopping.
        /// </summary>
        public bool _isRun = false;
        /// <summary>
        /// Count of failed result pages since the last success; both crawl loops stop once it
        /// passes 3, so four failures in a row end the run.
        /// </summary>
        public int _failCount = 0;

        public WindowBatchCollect()
        {
            InitializeComponent();
            KeyWordList = new ObservableCollection<KeyWordInfo>();
            this.DataContext = this;
        }

        /// <summary>
        /// Numbers the grid rows from 1 by using each row's zero-based index as its header.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                e.Row.Header = e.Row.GetIndex() + 1;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Creates the browser in code, routes its requests through ProxyRequestHandler and hooks
        /// FrameLoadEnd before the first navigation, so no page load is missed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                gBrowser = new ChromiumWebBrowser();
                gBrowser.RequestHandler = new ProxyRequestHandler();
                gBrowser.FrameLoadEnd += GoogleBrowser_FrameLoadEnd;
                gridWeb.Children.Add(gBrowser);
                ShowKeyWord();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the grid with this user's keywords whose status is 1 (pending) or 2 (done),
        /// pending first, then newest first; other statuses are never shown.
        /// </summary>
        private void ShowKeyWord()
        {
            try
            {
                string uId = Properties.Settings.Default.UserId;
                // The user id is put straight into the SQL text, with each single quote doubled so
                // it stays inside the literal; a null id becomes an empty string.
                string sql = string.Format("SELECT keyword, kw_id, (CASE status WHEN 1 THEN '待爬取' WHEN 2 THEN '已爬取' ELSE '-' END ) AS status_desc, status, datetime(new_time, 'unixepoch', 'localtime') AS new_time FROM sp_keyword WHERE user_id='{0}' AND status IN (1,2) ORDER BY status, new_time DESC, keyword", (uId ?? string.Empty).Replace("'", "''"));

                CelSqlite cs = new CelSqlite();
                KeyWordList.Clear();

                cs.Query(sql, (reader) =>
                {
                // When the query returns no rows, the intro panel is shown in place of an empty
                // list.
                if (reader.HasRows)
                {
                    spIntro.Visibility = Visibility.Hidden;
                    while (reader.Read())
                    {
                        KeyWordList.Add(new KeyWordInfo()
                        {
                            KeyWord = reader["keyword"].ToString(),
                            KeyWordId = reader["kw_id"].ToString(),
                            NewTime = reader["new_time"].ToString(),
                            StatusDesc = reader["status_desc"].ToString(),
                            Status = int.Parse(reader["status"].ToString()),
                        });
                    }
                }
                else
                {
                    spIntro.Visibility = Visibility.Visible;
                }
            });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ButtonNew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveKeyword();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void TextBoxKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    SaveKeyword();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Adds the typed keyword, shared by the New button and the Return key.
        /// </summary>
        private void SaveKeyword()
        {
            try
            {
                // Keywords are stored trimmed and lower-cased, so "  Shoes " and "shoes" count as
                // the same keyword for the (user_id, keyword) conflict below.
                string keyword = textBoxKeyword.Text.Trim().ToLower();
                if (string.IsNullOrEmpty(keyword))
                {
                    MessageBox.Show("请输入关键词", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string uId = Properties.Settings.Default.UserId;
                // New ids are "kid_" plus the current Unix seconds plus 10 random characters; two
                // keywords added in the same second are kept apart only by the random part.
                string kId = "kid_" + new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString() + new CelString().GetRandomString(10, true, true, true, false, "");
                // Re-adding a keyword the user already has does not insert a row; it sets status
                // back to 1 and touches update_time, so a done keyword is queued again under its
                // old kw_id.
                const string sql = "INSERT INTO sp_keyword(user_id, kw_id, keyword) VALUES(@user_id, @kw_id, @keyword) ON CONFLICT(user_id, keyword) DO UPDATE SET status=1, update_time=strftime('%s', 'now')";
                List<SqlPara> paras = new List<SqlPara>();
                paras.Add(new SqlPara() { Name = "@user_id", Value = uId });
                paras.Add(new SqlPara() { Name = "@kw_id", Value = kId });
                paras.Add(new SqlPara() { Name = "@keyword", Value = keyword });

                CelSqlite cs = new CelSqlite();
                cs.Excute(sql, paras, (rows) =>
                {
                    // Either an insert or an update counts as a changed row; on success the box is
                    // cleared and the grid reloaded.
                    if (rows > 0)
                    {
                        textBoxKeyword.Text = string.Empty;
                        ShowKeyWord();
                    }
                    else
                    {
                        MessageBox.Show("添加失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("添加错误，请尝试重启软件。(" + ex.Message + ")", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes every selected row in one statement; SelectedItem is non-null only when at least
        /// one row is selected.
        /// </summary>
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataGridKeyword.SelectedItem != null)
                {
                    IList il = dataGridKeyword.SelectedItems;

                    string uId = Properties.Settings.Default.UserId;
                    string sql = "DELETE FROM sp_keyword WHERE user_id=@user_id AND kw_id IN(";
                    List<SqlPara> paras = new List<SqlPara>();
                    paras.Add(new SqlPara() { Name = "@user_id", Value = uId });
                    int i = 0;
                    // Each selected item gets its own numbered parameter; two selected rows give
                    // "IN(@kid1,@kid2," before the comma is trimmed and the bracket closed.
                    foreach (var item in il)
                    {
                        i++;
                        sql += "@kid" + i.ToString() + ",";
                        // Assumes each selected item is a KeyWordInfo, which holds while the grid
                        // is bound to KeyWordList.
                        paras.Add(new SqlPara() { Name = "@kid" + i.ToString(), Value = (item as KeyWordInfo).KeyWordId });
                    }
                    sql = sql.TrimEnd(',');
                    sql += ")";

                    CelSqlite cs = new CelSqlite();
                    cs.Excute(sql, paras, (rows) =>
                    {
                        if (rows > 0)
                        {
                            ShowKeyWord();
                        }
                        else
                        {
                            MessageBox.Show("删除失败");
                        }
                    });
                }
                else
                {
                    MessageBox.Show("请选择要删除的", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("删除错误，请尝试重启软件（" + ex.Message + ")", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports keywords from a text file, one per line, in one multi-row upsert.
        /// </summary>
        private void ButtonImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "文件类型 (*.txt)|*.txt";
                
                if (ofd.ShowDialog() == true)
                {
                    string content = System.IO.File.ReadAllText(ofd.FileName);
                    if (!string.IsNullOrEmpty(content))
                    {
                        // Splitting on '\n' only leaves any '\r' of Windows line ends on each
                        // item; the Trim below removes it.
                        string[] kList = content.Split('\n');
                        string uId = Properties.Settings.Default.UserId;
                        string sql = "INSERT INTO sp_keyword(user_id, kw_id, keyword) VALUES";
                        List<SqlPara> paras = new List<SqlPara>();
                        int i = 0;
                        foreach (var item in kList)
                        {
                            // Blank lines are skipped without using a parameter number, so
                            // "A\r\n\r\nb" gives two rows, @kw1="a" and @kw2="b".
                            if (!string.IsNullOrWhiteSpace(item))
                            {
                                i++;
                                // Each line gets its own id built the same way as in SaveKeyword.
                                string kId = "kid_" + new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString() + new CelString().GetRandomString(10, true, true, true, false, "");

                                sql += "(@user_id, @kid" + i.ToString() + ",@kw" + i.ToString() + "),";
                                paras.Add(new SqlPara() { Name = "@kw" + i.ToString(), Value = item.Trim().ToLower() });
                                paras.Add(new SqlPara() { Name = "@kid" + i.ToString(), Value = kId });
                            }
                        }
                        sql = sql.TrimEnd(',');
                        // Unlike SaveKeyword, a conflicting import also resets new_time, so
                        // re-imported keywords move to the top of the newest-first order.
                        sql += " ON CONFLICT(user_id, keyword) DO UPDATE SET status = 1, new_time = strftime('%s', 'now'), update_time = strftime('%s', 'now')";
                        // @user_id is added last; one named parameter is shared by every VALUES
                        // row, so its place in the list does not matter.
                        paras.Add(new SqlPara() { Name = "@user_id", Value = uId });

                        CelSqlite cs = new CelSqlite();
                        cs.Excute(sql, paras, (rows) =>
                        {
                            if (rows > 0)
                            {
                                ShowKeyWord();
                            }
                            else
                            {
                                MessageBox.Show("导入失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    }
                    else
                    {
                        MessageBox.Show("文件内没有关键词或格式错误", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("导入失败，请尝试重启软件（" + ex.Message + ")", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Works as a toggle: while a run is active it stops it, otherwise it checks the quota,
        /// loads the pending keywords and starts.
        /// </summary>
        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isRun)
                {
                    StopShow();
                }
                else
                {
                    // Called before the quota check so the check reads the count as left by that
                    // call.
                    new MinetiaApp().ResetCollectCount();

                    // Level above 3 with 30 or more collected is treated as an exhausted trial
                    // quota, and the run is refused.
                    if (Properties.Settings.Default.Level > 3 && Properties.Settings.Default.CollectCount >= 30)
                    {
                        new WindowPermission("试用会员每天有30个爬取名额，今天名额已用完，请明天再来或升级会员") { Owner = this }.ShowDialog();
                        return;
                    }

                    string uId = Properties.Settings.Default.UserId;
                    // Only pending keywords (status 1) are loaded, newest first, with the page
                    // saved for each.
                    string sql = string.Format("SELECT kw_id, keyword, page, status FROM sp_keyword WHERE user_id='{0}' AND status=1  ORDER BY new_time DESC", (uId ?? string.Empty).Replace("'", "''"));

                    CelSqlite cs = new CelSqlite();
                    cs.Query(sql, (reader) =>
                    {
                        _mainKwList.Clear();
                        while (reader.Read())
                        {
                            _mainKwList.Add(new KeyWordInfo()
                            {
                                KeyWordId = reader["kw_id"].ToString(),
                                KeyWord = reader["keyword"].ToString(),
                                Page = int.Parse(reader["page"].ToString()),
                                Status = int.Parse(reader["status"].ToString()),
                            });
                        }
                    });

                    // This check relies on the query callback having filled _mainKwList before
                    // Query returns.
                    if (_mainKwList.Count > 0)
                    {
                        // StartShow sets _isRun before StartBatchCollect, which only starts the
                        // worker if _isRun is still true once the network test returns.
                        StartShow();
                        StartBatchCollect();
                    }
                    else
                    {
                        MessageBox.Show("请先设置关键词", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("启动失败");
            }
        }

        /// <summary>
        /// Tests the network first and starts the worker only on code 200; codes 0, 429 and any
        /// other code stop the run with a different status message each.
        /// </summary>
        public async void StartBatchCollect()
        {
            try
            {
                this.textBlockStatus.Text = "检测网络中...";
                int testCode = await new MinetiaApp().TestNetAsync();
                if(testCode == 0)
                {
                    StopShow();
                    await Dispatcher.BeginInvoke(new Action(() => this.textBlockStatus.Text = "网络异常，网络无法打开WhatsApp网站，请确保网络正常"));
                }
                else if(testCode == 200)
                {
                    textBlockStatus.Text = "网络正常";
                    // The user may press Stop while the network test is running; in that case
                    // nothing is started.
                    if (_isRun)
                    {
                        // Each run gets a new source because StopShow has cancelled the old one.
                        _cts = new CancellationTokenSource();
                        _ = Task.Run(() => BatchCollect(), _cts.Token);
                    }
                }
                else if(testCode == 429)
                {
                    StopShow();
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.textBlockStatus.Text = "爬取太频繁，请过段时间再来或尝试切换IP";
                        MessageBox.Show("爬取太频繁，请过段时间再来或尝试切换IP", "异常", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
                else
                {
                    StopShow();
                    await Dispatcher.BeginInvoke(new Action(() => this.textBlockStatus.Text = "网络异常，网络无法访问WhatsApp网站，请确保网络正常"));
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }


        /// <summary>
        /// Works through the main keywords one by one: each is expanded into similar keywords, and
        /// each of those is paged through on Google. Result handling runs in GetWaHref and feeds
        /// back through _failCount and the head sub-keyword's Status.
        /// </summary>
        private void BatchCollect()
        {
            // 记下本次爬取的取消源，停止后重新开始会换新的_cts，旧线程仍按自己的取消源退出
            CancellationTokenSource cts = _cts;
            try
            {
                _collectCount = 0;
                _failCount = 0;

                int minTime = Minetia.Properties.Settings.Default.MinTime;
                int maxTime = Minetia.Properties.Settings.Default.MaxTime;
                int intervalTime = Minetia.Properties.Settings.Default.IntervalTime;

                // The outer loop ends when no main keywords are left or when _failCount, raised by
                // GetWaHref, passes 3.
                while (_mainKwList != null && _mainKwList.Count > 0 && _failCount <= 3)
                {
                    cts.Token.ThrowIfCancellationRequested();

                    // Always expands the head of the list; the head is removed only after its
                    // sub-keywords are finished.
                    _sonKwList = new Keyword().GetSimilarKeyword(_mainKwList[0].KeyWord.Trim());

                    if (_sonKwList != null && _sonKwList.Count > 0)
                    {
                        while(_sonKwList.Count > 0)
                        {
                            cts.Token.ThrowIfCancellationRequested();

                            // The returned page is where this sub-keyword is resumed; 0, or 30 and
                            // above, means there is nothing left to fetch, so it is dropped at
                            // once.
                            int page = new Keyword().CheckCollectStatus(_sonKwList[0].KeyWord);
                            if(page == 0 || page >= 30)
                            {
                                _sonKwList.RemoveAt(0);
                                continue;
                            }
                            else
                            {
                                _sonKwList[0].Page = page;
                            }

                            // Pages are fetched until page 30 has been requested, until four
                            // failures in a row, or until GetWaHref sets the keyword's Status to
                            // 2.
                            while (_sonKwList[0] != null && _sonKwList[0].Page <= 30 && _failCount <= 3 && _sonKwList[0].Status == 1)
                            {
                                cts.Token.ThrowIfCancellationRequested();

                                try
                                {
                                    // Google shows 10 results per page, so page 3 gives start=20;
                                    // a page below 1 is clamped to 0.
                                    int start = (_sonKwList[0].Page - 1) * 10;
                                    if (start < 0)
                                    {
                                        start = 0;
                                    }
                                    // The next page is saved before loading, so a stopped or
                                    // crashed run resumes after the page it last requested.
                                    _sonKwList[0].Page = _sonKwList[0].Page + 1;

                                    new Keyword().UpdateSonKeywordPage(_sonKwList[0].KeyWord, _sonKwList[0].Page);

                                    // The keyword is URL-escaped and the query is limited to the
                                    // wa.me site.
                                    string url = "https://www.google.com/search?q=" + Uri.EscapeDataString(_sonKwList[0].KeyWord) + "+site:https://wa.me&start=" + start.ToString();
                                    // Navigation is not awaited; the sleep below gives GetWaHref
                                    // time to run on FrameLoadEnd before the next page.
                                    gBrowser.LoadUrlAsync(url);

                                    // The random part is drawn in milliseconds and multiplied by
                                    // 10, and the interval is added. With MinTime 2, MaxTime 5 and
                                    // IntervalTime 3, a draw of 3000 gives 30000 + 3000 = 33000
                                    // ms.
                                    Thread.Sleep(new Random().Next(minTime * 1000, maxTime * 1000) * 10 + intervalTime * 1000);
                                }
                                catch (Exception ex)
                                {
                                    new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                                }
                            }
                            _sonKwList.RemoveAt(0);
                        }

                        // A main keyword is marked done (2) once all its sub-keywords are used up,
                        // whatever their outcome.
                        new Keyword().UpdateMainKeywordStatus(_mainKwList[0].KeyWordId, 2);
                        _mainKwList.RemoveAt(0);
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // A main keyword with no similar keywords is marked done straight away.
                        new Keyword().UpdateMainKeywordStatus(_mainKwList[0].KeyWordId, 2);
                        _mainKwList.RemoveAt(0);
                        Thread.Sleep(50);
                    }
                }

                // Reached when the queue is empty or there were too many failures; both end the
                // run the same way.
                StopShow();
            }
            catch (OperationCanceledException)
            {
                // 已重新开始时不能停掉新的爬取
                if (cts == _cts)
                {
                    StopShow();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                StopShow();
            }
        }

        /// <summary>
        /// Only the main frame's load is handled; loads of inner frames on the results page are
        /// ignored.
        /// </summary>
        private void GoogleBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            try
            {
                if (e.Frame.IsMain)
                {
                    this.GetWaHref();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Parses the loaded results page for the current sub-keyword. GetWaHref of GSearch returns
        /// 0 or any other unlisted code for a failure, 1 when links were found, 2 when the keyword
        /// has no more results, and 429 when rate-limited.
        /// </summary>
        public async void GetWaHref()
        {
            try
            {
                string html = await gBrowser.GetSourceAsync();
                GSearch gs = new GSearch();
                // Uses the head of _sonKwList, which BatchCollect keeps on the keyword it just
                // loaded.
                int result = gs.GetWaHref(html, _sonKwList[0].KeyWord);

                if (result == 0)
                {
                    _failCount++;
                }
                else if (result == 1)
                {
                    // A page with links resets the failure count, so only failures in a row stop
                    // the loops.
                    _failCount = 0;

                    int minTime = Minetia.Properties.Settings.Default.MinTime;
                    int maxTime = Minetia.Properties.Settings.Default.MaxTime;
                    string conf = Properties.Settings.Default.Conf;
                    // conf is parsed from the Conf setting but not read again in this method.
                    JObject attrs = (JObject)JsonConvert.DeserializeObject(conf);

                    foreach (var u in gs.UrlList)
                    {
                        // Stopping the run ends the link loop here; the OperationCanceledException
                        // is caught below and calls StopShow.
                        _cts.Token.ThrowIfCancellationRequested();

                        // 判断配额
                        if (Properties.Settings.Default.Level > 3 && Properties.Settings.Default.CollectCount >= 30)
                        {
                            StopShow();
                            var r = MessageBox.Show("试用会员每天有30个爬取名额，今天名额已用完，请明天再来或升级会员", "没有名额", MessageBoxButton.YesNo, MessageBoxImage.Question);
                            if(r == MessageBoxResult.Yes)
                            {
                                // The Yes button of the quota box runs the upgrade flow.
                                new MinetiaApp().Upgrade();
                            }
                            break;
                        }

                        // Each link is collected in its own task, so the page handler does not
                        // wait for the results.
                        _ = Task.Run(async () =>
                        {
                        Collect co = new Collect();
                            // Returned codes: 1 counts a collected link, 407 and 429 stop the run
                            // with a message, and -1 or any other code is ignored.
                            int code = await co.CollectWhatsappAsync(u.Url);
                            switch (code)
                            {
                                case -1:
                                    break;
                                case 1:
                                    Interlocked.Increment(ref _collectCount);
                                    await Dispatcher.BeginInvoke(new Action(() => this.textBlockStatus.Text = "已爬取：" + _collectCount.ToString() + "条"));
                                    break;
                                case 407:
                                    StopShow();
                                    MessageBox.Show("网络无法访问WhatsApp，请正确设置网络", "网络异常", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    break;
                                case 429:
                                    StopShow();
                                    MessageBox.Show("爬取太频繁，请过段时间再来或尝试切换IP", "操作频繁", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    break;
                                default:
                                    break;
                            }

                        }, _cts.Token);

                        // Spaces the collect tasks by MinTime to MaxTime seconds, drawn in
                        // milliseconds; with 2 and 5 that is 2000 to 4999 ms.
                        Thread.Sleep(new Random().Next(minTime * 1000, maxTime * 1000));

                    }
                }
                else if (result == 2)
                {
                    // Setting the in-memory Status to 2 ends BatchCollect's page loop for this
                    // keyword; the database is updated to match.
                    _sonKwList[0].Status = 2;

                    new Keyword().UpdateSonKeywordStatus(_sonKwList[0].KeyWord, 2);
                }
                else if (result == 429)
                {
                    StopShow();
                    MessageBox.Show("爬取太频繁，请歇一会或尝试切换IP", "操作频繁", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // Any unlisted result code counts as a failure, the same as 0.
                    _failCount++;
                }
            }
            catch (OperationCanceledException)
            {
                StopShow();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the status area, locks the action buttons and turns the Start button into Stop.
        /// </summary>
        public void StartShow()
        {
            try
            {
                gridStatus.Visibility = Visibility.Visible;

                wrapPanelAction.IsEnabled = false;
                _isRun = true;
                imageStart.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/icon/icon_disable.png", UriKind.Relative));
                textBlockStart.Text = "停止";
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        public void StopShow()
        {
            try
            {
                // Cancelling first makes both loops leave at their next token check.
                if (_cts != null)
                {
                    _cts.Cancel();
                }

                _isRun = false;

                // The UI changes are marshalled to the window's dispatcher because StopShow is
                // also called from the worker and collect threads.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    gridStatus.Visibility = Visibility.Hidden;

                    this.wrapPanelAction.IsEnabled = true;
                    this.imageStart.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/icon/icon_search.png", UriKind.Relative));
                    this.textBlockStart.Text = "开始";

                    Tip("已停止");
                }));

                // Runs on every stop, after the UI update has been queued.
                new MinetiaApp().UploadAsync();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Shows a small message window that is not modal and is owned by this one; errors while
        /// showing it are ignored.
        /// </summary>
        public void Tip(string msg)
        {
            try
            {
                WindowTip win = new WindowTip(msg);
                win.Owner = this;
                win.Show();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Cancels any run when the window closes, so the loops stop at their next token check.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
