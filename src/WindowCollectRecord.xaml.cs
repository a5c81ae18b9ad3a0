/*
 * Shows the current user's collected WhatsApp records from a local SQLite table in a paged grid,
 * and lets the user export, delete or copy them. Every load goes through GetCollectRecord, which
 * first counts the user's collected rows to set the shared total, page and page-size fields and
 * the paging panel, then fetches one page into WaList. The page-size combo, refresh, delete and
 * the first, previous, next, last and jump handlers each pick a page from those fields or the
 * combo and call it again. The settings Level decides the page-size cap, masking of phone and
 * email, and clipboard access.
 */
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Minetia
{
    /// <summary>
    /// WindowCollectRecord.xaml 的交互逻辑
    /// </summary>
    public partial class WindowCollectRecord : Window
    {
        /// <summary>
        /// Rows of the current page, exposed through DataContext; GetCollectRecord clears and
        /// refills it on every load.
        /// </summary>
        public ObservableCollection<WaProfile> WaList { get; set; }
        /// <summary>
        /// Set from the count query only when that count is above zero; divided by _count to get
        /// the page total.
        /// </summary>
        public int _total = 0;    // 总记录数
        /// <summary>
        /// One-based; updated together with _total, so previous and next step from the last load
        /// whose count found rows.
        /// </summary>
        public int _curPage = 1;  // 当前页
        /// <summary>
        /// Page size of the last load that found rows; previous, next, last and jump reuse it,
        /// while first, refresh and delete reread the combo.
        /// </summary>
        public int _count = 100;  // 每页数量

        public WindowCollectRecord()
        {
            InitializeComponent();
            this.WaList = new ObservableCollection<WaProfile>();

            // Must be set after WaList exists: WaList raises no change notice, so the grid's
            // binding reads it only once here.
            this.DataContext = this;   //数据绑定
        }

        // 转义SQL字符串中的单引号
        private static string EscapeSql(string value)
        {
            // Doubles single quotes so the value can sit inside a '...' SQL literal, e.g. O'Neil
            // becomes O''Neil; null turns into an empty string.
            return (value ?? string.Empty).Replace("'", "''");
        }

        // 窗口初始化
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Page-size options; the handlers parse the combo's selected value as an int row
                // count.
                List<ShowCount> list = new List<ShowCount>();
                list.Add(new ShowCount { Count = 100, Name = "100条/页" });
                list.Add(new ShowCount { Count = 500, Name = "500条/页" });
                list.Add(new ShowCount { Count = 1000, Name = "1000条/页" });
                list.Add(new ShowCount { Count = 2000, Name = "2000条/页" });
                list.Add(new ShowCount { Count = 5000, Name = "5000条/页" });
                this.comboBoxCount.ItemsSource = list;
                // When this changes the selection it raises SelectionChanged, so
                // ComboBoxCount_SelectionChanged performs the first load of records.
                this.comboBoxCount.SelectedIndex = 0;

                // Calls MinetiaApp's UploadAsync and carries on without awaiting it.
                MinetiaApp minetiaApp = new MinetiaApp();
                minetiaApp.UploadAsync();
            }
            catch (Exception ex)
            {
                Log log = new Log();
                // Errors are only logged, prefixed with this type and method name; the window
                // stays open.
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        // 点击"刷新爬取记录"按钮
        private void ButtonRefreshCrawlRecord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Refresh always restarts at page 1 with the page size currently chosen in the
                // combo.
                int count = int.Parse(comboBoxCount.SelectedValue.ToString());
                GetCollectRecord(1, count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        // 获取已采集记录
        private void GetCollectRecord(int page, int count)
        {
            try
            {
                // Both queries filter on the saved user id and collect_status=1, so the count
                // covers exactly the rows that paging walks through.
                string user_id = Properties.Settings.Default.UserId;
                string sql_count = string.Format("SELECT count(1) AS total FROM sp_whatsapp WHERE user_id='{0}' AND collect_status=1", EscapeSql(user_id));
                CelSqlite celSqlite = new CelSqlite();
                // The callback receives the count; the shared paging fields change only when it is
                // above zero.
                celSqlite.Scalar(sql_count, (rows) =>
                {
                    if (rows > 0)
                    {
                        // Page and size are stored together with the total, and the page box shows
                        // the requested page.
                        this._total = rows;
                        this._curPage = page;
                        this._count = count;
                        textBoxCurrentPage.Text = page.ToString();

                        // Paging is enabled only when there is more than one page, e.g. 150 rows
                        // at 100 per page enables it, 100 rows does not.
                        if (rows > count)
                        {
                            wrapPanelPaging.IsEnabled = true;
                        }
                        else
                        {
                            wrapPanelPaging.IsEnabled = false;
                        }
                    }
                    else
                    {
                        wrapPanelPaging.IsEnabled = false;
                    }

                    // The total label is refreshed even when the count is zero.
                    textBlockTotal.Text = "共" + rows.ToString() + "条";
                });

                // SQLite's LIMIT offset, count: page 3 at 100 per page skips 200 rows and returns
                // up to 100; a page of 0 or less is clamped to offset 0.
                int offset = (page - 1) * count;
                if (offset < 0)
                {
                    offset = 0;
                }
                // collect_time holds Unix seconds and is turned into local date-time text; rows
                // come newest first.
                string sql = string.Format("SELECT wa_account, wa_url, wa_name, phone, email, address, categories, websites, fb_href, ig_href, datetime(collect_time, 'unixepoch', 'localtime') AS collect_time FROM sp_whatsapp WHERE user_id='{0}' AND collect_status=1 ORDER BY collect_time DESC LIMIT {1}, {2}", EscapeSql(user_id), offset, count);
                // Cleared before the query so a page with no rows shows an empty grid.
                this.WaList.Clear();
                celSqlite.Query(sql, (reader) =>
                {
                    if (reader.HasRows)
                    {
                        // Conf is parsed on every load with rows; hideData is read only when Level
                        // is above 3, since && stops early otherwise.
                        JObject conf = (JObject)JsonConvert.DeserializeObject(Properties.Settings.Default.Conf);
                        // Level above 3 with hideData true masks phone and email; every other case
                        // shows the raw values.
                        if (Properties.Settings.Default.Level > 3 && (bool)conf["hideData"])  // 试用会员隐藏手机号中间几位
                        {
                            while (reader.Read())
                            {
                                // Replaces only the first three digits that follow a plus sign and
                                // three digits, e.g. +1234567890 becomes +123***7890; numbers
                                // without that prefix pass unchanged.
                                System.Text.RegularExpressions.Regex phoneRegex = new System.Text.RegularExpressions.Regex(@"(?<=\+\d{3})\d{3}");
                                string phone = phoneRegex.Replace(reader["phone"].ToString(), "***", 1);
                                System.Text.RegularExpressions.Regex emailRegex = new System.Text.RegularExpressions.Regex(@".{3}@");
                                string email = emailRegex.Replace(reader["email"].ToString(), "***@", 1);

                                this.WaList.Add(new WaProfile { WaAccount = reader["wa_account"].ToString(), WaName = reader["wa_name"].ToString(), Phone = phone, Email = email, Address = reader["address"].ToString(), Categories = reader["categories"].ToString(), WaUrl = reader["wa_url"].ToString(), Websites = reader["websites"].ToString(), CollectTime = reader["collect_time"].ToString(), FbHref = reader["fb_href"].ToString(), IgHref = reader["ig_href"].ToString() });
                            }
                        }
                        else
                        {
                            while (reader.Read())
                            {
                                this.WaList.Add(new WaProfile { WaAccount = reader["wa_account"].ToString(), WaName = reader["wa_name"].ToString(), Phone = reader["phone"].ToString(), Email = reader["email"].ToString(), Address = reader["address"].ToString(), Categories = reader["categories"].ToString(), WaUrl = reader["wa_url"].ToString(), Websites = reader["websites"].ToString(), CollectTime = reader["collect_time"].ToString(), FbHref = reader["fb_href"].ToString(), IgHref = reader["ig_href"].ToString() });
                            }
                        }
                    }
                    else
                    {
                        // Shown whenever the page query returns no rows, including a user with no
                        // collected records.
                        Tip("没有爬取数据");
                    }
                });
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        // 下拉列表分页选择事件
        private void ComboBoxCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Caps the requested size by Level: 3 is uncapped, 2 allows 1000, and 1, 4 and any
                // other value allow 100.
                int count = int.Parse(comboBoxCount.SelectedValue.ToString());
                switch (Properties.Settings.Default.Level)
                {
                    case 1:
                        if (count > 100)
                        {
                            // Setting SelectedIndex back raises SelectionChanged again, so a
                            // nested call loads page 1 at 100 rows; the return then skips a second
                            // load here.
                            comboBoxCount.SelectedIndex = 0;
                            count = 100;
                            if (MessageBox.Show("初级会员每次最多可导出100条，升级特级会员每次可导出5000条，确定要升级吗？", "无权限", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                MinetiaApp minetiaApp = new MinetiaApp();
                                minetiaApp.Upgrade();
                            }
                            return;
                        }
                        break;
                    case 2:
                        if (count > 1000)
                        {
                            count = 1000;
                            // Index 2 is the 1000-row option in the list built in Window_Loaded.
                            comboBoxCount.SelectedIndex = 2;
                            if (MessageBox.Show("超级会员每次最多可导出1000条，升级特级会员每次可导出5000条，确定要升级吗？", "无权限", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                MinetiaApp minetiaApp = new MinetiaApp();
                                minetiaApp.Upgrade();
                            }
                        }
                        break;
                    case 4:
                        if (count > 100)
                        {
                            count = 100;
                            // Falls back to the 100-row option; the upgrade prompt's answer does
                            // not change the capped size used below.
                            comboBoxCount.SelectedIndex = 0;
                            if (MessageBox.Show("试用会员每次最多可显示100条，升级特级会员每次可显示5000条，确定要升级吗？", "无权限", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                MinetiaApp minetiaApp = new MinetiaApp();
                                minetiaApp.Upgrade();
                            }
                        }
                        break;
                    case 3:
                        // 特级会员无需限制
                        break;
                    // Any Level not listed, such as 0 or above 4, gets the same 100-row cap as 4.
                    default:
                        if (count > 100)
                        {
                            count = 100;
                            comboBoxCount.SelectedIndex = 0;
                            if (MessageBox.Show("试用会员每次最多可显示100条，升级特级会员每次可显示5000条，确定要升级吗？", "无权限", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                MinetiaApp minetiaApp = new MinetiaApp();
                                minetiaApp.Upgrade();
                            }
                        }
                        break;
                }
                // A change of page size restarts at page 1 with the possibly capped count.
                GetCollectRecord(1, count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        // 序号列
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            try
            {
                // GetIndex is zero-based, so the header shows 1 for the first row; numbering
                // restarts on every page.
                e.Row.Header = e.Row.GetIndex() + 1;
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        // 点击"导出"按钮
        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null SelectedItem means no row is selected.
                if (dataGridCrawlRecord.SelectedItem != null)
                {
                    List<WaProfile> selectedItems = new List<WaProfile>();
                    // Copies SelectedItems into a typed list; each item is cast to WaProfile.
                    foreach (object item in dataGridCrawlRecord.SelectedItems)
                    {
                        selectedItems.Add((WaProfile)item);
                    }
                    WindowExport windowExport = new WindowExport(selectedItems);
                    windowExport.Owner = this;
                    // Modal and owned by this window, so the export dialog closes before control
                    // returns here.
                    windowExport.ShowDialog();
                }
                else
                {
                    MessageBox.Show("请先选择要导出的", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 点击"删除"按钮
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dataGridCrawlRecord.SelectedItem != null)
                {
                    if (MessageBox.Show("确定要删除吗？", "删除", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        string user_id = Properties.Settings.Default.UserId;
                        System.Collections.IList selectedItems = dataGridCrawlRecord.SelectedItems;
                        // Builds DELETE ... IN('a','b',...) from the selected accounts, each
                        // quoted and escaped, limited to the current user's rows.
                        string sql = string.Format("DELETE FROM sp_whatsapp WHERE user_id='{0}' AND wa_account IN(", EscapeSql(user_id));
                        foreach (object item in selectedItems)
                        {
                            sql += "'" + EscapeSql(((WaProfile)item).WaAccount) + "',";
                        }
                        // Trim drops the comma after the last account; the opening IN( has none to
                        // remove.
                        sql = sql.Trim(new char[] { ',' });
                        sql += ")";
                        CelSqlite celSqlite = new CelSqlite();
                        // The callback receives the affected row count; zero is reported as a
                        // failure.
                        celSqlite.Excute(sql, (rows) =>
                        {
                            if (rows > 0)
                            {
                                Tip("删除成功");

                                // After a delete the grid reloads at page 1 with the combo's size,
                                // since the old page may no longer exist.
                                int count = int.Parse(comboBoxCount.SelectedValue.ToString());
                                GetCollectRecord(1, count);
                            }
                            else
                            {
                                Tip("删除失败");
                            }
                        });
                    }
                }
                else
                {
                    MessageBox.Show("请先选择要删除的", "未选择", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("删除失败：" + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 提示
        public void Tip(string msg)
        {
            try
            {
                // Non-modal popup owned by this window; any error creating or showing it is
                // swallowed so a tip never breaks its caller.
                WindowTip windowTip = new WindowTip(msg);
                windowTip.Owner = this;
                windowTip.Show();
            }
            catch (Exception) { }
        }

        // 提示
        public void Tip(string msg, int time)
        {
            try
            {
                // Same as the one-argument Tip, but passes time on to WindowTip.
                WindowTip windowTip = new WindowTip(msg, time);
                windowTip.Owner = this;
                windowTip.Show();
            }
            catch (Exception) { }
        }

        // 首页
        private void ButtonFirst_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Always page 1, using the combo's size rather than _count.
                int count = int.Parse(comboBoxCount.SelectedValue.ToString());
                GetCollectRecord(1, count);
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        // 上一页
        private void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Steps back from the shared _curPage with the stored size; page 1 has nothing
                // before it.
                int prev_page = this._curPage - 1;
                if (prev_page > 0)
                {
                    GetCollectRecord(prev_page, this._count);
                }
                else
                {
                    Tip("已是第一页");
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        // 跳转到指定页
        private void TextBoxCurrentPage_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    string str = textBoxCurrentPage.Text.Trim();
                    // Accepts only positive integers without a leading zero, e.g. 12 but not 0,
                    // 012 or -1; a number too large for int throws and ends in the catch below.
                    if (System.Text.RegularExpressions.Regex.IsMatch(str, @"^[1-9]\d*$"))
                    {
                        // Entering the current page only confirms, without reloading.
                        if (int.Parse(str) == this._curPage)
                        {
                            Tip("完成", 1);
                        }
                        else
                        {
                            // Decimal division rounds the last partial page up, e.g. 250 rows at
                            // 100 per page gives 3 pages.
                            int max_page = (int)Math.Ceiling((decimal)this._total / this._count);   // 总页数
                            if (int.Parse(str) > max_page)
                            {
                                Tip("最多" + max_page.ToString() + "页");
                            }
                            else
                            {
                                GetCollectRecord(int.Parse(str), this._count);
                            }
                        }
                    }
                    else
                    {
                        Tip("请输入正确的页码");
                    }
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        // 下一页
        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int next_page = this._curPage + 1;
                // Next is refused once it would pass the last page computed from _total and
                // _count.
                int max_page = (int)Math.Ceiling((decimal)this._total / this._count);   // 总页数
                if (next_page > max_page)
                {
                    Tip("已是最后一页");
                }
                else
                {
                    GetCollectRecord(next_page, this._count);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        // 尾页
        private void ButtonLast_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Jumps straight to the computed last page, e.g. 250 rows at 100 per page loads
                // page 3 from offset 200.
                int max_page = (int)Math.Ceiling((decimal)this._total / this._count);   // 总页数
                if (this._curPage >= max_page)
                {
                    Tip("已是最后一页");
                }
                else
                {
                    GetCollectRecord(max_page, this._count);
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                Tip("错误");
            }
        }

        // 双击单元格
        private void DataGridCrawlRecord_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Reads the grid's current row and cell; if either is missing, nothing happens.
                WaProfile item = (sender as DataGrid).CurrentItem as WaProfile;
                if (item != null)
                {
                    DataGridCellInfo cell = (sender as DataGrid).CurrentCell;
                    if (cell.Column != null)
                    {
                        string header = cell.Column.Header.ToString();
                        string content = string.Empty;
                        // Maps the column header text to the matching profile field; a header not
                        // listed leaves content empty, so nothing is copied.
                        switch (header)
                        {
                            case "邮箱":
                                content = item.Email;
                                break;
                            case "电话":
                                content = item.Phone;
                                break;
                            case "WhatsApp账号":
                                content = item.WaAccount;
                                break;
                            case "姓名":
                                content = item.WaName;
                                break;
                            case "网站":
                                content = item.Websites;
                                break;
                            case "行业":
                                content = item.Categories;
                                break;
                            case "WhatsApp链接":
                                content = item.WaUrl;
                                break;
                            case "Facebook链接":
                                content = item.FbHref;
                                break;
                            case "Instagram链接":
                                content = item.IgHref;
                                break;
                            case "地址":
                                content = item.Address;
                                break;
                        }
                        if (!string.IsNullOrEmpty(content))
                        {
                            // 试用会员不支持复制到剪贴板
                            if (Properties.Settings.Default.Level > 3)
                            {
                                if (MessageBox.Show("试用会员不支持复制到剪贴板，升级会员解锁权限", "没有权限", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    MinetiaApp minetiaApp = new MinetiaApp();
                                    minetiaApp.Upgrade();
                                }
                            }
                            else
                            {
                                // Copies the value as loaded, which is already masked when hiding
                                // applied at load time.
                                Clipboard.SetText(content);
                                Tip("\"" + header + "\"已复制到剪贴板！");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log log = new Log();
                log.Error(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
