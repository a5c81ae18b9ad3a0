/*
 * Edits three timing values kept in the application settings: MinTime, MaxTime and IntervalTime.
 * On load they are copied into text boxes and save stays disabled until a box changes. Saving
 * checks that each value is a positive whole number and that the maximum is at least twice the
 * minimum, then writes all three and closes. Validation stops at the first bad field, focuses it
 * and shows an error, and in that case nothing is saved. A link refills the boxes with 2, 4 and
 * 10.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Minetia
{
    /// <summary>
    /// WindowSettings.xaml 的交互逻辑
    /// </summary>
    public partial class WindowSettings : Window
    {
        public WindowSettings()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxMinTime.Text = Properties.Settings.Default.MinTime.ToString();
                textBoxMaxTime.Text = Properties.Settings.Default.MaxTime.ToString();
                textBoxIntervalTime.Text = Properties.Settings.Default.IntervalTime.ToString();
                // Done last because filling the text boxes raises TextChanged, which enables the
                // button.
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = false;
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        /// <summary>
        /// Shared TextChanged handler. The null check covers events that may be raised while
        /// InitializeComponent is still building the window, before buttonSave exists.
        /// </summary>
        private void ActivateSaveButton(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int minTime = 2;
                // The pattern accepts only digits whose first digit is nonzero, so "0", "05",
                // "-3", "2.5" and "" all fail. A digit string too long for int passes the pattern,
                // but int.Parse then throws OverflowException, which the catch logs without
                // telling the user.
                Match minTimeMatch = Regex.Match(textBoxMinTime.Text.Trim(), @"^[1-9]\d*$");
                if (minTimeMatch.Success)
                {
                    minTime = int.Parse(minTimeMatch.Value);
                }
                else
                {
                    textBoxMinTime.Focus();
                    MessageBox.Show("最小时间格式错误", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int maxTime = 4;
                Match maxTimeMatch = Regex.Match(textBoxMaxTime.Text.Trim(), @"^[1-9]\d*$");
                if (maxTimeMatch.Success)
                {
                    maxTime = int.Parse(maxTimeMatch.Value);
                }
                else
                {
                    textBoxMaxTime.Focus();
                    MessageBox.Show("最大时间格式错误", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Example: a minimum of 3 needs a maximum of at least 6, so 5 is rejected and 6 is
                // accepted.
                if (maxTime < minTime * 2)
                {
                    textBoxMaxTime.Focus();
                    MessageBox.Show("最大时间最少是最小时间的2倍", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                int intervalTime = 10;
                Match intervalTimeMatch = Regex.Match(textBoxIntervalTime.Text.Trim(), @"^[1-9]\d*$");
                if (intervalTimeMatch.Success)
                {
                    intervalTime = int.Parse(intervalTimeMatch.Value);
                }
                else
                {
                    textBoxIntervalTime.Focus();
                    MessageBox.Show("间隔时间格式错误", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Written only after all three checks pass, so a failed save leaves every stored
                // value unchanged.
                Properties.Settings.Default.MinTime = minTime;
                Properties.Settings.Default.MaxTime = maxTime;
                Properties.Settings.Default.IntervalTime = intervalTime;
                Properties.Settings.Default.Save();

                Close();
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        /// <summary>
        /// 提示
        /// </summary>
        /// <param name="msg"></param>
        public void Tip(string msg)
        {
            try
            {
                new WindowTip(msg) { Owner = this }.Show();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Only changes the text; nothing is stored until save is pressed. Text that differs from
        /// the current value raises TextChanged, which enables the save button.
        /// </summary>
        private void HyperlinkDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxMinTime.Text = "2";
                textBoxMaxTime.Text = "4";
                textBoxIntervalTime.Text = "10";
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }
    }
}
