/*
 * Drives the about window. On load it shows the running assembly's version. Its check-update
 * button asks MinetiaApp for an update status code, then maps that code to a message and, for some
 * codes, to an Update call on the same MinetiaApp instance. The button is disabled while the check
 * is awaited and re-enabled on both the normal path and the exception path, so it is not left
 * disabled. Failures are written through Log.Error as the declaring type and method name, followed
 * by the exception type and message.
 */
using System;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Resources;
using System.Reflection;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace Minetia
{
    /// <summary>
    /// WindowAboutSoft.xaml 的交互逻辑
    /// </summary>
    public partial class WindowAboutSoft : Window
    {
        public WindowAboutSoft()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlockVersion.Text = "（" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + "）";
            }
            catch (System.Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private async void ButtonCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (sender as System.Windows.Controls.Button).IsEnabled = false;
                (sender as System.Windows.Controls.Button).Content = "检查更新中...";

                MinetiaApp minetiaApp = new MinetiaApp();
                // Awaiting here keeps the UI thread free while the check runs; an exception thrown
                // by the check resumes into the catch below, which restores the button before
                // reporting the failure.
                int result = await minetiaApp.CheckUpdateAsync();

                (sender as System.Windows.Controls.Button).IsEnabled = true;
                (sender as System.Windows.Controls.Button).Content = "检查更新";

                // The button is already re-enabled before any message box appears. Code 0 and any
                // unlisted code are reported as a failed check, and 1 as already up to date. Code
                // 2 lets the user decline the update, while 3 and 4 only inform the user and then
                // call Update without asking.
                switch (result)
                {
                    case 0:
                        System.Windows.MessageBox.Show("检查失败，请尝试重启软件", "软件更新", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case 1:
                        System.Windows.MessageBox.Show("已是最新版本", "软件更新", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case 2:
                        if (System.Windows.MessageBox.Show("发现新版本，建议更新使用，确定要更新吗", "软件更新", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            minetiaApp.Update();
                        }
                        break;
                    case 3:
                        System.Windows.MessageBox.Show("发现新版本，请更新使用", "软件更新", MessageBoxButton.OK, MessageBoxImage.Question);
                        minetiaApp.Update();
                        break;
                    case 4:
                        System.Windows.MessageBox.Show("发现新版本，请更新使用", "软件更新", MessageBoxButton.OK, MessageBoxImage.Question);
                        minetiaApp.Update();
                        break;
                    default:
                        System.Windows.MessageBox.Show("检查失败，请尝试重启软件", "软件更新", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                }
            }
            catch (System.Exception ex)
            {
                (sender as System.Windows.Controls.Button).IsEnabled = true;
                (sender as System.Windows.Controls.Button).Content = "检查更新";
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                System.Windows.MessageBox.Show("检查失败，请尝试重启软件", "软件更新", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
