/*
 * Signs the user in by checking the account and password against regex patterns from a JSON
 * settings string, posting them as a form to the applogin endpoint with the assembly version in
 * the query, and turning the reply's result code into a tip. On success the account, token, user
 * id and level from the reply are saved. The password is stored encrypted with Windows DPAPI for
 * the current user, or cleared. The window is then hidden and kept in GlobalVars, because closing
 * it shuts down the application. Links open the site's reset and registration pages in the default
 * browser.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Minetia
{
    /// <summary>
    /// WindowLogin.xaml 的互動邏輯
    /// </summary>
    public partial class WindowLogin : Window
    {

        public WindowLogin()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Fills in the saved account and password; a stored password that cannot be decrypted is
        /// shown as stored (see UnprotectPassword).
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textBoxAccount.Text = Properties.Settings.Default.Account;
                passwordBoxPassword.Password = UnprotectPassword(Properties.Settings.Default.Password);
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Login();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Enter in the password box takes the same path as the login button.
        /// </summary>
        private void PasswordBoxPassword_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    Login();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Async void, so callers return at the first await and their catch blocks do not see later
        /// failures; this method's own catch handles them and re-enables the button.
        /// </summary>
        private async void Login()
        {
            try
            {
                // Both inputs are trimmed before checking and sending, so leading and trailing
                // spaces are never sent.
                string account = textBoxAccount.Text.Trim();
                if (string.IsNullOrEmpty(account))
                {
                    Tip("请输入账号");
                    return;
                }
                // The Conf setting is parsed on every attempt and must hold the matchWattAccount
                // and matchWattPw keys; a missing key ends in the catch block with the generic
                // failure tip.
                JObject jo = (JObject)JsonConvert.DeserializeObject(Minetia.Properties.Settings.Default.Conf);
                // Regex.IsMatch succeeds on a match anywhere in the text, so the pattern itself
                // decides whether the whole account must fit.
                if (!Regex.IsMatch(account, jo["matchWattAccount"].ToString()))
                {
                    Tip("账号格式错误");
                    return;
                }
                string password = passwordBoxPassword.Password.Trim();
                if (string.IsNullOrEmpty(password))
                {
                    Tip("请输入密码");
                    return;
                }
                if (!Regex.IsMatch(password, jo["matchWattPw"].ToString()))
                {
                    Tip("密码格式错误");
                    return;
                }
                // The button is disabled while the request runs and re-enabled after the body is
                // read, or in the catch block.
                buttonLogin.Content = "登录中...";
                buttonLogin.IsEnabled = false;
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                string url = $"{Properties.Settings.Default.Root}/applogin?v={version}";
                //账号密码放在POST表单中，不进URL
                var c = new FormUrlEncodedContent(
                        new[]
                        {
                            new KeyValuePair<string, string>("account", account),
                            new KeyValuePair<string, string>("pw", password)
                        }
                    );
                var response = await GlobalVars.GlobalHcApp.PostAsync(url, c);
                string body = await response.Content.ReadAsStringAsync();
                buttonLogin.Content = "登录";
                buttonLogin.IsEnabled = true;
                // Only a 200 reply is parsed; 404 and every other status get their own fixed tips.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        if (body != null)
                        {
                            JObject data = (JObject)JsonConvert.DeserializeObject(body);
                            if (data != null)
                            {
                                // Code 1 is success; 0 and 2 to 6 map to specific tips, and any
                                // other code gets the generic tip.
                                switch ((int)data["result"])
                                {
                                    case 0:
                                        Tip("失败，账号异常");
                                        break;
                                    case 1:
                                        // The saved account comes from the reply, not from the
                                        // text box.
                                        Properties.Settings.Default.Account = data["data"]["account"].ToString();
                                        Properties.Settings.Default.Token = data["token"].ToString();
                                        Properties.Settings.Default.UserId = data["data"]["user_id"].ToString();
                                        Properties.Settings.Default.Level = int.Parse(data["data"]["level"].ToString());
                                        // Unticking the save option clears any password saved
                                        // earlier.
                                        if (checkBoxSavePw.IsChecked == true)
                                        {
                                            Properties.Settings.Default.Password = ProtectPassword(password);
                                        }
                                        else
                                        {
                                            Properties.Settings.Default.Password = string.Empty;
                                        }
                                        Properties.Settings.Default.Save();
                                        // The window is hidden rather than closed, because
                                        // Window_Closed would shut down the application.
                                        GlobalVars.GlobalWindowLogin = this;
                                        GlobalVars.GlobalWindowLogin.Hide();
                                        break;
                                    case 2:
                                        Tip("账号格式错误");
                                        break;
                                    case 3:
                                        Tip("账号不存在");
                                        break;
                                    case 4:
                                        Tip("密码格式错误");
                                        break;
                                    case 5:
                                        Tip("密码错误");
                                        break;
                                    case 6:
                                        Tip("密码连续错误5次以上，请过段时间再来");
                                        break;
                                    default:
                                        Tip("失败，请尝试重启软件或联系客服");
                                        break;
                                }
                            }
                            else
                            {
                                Tip("失败，账号异常");
                            }
                        }
                        else
                        {
                            Tip("失败，账号异常");
                        }
                        break;
                    case HttpStatusCode.NotFound:
                        Tip("失败，服务器异常");
                        break;
                    default:
                        Tip("失败，请尝试重启软件");
                        break;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                buttonLogin.Content = "登录";
                buttonLogin.IsEnabled = true;
                Tip("失败，请尝试重启软件");
            }
        }

        private void LinkResetPw_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = Properties.Settings.Default.Root + "/forgotpw",
                    UseShellExecute = true,
                    CreateNoWindow = false
                });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        private void LinkReg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = Properties.Settings.Default.Root + "/r",
                    UseShellExecute = true,
                    CreateNoWindow = false
                });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// DPAPI with CurrentUser scope and no extra entropy; Base64 makes the bytes fit a string
        /// setting, and only the same Windows user can decrypt them.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Returns null or empty unchanged. If the value is not Base64 or fails to decrypt (for
        /// example under another Windows user), it is returned as stored rather than throwing, so
        /// the box shows that text.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            if (string.IsNullOrEmpty(stored))
            {
                return stored;
            }
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        /// <summary>
        /// Shows a non-modal tip owned by this window, so login code continues at once; any failure
        /// to show it is ignored.
        /// </summary>
        public void Tip(string msg)
        {
            try
            {
                WindowTip wt = new WindowTip(msg);
                wt.Owner = this;
                wt.Show();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Closing the login window ends the whole application, which is why a successful login
        /// hides it instead.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the contact window modally over the login window.
        /// </summary>
        private void LinkContactUs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowContactUs wcu = new WindowContactUs();
                wcu.Owner = this;
                wcu.ShowDialog();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
