/*
 * Holds the client-side plumbing for collecting WhatsApp business profiles: profile records
 * upserted into a local SQLite table, a logger that writes daily text files and can report errors
 * to the server, and an app helper for update checks, re-login, network tests and uploading. Saved
 * profiles wait locally with backups_status=2 until UploadAsync posts them as JSON and, once the
 * server accepts them, marks them backups_status=1. Server calls go through the shared HttpClient
 * instances in GlobalVars, so those must be assigned before any request is made. Settings in
 * Properties.Settings.Default (root URL, user id, token, config JSON) are read on each call rather
 * than cached.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Minetia
{
    /// <summary>
    /// One collected profile; every field defaults to an empty string so the SQL parameters built
    /// from it never receive null.
    /// </summary>
    public class WaProfile
    {
        public string WaAccount { get; set; } = string.Empty;
        public string WaUrl { get; set; } = string.Empty;
        public string WaName { get; set; } = string.Empty;
        public string PicUrl { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Websites { get; set; } = string.Empty;
        public string Categories { get; set; } = string.Empty;
        public string FbName { get; set; } = string.Empty;
        public string FbHref { get; set; } = string.Empty;
        public string IgName { get; set; } = string.Empty;
        public string IgHref { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CollectTime { get; set; } = string.Empty;

        public WaProfile() { }

        /// <summary>
        /// Upserts the profile for the current user, with (user_id, wa_account) as the conflict
        /// key. A second save of the same account refreshes the details and update_time, but keeps
        /// the first wa_url. PicUrl and CollectTime are not written; collect_time comes from SQLite
        /// as Unix seconds.
        /// </summary>
        public void SaveToSqlite()
        {
            try
            {
                CelSqlite sq = new CelSqlite();
                string uid = Properties.Settings.Default.UserId;
                // With no logged-in user id, nothing is saved and the method returns silently.
                if (string.IsNullOrEmpty(uid))
                {
                    return;
                }
                string sql = "INSERT INTO sp_whatsapp(user_id, wa_account, wa_name, wa_url, phone, address, description, email, websites, categories, fb_name, fb_href, ig_name, ig_href, collect_status, collect_time) VALUES(@user_id, @wa_account, @wa_name, @wa_url, @phone, @address, @description, @email, @websites, @categories, @fb_name, @fb_href, @ig_name, @ig_href, 1, strftime('%s', 'now')) ON CONFLICT(user_id, wa_account) DO UPDATE SET wa_name=@wa_name, phone=@phone, address=@address, description=@description, email=@email, websites=@websites, categories=@categories, fb_name=@fb_name, fb_href=@fb_href, ig_name=@ig_name, ig_href=@ig_href, collect_status=1, collect_time=strftime('%s', 'now'), update_time=strftime('%s', 'now')";
                List<SqlPara> spa = new List<SqlPara>();

                spa.Add(new SqlPara { Name = "@user_id", Value = uid });
                spa.Add(new SqlPara { Name = "@wa_account", Value = this.WaAccount });
                spa.Add(new SqlPara { Name = "@wa_name", Value = this.WaName });
                spa.Add(new SqlPara { Name = "@wa_url", Value = this.WaUrl });
                spa.Add(new SqlPara { Name = "@phone", Value = this.Phone });
                spa.Add(new SqlPara { Name = "@address", Value = this.Address });
                spa.Add(new SqlPara { Name = "@description", Value = this.Description });
                spa.Add(new SqlPara { Name = "@email", Value = this.Email });
                spa.Add(new SqlPara { Name = "@websites", Value = this.Websites });
                spa.Add(new SqlPara { Name = "@categories", Value = this.Categories });
                spa.Add(new SqlPara { Name = "@fb_name", Value = this.FbName });
                spa.Add(new SqlPara { Name = "@fb_href", Value = this.FbHref });
                spa.Add(new SqlPara { Name = "@ig_name", Value = this.IgName });
                spa.Add(new SqlPara { Name = "@ig_href", Value = this.IgHref });

                sq.Excute(sql, spa, (rows) => { });
            }
            catch (Exception ex) { new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message); }
        }
    }

    /// <summary>
    /// Defaults describe a fresh keyword: Status 1 and Page 1.
    /// </summary>
    public class KeyWordInfo
    {
        public string KeyWord { get; set; } = string.Empty;
        public string KeyWordId { get; set; } = string.Empty;
        public int Status { get; set; } = 1;
        public string StatusDesc { get; set; } = string.Empty;
        public int Page { get; set; } = 1;
        public string NewTime { get; set; } = string.Empty;
        public KeyWordInfo() { }
    }

    public class ShowCount
    {
        public int Count { get; set; } = 100;
        public string Name { get; set; } = string.Empty;
        public ShowCount() { }
    }

    public class SqlPara
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public SqlPara() { }
    }

    /// <summary>
    /// File logger writing to a "log" folder relative to the working directory. Every method
    /// swallows its own exceptions, so logging can never break the caller.
    /// </summary>
    public class Log
    {
        public Log()
        {
            try
            {
                string ld = "log";
                if (!Directory.Exists(ld))
                {
                    Directory.CreateDirectory(ld);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Appends to the same daily file as the other methods, then, when the "errorLog" flag in
        /// the Conf settings JSON is true, also sends the message and assembly version to the
        /// server. A missing flag or unparsable Conf throws inside the try and is ignored, so only
        /// the local line is kept.
        /// </summary>
        public void Error(string str)
        {
            try
            {
                DateTime now = DateTime.Now;
                string logFile = "log/" + now.ToString("yyyyMMdd") + ".txt";
                string msg = "[Error:" + now.ToString() + "]" + str + "\n";
                File.AppendAllText(logFile, msg);

                JObject jo = (JObject)JsonConvert.DeserializeObject(Properties.Settings.Default.Conf);

                if ((bool)jo["errorLog"])
                {
                    string v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                    CelAppNet an = new CelAppNet();
                    Hashtable ht = new Hashtable();
                    ht.Add("error", str);
                    ht.Add("v", v);
                    // The returned task is not awaited, so Error returns before the upload
                    // finishes and its result is discarded.
                    an.PostAsync("saveErrorLog", JsonConvert.SerializeObject(ht));
                }
            }
            catch (Exception) { }
        }

        public void Warn(string str)
        {
            try
            {
                DateTime now = DateTime.Now;
                string logFile = "log/" + now.ToString("yyyyMMdd") + ".txt";
                // Unlike Error and Record, the newline comes before the entry, not after it.
                string msg = "\n[Warn:" + now.ToString() + "]" + str;
                File.AppendAllText(logFile, msg);
            }
            catch (Exception) { }
        }

        public void Record(string str)
        {
            try
            {
                DateTime now = DateTime.Now;
                string logFile = "log/" + now.ToString("yyyyMMdd") + ".txt";
                string msg = "[Record:" + now.ToString() + "]" + str + "\n";
                File.AppendAllText(logFile, msg);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Process-wide singletons: the reused login window and two HttpClient instances, one for the
    /// app server and one used by TestNetAsync.
    /// </summary>
    public class GlobalVars
    {
        public static WindowLogin GlobalWindowLogin { get; set; }
        public static HttpClient GlobalHcApp { get; set; }
        public static HttpClient GlobalHcWhatsapp { get; set; }
    }

    /// <summary>
    /// Wraps the app server's form-encoded "/app" endpoint; Jo keeps the last parsed response so
    /// callers can read fields after awaiting PostAsync.
    /// </summary>
    class CelAppNet
    {
        public JObject Jo { get; set; }

        public CelAppNet()
        {
            this.Jo = new JObject();
        }

        // 请求接口
        public async Task<int> PostAsync(string action, string data)
        {
            // Return codes: 1 means HTTP 200 with a JSON "result" other than 11 or 12; 0 covers a
            // missing result, a forced re-login, other statuses and any exception; 401 and
            // NotFound map to 401 and 403. For example, a body {"result":12} shows the kicked-out
            // warning, opens the login dialog modally and then returns 0.
            try
            {
                string url = Properties.Settings.Default.Root + "/app";

                var c = new FormUrlEncodedContent(
                        new[]
                        {
                            new KeyValuePair<string, string>("action", action),
                            new KeyValuePair<string, string>("uid", Properties.Settings.Default.UserId),
                            new KeyValuePair<string, string>("token", Properties.Settings.Default.Token),
                            new KeyValuePair<string, string>("data", data)
                        }
                    );

                var response = await GlobalVars.GlobalHcApp.PostAsync(url, c);
                var responseString = await response.Content.ReadAsStringAsync();
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.OK:
                        if (responseString != null)
                        {
                            // A non-object JSON body makes this cast throw, which the catch turns
                            // into 0.
                            this.Jo = (JObject)JsonConvert.DeserializeObject(responseString);

                            if (this.Jo["result"] == null)
                            {
                                return 0;
                            }

                            int r = (int)this.Jo["result"];

                            switch (r)
                            {
                                case 11:
                                    new MinetiaApp().ShowLoginDialog();
                                    return 0;
                                case 12:
                                    MessageBox.Show("账号有在其它设备登录过，已挤出", "被挤出", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    new MinetiaApp().ShowLoginDialog();
                                    return 0;
                                default:
                                    return 1;
                            }
                        }
                        return 0;
                    case System.Net.HttpStatusCode.Unauthorized:
                        return 401;
                    case System.Net.HttpStatusCode.NotFound:
                        return 403;
                    default:
                        return 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    public class MinetiaApp
    {
        public MinetiaApp() { }

        /// <summary>
        /// Sends the running assembly version and expects the body to be a plain integer; a
        /// non-success status or a non-numeric body is logged and yields 0.
        /// </summary>
        public async Task<int> CheckUpdateAsync()
        {
            try
            {
                string v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                string url = Properties.Settings.Default.Root + "/checkUpdate?v=" + v;

                var response = await GlobalVars.GlobalHcApp.GetAsync(url);

                response.EnsureSuccessStatusCode();
                return Int32.Parse(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Launches Update.exe from the working directory with the "runas" verb, which needs
        /// UseShellExecute and asks for elevation. If the user declines the prompt, Start throws,
        /// so the error is logged and false is returned.
        /// </summary>
        public bool Update()
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = "./Update.exe";
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.Verb = "runas";
                return p.Start();
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return false;
            }
        }

        public void Upgrade()
        {
            try
            {
                // User id and account are concatenated into the query string without URL encoding.
                string url = Properties.Settings.Default.Root + "/upgrade?uid=" + Properties.Settings.Default.UserId + "&acc=" + Properties.Settings.Default.Account;

                // UseShellExecute with a URL as the file name opens it in the default browser.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true, CreateNoWindow = false });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Closes every window except those named "mw" and "wl", then shows the login window
        /// modally, so this call blocks until the login window closes. The login window is created
        /// once, owned by the "mw" window if one exists, and reused afterwards.
        /// </summary>
        public void ShowLoginDialog()
        {
            try
            {
                foreach (Window w in Application.Current.Windows)
                {
                    if (w.Name != "mw" && w.Name != "wl")
                    {
                        w.Close();
                    }
                }

                if (GlobalVars.GlobalWindowLogin != null)
                {
                    GlobalVars.GlobalWindowLogin.ShowDialog();
                }
                else
                {
                    GlobalVars.GlobalWindowLogin = new WindowLogin();
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w.Name == "mw")
                        {
                            GlobalVars.GlobalWindowLogin.Owner = w;
                        }
                    }

                    GlobalVars.GlobalWindowLogin.ShowDialog();
                }
            }
            catch (Exception ex) { new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message); }
        }

        /// <summary>
        /// Uploads locally saved profiles not yet backed up, newest first, at most 1000 per call;
        /// longer text fields are cut to 200 characters by the query. Being async void, callers
        /// cannot await it, and any failure only reaches the log.
        /// </summary>
        public async void UploadAsync()
        {
            try
            {
                string sql = "SELECT user_id, wa_account, substr(wa_name, 1,200) AS wa_name, wa_url, phone, email, substr(address, 1, 200) AS address, substr(websites, 1, 200) AS websites, substr(categories, 1, 200) AS categories, substr(fb_name, 1, 200) AS fb_name, fb_href, substr(ig_name, 1, 200) AS ig_name, ig_href, substr(keyword, 1,200) AS keyword FROM sp_whatsapp WHERE collect_status=1 AND backups_status=2 ORDER BY collect_time DESC LIMIT 1000";

                CelSqlite sq = new CelSqlite();
                List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

                sq.Query(sql, (reader) =>
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> di = new Dictionary<string, object>();
                        di["uid"] = reader["user_id"];
                        di["account"] = reader["wa_account"];
                        di["name"] = reader["wa_name"];
                        di["wa_url"] = reader["wa_url"];
                        di["phone"] = reader["phone"];
                        di["email"] = reader["email"];
                        di["address"] = reader["address"];
                        di["websites"] = reader["websites"];
                        di["categories"] = reader["categories"];
                        di["fb_name"] = reader["fb_name"];
                        di["fb_href"] = reader["fb_href"];
                        di["ig_name"] = reader["ig_name"];
                        di["ig_href"] = reader["ig_href"];
                        di["keyword"] = reader["keyword"];

                        data.Add(di);
                    }
                });

                // With no pending rows nothing is sent, which also avoids building an empty IN()
                // list below.
                if (data.Count > 0)
                {
                    string jsonStr = JsonConvert.SerializeObject(data, Formatting.Indented);
                    string url = Properties.Settings.Default.Root + "/swa";
                    var c = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                   
                    var response = await GlobalVars.GlobalHcApp.PostAsync(url, c);
                    if (response.IsSuccessStatusCode)
                    {
                        // Builds one parameter per uploaded account, e.g. three rows give
                        // "IN(@acc0,@acc1,@acc2)" after the trailing comma is trimmed; only rows
                        // sent in this batch are marked as backed up.
                        string sqlupdate = "UPDATE sp_whatsapp SET backups_status=1 WHERE wa_account IN(";
                        List<SqlPara> spa = new List<SqlPara>();
                        int i = 0;
                        foreach (Dictionary<string, object> di in data)
                        {
                            string pn = "@acc" + i;
                            sqlupdate += pn + ",";
                            spa.Add(new SqlPara { Name = pn, Value = di["account"].ToString() });
                            i++;
                        }
                        sqlupdate = sqlupdate.TrimEnd(',');
                        sqlupdate += ")";

                        sq.Excute(sqlupdate, spa, (rows) => { });
                    }
                }
            }
            catch (Exception ex) { new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message); }
        }

        /// <summary>
        /// Reports reachability through the second client as the raw HTTP status code, e.g. 200; a
        /// connection failure or timeout is logged and gives 0.
        /// </summary>
        public async Task<int> TestNetAsync()
        {
            try
            {
                string url = "https://www.google.com";
                var response = await GlobalVars.GlobalHcWhatsapp.GetAsync(url);

                return (int)response.StatusCode;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Zeroes the daily collect counter once per day: if ResetDate is yesterday, today is
        /// later, so the date moves to today and the count resets. Further calls the same day leave
        /// both unchanged.
        /// </summary>
        public void ResetCollectCount()
        {
            try
            {
                DateTime d = DateTime.Today;
                DateTime resetDate = Properties.Settings.Default.ResetDate;
                if (d > resetDate)
                {
                    Properties.Settings.Default.ResetDate = d;
                    Properties.Settings.Default.CollectCount = 0;
                    Properties.Settings.Default.Save();
                }
            }
            catch (Exception ex) { new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message); }
        }
    }
}
