/*
 * Fetches a profile page for a URL and fills WhatsAppProfile from it, using regular expressions
 * read from the JSON settings string, then records the outcome in the sp_whatsapp SQLite table.
 * CollectWhatsappAsync drives the work. With skipCollect on, it first tries to load a stored row
 * with collect_status 1 for the current user. Otherwise it downloads the page, matches each field,
 * and either saves the profile or calls UpdateCollectStatus with a status code. UrlToAccount
 * supplies the account key both for that lookup and for every status update.
 */
using System;
using System.Data.SQLite;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Minetia
{
    /// <summary>
    /// Holds one WaProfile that each CollectWhatsappAsync call writes into field by field; callers
    /// read the collected data from it after checking the returned code.
    /// </summary>
    public class Collect
    {
        public WaProfile WhatsAppProfile { get; set; }

        public Collect()
        {
            WhatsAppProfile = new WaProfile();
        }

        /// <summary>
        /// Returns 1 when a page was parsed and saved and 3 when a stored collected row was loaded
        /// instead. It returns 2 when the account or phone could not be extracted, and 0 for an
        /// empty account in skip mode or on any exception. In all other cases it returns the HTTP
        /// status code, such as 404, 302, 407 or 408.
        /// </summary>
        public async System.Threading.Tasks.Task<int> CollectWhatsappAsync(string url)
        {

            try
            {
                // The JSON settings are parsed on every call. Any pattern key missing from them
                // makes its ToString call throw, which ends in the catch below with status 3 and a
                // return of 0.
                var joConf = (JObject)JsonConvert.DeserializeObject(Properties.Settings.Default.Conf);

                // if skip collects
                if ((bool)joConf["skipCollect"])
                {
                    var account = UrlToAccount(url);
                    if (string.IsNullOrEmpty(account)) return 0;

                    var userId = Properties.Settings.Default.UserId;

                    var sqlite = new CelSqlite();

                    // Single quotes in both values are doubled so each stays inside its SQL string
                    // literal; for example an account of ab'c is written as 'ab''c'.
                    var sql = $"SELECT * FROM sp_whatsapp WHERE user_id='{userId?.Replace("'", "''")}' AND wa_account='{account.Replace("'", "''")}' AND collect_status=1 LIMIT 1";

                    sqlite.Query(sql, reader =>
                    {
                        // With LIMIT 1 at most one row is copied. Description is not among the
                        // columns read here, so it keeps whatever value it already had.
                        while (reader.Read())
                        {
                            WhatsAppProfile.WaAccount = account;
                            WhatsAppProfile.WaName = reader["wa_name"].ToString();
                            WhatsAppProfile.WaUrl = url;
                            WhatsAppProfile.Phone = reader["phone"].ToString();
                            WhatsAppProfile.Address = reader["address"].ToString();
                            WhatsAppProfile.Email = reader["email"].ToString();
                            WhatsAppProfile.Websites = reader["websites"].ToString();
                            WhatsAppProfile.Categories = reader["categories"].ToString();
                            WhatsAppProfile.FbName = reader["fb_name"].ToString();
                            WhatsAppProfile.FbHref = reader["fb_href"].ToString();
                            WhatsAppProfile.IgName = reader["ig_name"].ToString();
                            WhatsAppProfile.IgHref = reader["ig_href"].ToString();
                        }
                    });

                    // When the reader loop has filled WaAccount, the stored profile is returned
                    // with code 3 and no HTTP request is made.
                    if (!string.IsNullOrEmpty(WhatsAppProfile.WaAccount))
                    {
                        return 3;
                    }
                }

                // The request goes through the client held in GlobalVars rather than one created
                // per call.
                var hcWhatsapp = GlobalVars.GlobalHcWhatsapp;
                var response = await hcWhatsapp.GetAsync(url);
                string html = string.Empty;

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // The body is decoded as UTF-8 whatever charset the response declares.
                        byte[] htmlBytes = await response.Content.ReadAsByteArrayAsync();
                        html = Encoding.UTF8.GetString(htmlBytes);
                        WhatsAppProfile.WaUrl = url;
                        WhatsAppProfile.WaAccount = UrlToAccount(url);

                        // A page that loads but whose URL yields no account is marked with
                        // collect_status 4 and reported as 2 before any field is matched.
                        if (string.IsNullOrEmpty(WhatsAppProfile.WaAccount))
                        {
                            UpdateCollectStatus(url, 4);
                            return 2;
                        }

                        // Each field takes Match.Value, the whole match rather than a capture
                        // group, so the configured pattern's full match is exactly the text
                        // stored.
                        Match matchName = Regex.Match(html, joConf["matchName"].ToString());
                        if (matchName.Success)
                        {
                            // Regex.Unescape turns escape sequences such as \" in the matched text
                            // into their plain characters.
                            WhatsAppProfile.WaName = Regex.Unescape(matchName.Value);
                        }
                        else
                        {
                            WhatsAppProfile.WaName = string.Empty;
                        }

                        // Phone is the one required field: without a match the row gets status 4
                        // and the method returns 2, while every other field just falls back to an
                        // empty string.
                        Match matchPhone = Regex.Match(html, joConf["matchPhone"].ToString());
                        if (matchPhone.Success)
                        {
                            // A plus sign is prefixed, so a match of 15551234567 is stored as
                            // +15551234567.
                            WhatsAppProfile.Phone = "+" + matchPhone.Value;
                        }
                        else
                        {
                            UpdateCollectStatus(url, 4);
                            return 2;
                        }

                        Match matchAddress = Regex.Match(html, joConf["matchAddress"].ToString());
                        if (matchAddress.Success)
                        {
                            WhatsAppProfile.Address = Regex.Unescape(matchAddress.Value);
                        }
                        else
                        {
                            WhatsAppProfile.Address = string.Empty;
                        }

                        Match matchDescription = Regex.Match(html, joConf["matchDescription"].ToString());
                        if (matchDescription.Success)
                        {
                            WhatsAppProfile.Description = Regex.Unescape(matchDescription.Value);
                        }
                        else
                        {
                            WhatsAppProfile.Description = string.Empty;
                        }

                        Match matchEmail = Regex.Match(html, joConf["matchEmail"].ToString());
                        if (matchEmail.Success)
                        {
                            WhatsAppProfile.Email = Regex.Unescape(matchEmail.Value);
                        }
                        else
                        {
                            WhatsAppProfile.Email = string.Empty;
                        }

                        // Websites is found in two steps: the first pattern isolates a block of
                        // the page, and the second pattern runs only inside that block's text.
                        Match matchWebsitesStr = Regex.Match(html, joConf["matchWebsitesStr"].ToString());

                        if (matchWebsitesStr.Success)
                        {
                            Match matchWebsites = Regex.Match(matchWebsitesStr.Value, joConf["matchWebsites"].ToString());
                            if (matchWebsites.Success)
                            {
                                WhatsAppProfile.Websites = matchWebsites.Value.Replace("\\/", "/").Replace("\"", "").Replace(",", "\r\n");
                            }
                            else
                            {
                                WhatsAppProfile.Websites = string.Empty;
                            }
                        }
                        else
                        {
                            WhatsAppProfile.Websites = string.Empty;
                        }

                        Match matchCategories = Regex.Match(html, joConf["matchCategories"].ToString());
                        if (matchCategories.Success)
                        {
                            // After unescaping, the separators between quoted items collapse to
                            // commas, so A\",\"B becomes A","B and then A,B.
                            WhatsAppProfile.Categories = Regex.Unescape(matchCategories.Value).Replace("\",\"", ",");
                        }
                        else
                        {
                            WhatsAppProfile.Categories = string.Empty;
                        }

                        Match matchFbName = Regex.Match(html, joConf["matchFbName"].ToString());
                        if (matchFbName.Success)
                        {
                            WhatsAppProfile.FbName = Regex.Unescape(matchFbName.Value);
                        }
                        else
                        {
                            WhatsAppProfile.FbName = string.Empty;
                        }

                        Match matchFbHref = Regex.Match(html, joConf["matchFbHref"].ToString());
                        if (matchFbHref.Success)
                        {
                            WhatsAppProfile.FbHref = Regex.Unescape(matchFbHref.Value).Replace("\\/", "/");
                        }
                        else
                        {
                            WhatsAppProfile.FbHref = string.Empty;
                        }

                        Match matchIgName = Regex.Match(html, joConf["matchIgName"].ToString());
                        if (matchIgName.Success)
                        {
                            WhatsAppProfile.IgName = Regex.Unescape(matchIgName.Value);
                        }
                        else
                        {
                            WhatsAppProfile.IgName = string.Empty;
                        }

                        Match matchIgHref = Regex.Match(html, joConf["matchIgHref"].ToString());
                        if (matchIgHref.Success)
                        {
                            WhatsAppProfile.IgHref = Regex.Unescape(matchIgHref.Value).Replace("\\/", "/");
                        }
                        else
                        {
                            WhatsAppProfile.IgHref = string.Empty;
                        }

                        // The success counter is incremented and saved to user settings before the
                        // profile row is written. If SaveToSqlite then throws, the count stays
                        // raised while the catch marks the row 3.
                        if (!string.IsNullOrEmpty(WhatsAppProfile.Phone))
                        {
                            Properties.Settings.Default.CollectCount += 1;
                            Properties.Settings.Default.Save();
                            WhatsAppProfile.SaveToSqlite();
                            return 1;
                        }
                        else
                        {
                            WhatsAppProfile.WaAccount = string.Empty;
                            UpdateCollectStatus(url, 4);
                            return 2;
                        }
                    // Not-found and redirect responses both mark the row with status 3, the same
                    // status the catch block uses.
                    case HttpStatusCode.NotFound:
                        UpdateCollectStatus(url, 3);
                        return 404;
                    case HttpStatusCode.Found:
                        UpdateCollectStatus(url, 3);
                        return 302;
                    // A proxy authentication failure returns 407 without touching the row, so its
                    // collect_status stays as it was.
                    case HttpStatusCode.ProxyAuthenticationRequired:
                        return 407;
                    // A timeout marks the row with status 2, the only path here that uses that
                    // value.
                    case HttpStatusCode.RequestTimeout:
                        UpdateCollectStatus(url, 2);
                        return 408;
                    // Any other status, for example 429 or 500, marks the row with status 4 and is
                    // returned as its numeric HTTP code.
                    default:
                        UpdateCollectStatus(url, 4);
                        return (int)response.StatusCode;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the settings, the request or the save all end here: the row is
                // marked 3 and 0 is returned. The log line joins the type and method name, a dash,
                // the exception type and its message.
                UpdateCollectStatus(url, 3);
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Writes the status and the current time as Unix seconds via SQLite strftime('%s','now').
        /// Rows are matched by wa_account when the URL yields an account and by wa_url otherwise,
        /// so one call updates every row sharing that account. Errors are logged and not rethrown,
        /// so callers never see a failure from here.
        /// </summary>
        private void UpdateCollectStatus(string url, int status)
        {
            try
            {
                string account = UrlToAccount(url);
                string sql = string.Empty;

                if (string.IsNullOrEmpty(account))
                {
                    sql = $"UPDATE sp_whatsapp SET collect_status={status}, collect_time=strftime('%s', 'now') WHERE wa_url='{url?.Replace("'", "''")}'";
                }
                else
                {
                    sql = $"UPDATE sp_whatsapp SET collect_status={status}, collect_time=strftime('%s', 'now') WHERE wa_account='{account.Replace("'", "''")}'";
                }

                var sqlite = new CelSqlite();
                sqlite.Excute(sql, rows => { });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the whole match of the configured matchAccount pattern against the URL. It
        /// returns an empty string when there is no match, the URL is null or the settings cannot
        /// be read, and callers treat that empty result as no account.
        /// </summary>
        public string UrlToAccount(string url)
        {
            try
            {
                var joConf = (JObject)JsonConvert.DeserializeObject(Properties.Settings.Default.Conf);

                Match matchAccount = Regex.Match(url, joConf["matchAccount"].ToString());
                if (matchAccount.Success)
                {
                    return matchAccount.Value;
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return string.Empty;
            }
        }
    }
}
