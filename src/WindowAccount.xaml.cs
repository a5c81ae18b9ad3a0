/*
 * Shows the signed-in account. On load it first paints the account name and level icon cached in
 * application settings, then fetches fresh details from the getAccountInfo endpoint and overwrites
 * the icon, the VIP time and the action button caption. A successful fetch also writes the level
 * back into settings and saves it, so the next opening starts from the newer cached value. The
 * action button hands off to MinetiaApp.Upgrade. Errors are logged through Log.Error; the fetch
 * path also shows a message box, while the button path only logs.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows.Controls;
using ClosedXML.Excel;

namespace Minetia
{
    /// <summary>
    /// WindowAccount.xaml 的交互逻辑
    /// </summary>
    public partial class WindowAccount : Window
    {
        public WindowAccount()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBlockAccount.Text = Properties.Settings.Default.Account;
                // The icon path is built from the cached level, so level 3 gives
                // /icon/icon_level_3.png, resolved relative to the application's resources.
                imageLevel.Source = new BitmapImage(new Uri("/icon/icon_level_" + Properties.Settings.Default.Level.ToString() + ".png", UriKind.Relative));
                // GetAccountInfo is async void and is not awaited, so loading finishes at once and
                // the cached values stay on screen until the response arrives; failures after its
                // first await are handled by its own catch, not by this one.
                GetAccountInfo();
            }
            catch (System.Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 获取账号信息
        /// </summary>
        private async void GetAccountInfo()
        {
            try
            {
                CelAppNet net = new CelAppNet();
                Hashtable Params = new Hashtable();

                // An empty Hashtable serializes to {}, so the request carries no parameters. Here
                // a return code of 1 means a reply is available in net.Jo, and every other code is
                // treated as a failure.
                int result = await net.PostAsync("getAccountInfo", Newtonsoft.Json.JsonConvert.SerializeObject(Params));
                switch (result)
                {
                    case 0:
                        System.Windows.MessageBox.Show("账号信息获取失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;

                    case 1:
                        var Info = net.Jo;
                        if (Info != null)
                        {
                            // The reply's own result field decides the outcome: only 1 is success,
                            // and anything else is reported as a failure that asks the user to
                            // restart or contact support.
                            switch ((int)Info["result"])
                            {
                                case 0:
                                    System.Windows.MessageBox.Show("账号信息获取失败，请尝试重启软件或联系客服", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                                    break;

                                case 1://获取账号信息成功
                                    Properties.Settings.Default.Level = (int)Info["data"]["level"];
                                    Properties.Settings.Default.Save();

                                    imageLevel.Source = new BitmapImage(new Uri("/icon/icon_level_" + Info["data"]["level"]?.ToString() + ".png", UriKind.Relative));
                                    textBlockVipTime.Text = Info["data"]["vip_time"].ToString();

                                    // Levels below 4 label the button as renew, and 4 or higher
                                    // label it as upgrade; for example, level 2 shows 续费 and level
                                    // 5 shows 升级.
                                    if ((int)Info["data"]["level"] < 4)
                                    {
                                        buttonUpdate.Content = "续费";
                                    }
                                    else
                                    {
                                        buttonUpdate.Content = "升级";
                                    }

                                    break;

                                default:
                                    System.Windows.MessageBox.Show("账号信息获取失败，请尝试重启软件或联系客服", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                                    break;
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("账号信息获取失败", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        break;

                    default:
                        System.Windows.MessageBox.Show("账号信息获取失败", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                System.Windows.MessageBox.Show("账号信息获取失败，请尝试重启软件", "失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MinetiaApp app = new MinetiaApp();
                app.Upgrade();
            }
            catch (System.Exception ex)
            {
                Log log = new Log();
                log.Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
