/*
 * Lets the user choose how the app reaches the network: the system proxy, a proxy they enter, or
 * no proxy, stored as ProxyMode 1, 2 or 3 in the application settings. On load, the saved mode and
 * proxy fields fill the form, and the save button stays disabled until a radio button or text box
 * changes. Saving validates a user proxy, writes the settings and offers a restart. A test link
 * builds an HttpClient from the current, possibly unsaved, form values and reports whether one
 * request succeeds.
 */
using System;
using Newtonsoft.Json;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace Minetia
{
    /// <summary>
    /// WindowProxy.xaml 的交互逻辑
    /// </summary>
    public partial class WindowProxy : Window
    {
        public WindowProxy()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any stored value other than 2 or 3 falls back to the system proxy. For example,
                // a value of 0 checks the system radio button.
                switch (Properties.Settings.Default.ProxyMode)
                {
                    case 1: //系统代理
                        // Setting IsChecked raises the Checked handlers, which enable the save
                        // button, and filling the text boxes below does the same through
                        // TextChanged.
                        radioButtonSystem.IsChecked = true;
                        gridUser.Visibility = Visibility.Collapsed;
                        break;

                    case 2: //用户代理
                        radioButtonUser.IsChecked = true;
                        gridUser.Visibility = Visibility.Visible;
                        break;

                    case 3: //无代理
                        radioButtonNoProxy.IsChecked = true;
                        gridUser.Visibility = Visibility.Collapsed;
                        break;

                    default: //系统代理
                        radioButtonSystem.IsChecked = true;
                        gridUser.Visibility = Visibility.Collapsed;
                        break;
                }

                textBoxProxyIp.Text = Properties.Settings.Default.ProxyIp;
                textBoxProxyPort.Text = Properties.Settings.Default.ProxyPort;
                textBoxProxyUser.Text = Properties.Settings.Default.ProxyUser;
                textBoxProxyPw.Text = Properties.Settings.Default.ProxyPw;
                // Must stay after all the assignments above, which have already enabled the button
                // through their change handlers. If moved earlier, the form would open with save
                // enabled.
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

        private void RadioButtonNoProxy_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // If a radio button is checked in the XAML, its handler runs during
                // InitializeComponent, possibly before buttonSave or gridUser exist, which is why
                // this and the other handlers check for null.
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
                if (gridUser != null)
                {
                    // The user proxy fields are hidden for every mode except the user proxy.
                    gridUser.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        private void RadioButtonSystem_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
                if (gridUser != null)
                {
                    gridUser.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        /// <summary>
        /// Only this mode shows gridUser, where the address, port, account and password are typed.
        /// </summary>
        private void RadioButtonUser_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (buttonSave != null)
                {
                    buttonSave.IsEnabled = true;
                }
                if (gridUser != null)
                {
                    gridUser.Visibility = Visibility.Visible;
                }
            }
            catch (Exception exception)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool, and .Value throws if it is null; the catch below
                // would then log the exception and nothing is saved.
                if (radioButtonUser.IsChecked.Value == true) //用户代理
                {
                    string ip = textBoxProxyIp.Text.Trim();
                    // Address and port must be non-empty after trimming. Account and password may
                    // be empty, which the test link treats as a proxy without credentials.
                    if (string.IsNullOrEmpty(ip))
                    {
                        Tip("服务器地址不能为空");
                        return;
                    }
                    string p = textBoxProxyPort.Text.Trim();
                    if (string.IsNullOrEmpty(p))
                    {
                        Tip("代理端口不能为空");
                        return;
                    }
                    string acc = textBoxProxyUser.Text.Trim();
                    string pw = textBoxProxyPw.Text.Trim();

                    // The four proxy fields are written only in user mode. The other branches
                    // change just ProxyMode and keep the last proxy values in the settings.
                    Properties.Settings.Default.ProxyIp = ip;
                    Properties.Settings.Default.ProxyPort = p;
                    Properties.Settings.Default.ProxyUser = acc;
                    Properties.Settings.Default.ProxyPw = pw;
                    Properties.Settings.Default.ProxyMode = 2;
                    Properties.Settings.Default.Save();

                    // The same values are also sent through CelAppNet under the name saveProxy, as
                    // a JSON object with the keys ip, port, acc and pw. The call is not awaited,
                    // so the dialog continues without waiting for its result.
                    new CelAppNet().PostAsync("saveProxy", JsonConvert.SerializeObject(new Hashtable
                    {
                        { "ip",ip},
                        {"port",p},
                        {"acc",acc},
                        {"pw",pw},
                    }));
                }
                else if (radioButtonNoProxy.IsChecked.Value == true) //无代理
                {
                    Properties.Settings.Default.ProxyMode = 3;
                    Properties.Settings.Default.Save();
                }
                else //系统代理
                {
                    Properties.Settings.Default.ProxyMode = 1;
                    Properties.Settings.Default.Save();
                }
                // The settings are saved before this question is asked, so answering No still
                // keeps them.
                if (MessageBox.Show("修改成功，需重启软件可生效，需要重启吗？", "重启", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Application.Current.Shutdown();
                    // Starts a new process from the current executable's path after shutdown has
                    // been requested.
                    System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    Application.Current.Shutdown();
                }
                else
                {
                    Close();
                }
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
                // Shows a non-modal tip owned by this window; any failure to show it is ignored.
                new WindowTip(msg) { Owner = this }.Show();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Tests the settings as they are currently typed, not as saved, so a proxy can be checked
        /// before it is stored.
        /// </summary>
        private async void HyperlinkTestNet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HttpClientHandler httpClientHandler;
                if (radioButtonUser.IsChecked.Value == true) //用户代理
                {
                    string ip = textBoxProxyIp.Text.Trim();
                    if (string.IsNullOrEmpty(ip))
                    {
                        Tip("服务器地址不能为空");
                        return;
                    }
                    string p = textBoxProxyPort.Text.Trim();
                    if (string.IsNullOrEmpty(p))
                    {
                        Tip("代理端口不能为空");
                        return;
                    }
                    string acc = textBoxProxyUser.Text.Trim();
                    string pw = textBoxProxyPw.Text.Trim();
                    string url = ip + ":" + p;
                    WebProxy webProxy;
                    // An empty account means no credentials are attached, and the password is
                    // ignored even if it is filled in.
                    if (string.IsNullOrEmpty(acc))
                    {
                        webProxy = new WebProxy(url);
                    }
                    else
                    {
                        NetworkCredential networkCredential = new NetworkCredential(acc, pw);
                        webProxy = new WebProxy(url)
                        {
                            Credentials = networkCredential
                        };
                    }
                    httpClientHandler = new HttpClientHandler
                    {
                        UseProxy = true,
                        Proxy = webProxy
                    };
                }
                else if (radioButtonNoProxy.IsChecked.Value == true) //无代理
                {
                    // Turns proxy use off explicitly, so the system proxy is bypassed too.
                    httpClientHandler = new HttpClientHandler
                    {
                        UseProxy = false,
                        Proxy = null,
                    };
                }
                else //系统代理
                {
                    // A default handler uses the system proxy settings.
                    httpClientHandler = new HttpClientHandler();
                }
                using HttpClient httpClient = new HttpClient(httpClientHandler);

                // The progress grid is shown during the request and hidden again on success and in
                // both catch blocks.
                gridTestNet.Visibility = Visibility.Visible;
                string testUrl = "https://www.google.com";
                using HttpResponseMessage response = await httpClient.GetAsync(testUrl);
                gridTestNet.Visibility = Visibility.Hidden;

                // Only status 200 counts as working. Any other completed response, such as 403 or
                // 502, reports the network as unavailable.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    MessageBox.Show("网络正常", "网络状态", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("网络不可用", "网络状态", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (HttpRequestException httpError)
            {
                // A connection failure through the chosen proxy, or to the test address, arrives
                // here as an HttpRequestException. Both catch blocks hide the grid, log the error
                // and show the same unavailable message.
                gridTestNet.Visibility = Visibility.Hidden;

                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + httpError.GetType().ToString() + "：" + httpError.Message);
                MessageBox.Show("网络不可用", "网络状态", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (Exception exception)
            {
                gridTestNet.Visibility = Visibility.Hidden;

                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + exception.GetType().ToString() + "：" + exception.Message);
                MessageBox.Show("网络不可用", "网络状态", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Any edit in the proxy text boxes enables saving, even while the user proxy fields are
        /// hidden.
        /// </summary>
        private void textBoxProxy_TextChanged(object sender, TextChangedEventArgs e)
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
    }
}
