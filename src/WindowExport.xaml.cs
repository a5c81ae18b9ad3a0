/*
 * Lets the user choose which profile fields to export, then writes the profiles passed to the
 * constructor into a ClosedXML .xlsx sheet or a comma-joined .txt file. The level and the used
 * export count start from saved settings, and the window refreshes them from the server when it
 * loads. ExportFile uses the level either to refuse the export or to set a row cap for one export.
 * Checkbox choices are restored on load and saved again once a target file is chosen. After
 * writing, the used count rises locally by the rows processed, is reported to the server without
 * being awaited, and the window closes.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Minetia
{
    /// <summary>
    /// WindowExport.xaml 的互動邏輯
    /// </summary>
    public partial class WindowExport : Window
    {

        /// <summary>
        /// Profiles to export, in output order; the constructor replaces this empty default with
        /// the caller's list.
        /// </summary>
        public List<WaProfile> _exportData = new List<WaProfile>();
        /// <summary>
        /// Exports already counted against the quota, compared with the level's limit in
        /// ExportFile; seeded from settings and possibly overwritten by GetExportCountAsync.
        /// </summary>
        public int _exportCount = 0;
        /// <summary>
        /// Selects the quota branch in ExportFile; the default 4 falls into the no-permission case,
        /// but the constructor always replaces it with the saved level.
        /// </summary>
        public int _level = 4;
        /// <summary>
        /// Most rows one export may write; ExportFile sets it to 100, 1000 or 10000 by level before
        /// any file is written.
        /// </summary>
        public int _singleExportCount = 100;

        /// <summary>
        /// Keeps a reference to the caller's list rather than a copy, so changes the caller makes
        /// before the export appear in the output.
        /// </summary>
        public WindowExport(List<WaProfile> exportData)
        {
            this.InitializeComponent();
            _exportData = exportData;
            _level = Properties.Settings.Default.Level;
            _exportCount = Properties.Settings.Default.ExportCount;
        }

        /// <summary>
        /// Restores the ten checkbox states saved by SaveExportConf; the count refresh runs after
        /// the try block, so it starts even if restoring fails.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                checkBoxWaAccount.IsChecked = Properties.Settings.Default.ConfWaAccount;
                checkBoxWaName.IsChecked = Properties.Settings.Default.ConfWaName;
                checkBoxPhone.IsChecked = Properties.Settings.Default.ConfPhone;
                checkBoxEmail.IsChecked = Properties.Settings.Default.ConfEmail;
                checkBoxAddress.IsChecked=Properties.Settings.Default.ConfAddress;
                checkBoxWaUrl.IsChecked = Properties.Settings.Default.ConfWaUrl;
                checkBoxWebsites.IsChecked = Properties.Settings.Default.ConfWebsites;
                checkBoxCategories.IsChecked = Properties.Settings.Default.ConfCategories;
                checkBoxFbHref.IsChecked = Properties.Settings.Default.ConfFbHref;
                checkBoxIgHref.IsChecked = Properties.Settings.Default.ConfIgHref;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
            // Not awaited: the async void method returns at its first await, so the window is
            // usable at once, and an export clicked before the reply uses the values from
            // settings.
            GetExportCountAsync();
        }

        /// <summary>
        /// Posts an empty JSON object to getExportCount and updates level and count only when
        /// PostAsync returns 1 and the reply's result field is 1; any exception is logged and the
        /// current values stay.
        /// </summary>
        private async void GetExportCountAsync()
        {
            try
            {
                CelAppNet net = new CelAppNet();
                // An empty Hashtable serializes to "{}", so the request carries no fields.
                Hashtable hashtable = new Hashtable();
                if (await net.PostAsync("getExportCount", JsonConvert.SerializeObject(hashtable)) == 1)
                {
                    if ((int)net.Jo["result"] == 1)
                    {
                        // Writes the level both to settings and to the field, so this window and
                        // the next one opened both use it.
                        Properties.Settings.Default.Level = (int)net.Jo["level"];
                        _level = (int)net.Jo["level"];
                        // A blank exportCount leaves the count unchanged, but the new level is
                        // still saved by the Save call below.
                        if (!string.IsNullOrEmpty(net.Jo["exportCount"].ToString()))
                        {
                            Properties.Settings.Default.ExportCount = int.Parse(net.Jo["exportCount"].ToString());
                            _exportCount = (int)net.Jo["exportCount"];
                        }
                        Properties.Settings.Default.Save();
                    }
                }
            }
            catch(Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Exports only when at least one of the ten field boxes is ticked, so every file has at
        /// least one column; otherwise a warning is shown and the window stays open.
        /// </summary>
        private void ButtonExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (checkBoxWaName.IsChecked.Value || checkBoxPhone.IsChecked.Value || checkBoxAddress.IsChecked.Value || checkBoxEmail.IsChecked.Value || checkBoxWaUrl.IsChecked.Value || checkBoxWebsites.IsChecked.Value || checkBoxFbHref.IsChecked.Value || checkBoxIgHref.IsChecked.Value || checkBoxWaAccount.IsChecked.Value || checkBoxCategories.IsChecked.Value)
                {
                    ExportFile();
                }
                else
                {
                    MessageBox.Show("请选择导出项", "未选择",MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("导出失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the quota, asks for a path, writes the file and updates the count. The limit is
        /// checked only against the count from before this export. Example: level 2 with
        /// _exportCount 9999 passes, because 9999 &lt; 10000, and may write up to 1000 rows, so the
        /// stored count can reach 10999.
        /// </summary>
        private void ExportFile()
        {
            try
            {
                // Level 1 allows a total of 1000 with 100 rows per export, level 2 allows 10000
                // with 1000, and level 3 allows 100000 with 10000. Level 4 and any other value are
                // refused.
                switch (_level)
                {
                    case 1:
                        if (_exportCount >= 1000)
                        {
                            // The permission window is modal and owned by this window, and the
                            // return leaves before the file dialog opens.
                            WindowPermission wp = new WindowPermission("今日导出名额已用完，请明天再来或升级特级会员", "名额已超");
                            wp.Owner = this;
                            wp.ShowDialog();
                            return;
                        }
                        else
                        {
                            _singleExportCount = 100;
                        }
                        break;
                    case 2:
                        if (_exportCount >= 10000)
                        {
                            WindowPermission wp = new WindowPermission("今日导出名额已用完，请明天再来或升级特级会员", "名额已超");
                            wp.Owner = this;
                            wp.ShowDialog();
                            return;
                        }
                        else
                        {
                            _singleExportCount = 1000;
                        }
                        break;
                    case 3:
                        if (_exportCount >= 100000)
                        {
                            // Level 3 gets a plain message box instead of the permission window
                            // used by the other refusals.
                            MessageBox.Show("今日导出名额已用完，请明天再来", "名额已超", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }
                        else
                        {
                            _singleExportCount = 10000;
                        }
                        break;
                    case 4:
                        {
                            WindowPermission wp = new WindowPermission("试用会员没有导出权限，请升级会员使用", "无权限");
                            wp.Owner = this;
                            wp.ShowDialog();
                            return;
                        }
                    default:
                        {
                            WindowPermission wp = new WindowPermission("试用会员没有导出权限，请升级会员使用", "无权限");
                            wp.Owner = this;
                            wp.ShowDialog();
                            return;
                        }
                }
                // The default name carries a timestamp to the second. The branch taken below
                // depends on the chosen path's extension, not on the selected filter.
                SaveFileDialog sfd = new SaveFileDialog
                {
                    FileName = "whatsApp_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx",
                    Filter = "文件类型 (*.xlsx)|*.xlsx|文件类型 (*.txt)|*.txt",
                    DefaultExt = ".xlsx",
                    OverwritePrompt = true,
                    CheckPathExists = true
                };
                if (sfd.ShowDialog() == true)
                {
                    // Choices are saved only after a path is confirmed, so cancelling the dialog
                    // keeps the previously saved choices.
                    SaveExportConf();
                    string path = sfd.FileName;
                    int successCount = 0;
                    // The pattern is case-sensitive and needs at least one character before
                    // ".xlsx", so "out.XLSX" and every other extension go to the text branch.
                    if (Regex.Match(path, ".+\\.xlsx$").Success)
                    {
                        using (var wb = new XLWorkbook())
                        {
                            var worksheet = wb.Worksheets.Add("WhatsApp");
                            // Row 1 holds headers only for ticked fields, so columns are packed
                            // with no gaps. The order is fixed: account, name, phone, email,
                            // categories, address, websites, WhatsApp link, Facebook, Instagram.
                            // Example: ticking only phone and Instagram puts phone in column A and
                            // Instagram in column B.
                            int headerColumn = 1;
                            if (checkBoxWaAccount.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "WhatsApp账号";
                                headerColumn++;
                            }
                            if (checkBoxWaName.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "姓名";
                                headerColumn++;
                            }
                            if (checkBoxPhone.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "电话";
                                headerColumn++;
                            }
                            if (checkBoxEmail.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "邮箱";
                                headerColumn++;
                            }
                            if (checkBoxCategories.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "行业";
                                headerColumn++;
                            }
                            if (checkBoxAddress.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "地址";
                                headerColumn++;
                            }
                            if (checkBoxWebsites.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "网站";
                                headerColumn++;
                            }
                            if (checkBoxWaUrl.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "WhatsApp链接";
                                headerColumn++;
                            }
                            if (checkBoxFbHref.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "Facebook链接";
                                headerColumn++;
                            }
                            if (checkBoxIgHref.IsChecked == true)
                            {
                                worksheet.Cell(1, headerColumn).Value = "Instagram链接";
                                headerColumn++;
                            }

                            // Data starts in row 2, below the header row.
                            int i = 2;
                            foreach (var waProfile in _exportData)
                            {
                                // The cap is checked before each row is written. Example: level 1
                                // with 250 profiles fills rows 2 to 101, and successCount ends at
                                // 100.
                                if (successCount >= _singleExportCount)
                                {
                                    break;
                                }
                                // Data columns are checked in the same order as the header block,
                                // which keeps each value under its header.
                                int column = 1;
                                if (checkBoxWaAccount.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.WaAccount;
                                    column++;
                                }
                                if (checkBoxWaName.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.WaName;
                                    column++;
                                }
                                if (checkBoxPhone.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.Phone;
                                    column++;
                                }
                                if (checkBoxEmail.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.Email;
                                    column++;
                                }
                                if (checkBoxCategories.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.Categories;
                                    column++;
                                }
                                if (checkBoxAddress.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.Address;
                                    column++;
                                }
                                if (checkBoxWebsites.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.Websites;
                                    column++;
                                }
                                if (checkBoxWaUrl.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.WaUrl;
                                    column++;
                                }
                                if (checkBoxFbHref.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.FbHref;
                                    column++;
                                }
                                if (checkBoxIgHref.IsChecked == true)
                                {
                                    worksheet.Cell(i, column).Value = waProfile.IgHref;
                                    column++;
                                }
                                i++;
                                successCount++;
                            }
                            // Saved inside the using block, before the workbook is disposed.
                            wb.SaveAs(path);
                        }
                    }
                    else
                    {
                        // Text output has no header; each profile becomes one line of ticked
                        // fields in the same order as the sheet, each followed by a comma.
                        string txt = string.Empty;
                        foreach (var waProfile in _exportData)
                        {
                            if (successCount >= _singleExportCount)
                            {
                                break;
                            }
                            string line = string.Empty;
                            if (checkBoxWaAccount.IsChecked == true)
                            {
                                line += waProfile.WaAccount + ",";
                            }
                            if (checkBoxWaName.IsChecked == true)
                            {
                                line += waProfile.WaName + ",";
                            }
                            if (checkBoxPhone.IsChecked == true)
                            {
                                line += waProfile.Phone + ",";
                            }
                            if (checkBoxEmail.IsChecked == true)
                            {
                                line += waProfile.Email + ",";
                            }
                            if (checkBoxCategories.IsChecked == true)
                            {
                                line += waProfile.Categories + ",";
                            }
                            if (checkBoxAddress.IsChecked == true)
                            {
                                line += waProfile.Address + ",";
                            }
                            if (checkBoxWebsites.IsChecked == true)
                            {
                                line += waProfile.Websites + ",";
                            }
                            if (checkBoxWaUrl.IsChecked == true)
                            {
                                line += waProfile.WaUrl + ",";
                            }
                            if (checkBoxFbHref.IsChecked == true)
                            {
                                line += waProfile.FbHref + ",";
                            }
                            if (checkBoxIgHref.IsChecked == true)
                            {
                                line += waProfile.IgHref + ",";
                            }
                            // Trim removes commas at both ends, so an empty first field disappears
                            // too. Example: an empty account with name "Ann" gives ",Ann," and
                            // becomes "Ann".
                            line = line.Trim(new char[] { ',' });
                            // A profile whose ticked fields are all empty adds no line, but it
                            // still counts toward successCount and the cap.
                            if (line.Length > 0)
                            {
                                txt += line + "\n";
                            }
                            successCount++;
                        }
                        // Writes the whole text at once, replacing any existing file; lines end
                        // with "\n" only.
                        System.IO.File.WriteAllText(path, txt);
                    }
                    // The new total is the count held before the export plus the rows processed
                    // here; the server copy is updated separately.
                    Properties.Settings.Default.ExportCount = _exportCount + successCount;
                    Properties.Settings.Default.Save();
                    // Not awaited: the window closes right away, and a failed report is only
                    // logged.
                    SaveExportCountAsync(successCount);
                    // Reached only after a file was written; cancelling the save dialog leaves the
                    // window open.
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                MessageBox.Show("导出失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sends only this export's row count as {"count": n}, not the running total, and ignores
        /// the reply; exceptions are logged.
        /// </summary>
        private async void SaveExportCountAsync(int count)
        {
            try
            {
                CelAppNet net = new CelAppNet();
                Hashtable hashtable = new Hashtable();
                hashtable.Add("count", count);
                await net.PostAsync("saveExportCount", JsonConvert.SerializeObject(hashtable));
            }
            catch(Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the restore in Window_Loaded; these saved values become the ticked boxes the
        /// next time the window loads.
        /// </summary>
        private void SaveExportConf()
        {
            try
            {
                Properties.Settings.Default.ConfWaName = checkBoxWaName.IsChecked.Value;
                Properties.Settings.Default.ConfPhone = checkBoxPhone.IsChecked.Value;
                Properties.Settings.Default.ConfAddress = checkBoxAddress.IsChecked.Value;
                Properties.Settings.Default.ConfEmail = checkBoxEmail.IsChecked.Value;
                Properties.Settings.Default.ConfWaUrl = checkBoxWaUrl.IsChecked.Value;
                Properties.Settings.Default.ConfWebsites = checkBoxWebsites.IsChecked.Value;
                Properties.Settings.Default.ConfFbHref = checkBoxFbHref.IsChecked.Value;
                Properties.Settings.Default.ConfIgHref = checkBoxIgHref.IsChecked.Value;
                Properties.Settings.Default.ConfWaAccount = checkBoxWaAccount.IsChecked.Value;
                Properties.Settings.Default.ConfCategories = checkBoxCategories.IsChecked.Value;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
