/*
 * Scans a search-results HTML page for WhatsApp links using regular expressions read from the JSON
 * in Settings.Default.Conf. It keeps one link per account in UrlList and upserts those accounts
 * into sp_whatsapp for the current user. When no link matches, the same configuration decides
 * whether the page signals rate limiting or a genuine empty result, and an integer code reports
 * which.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Minetia.Properties;

namespace Minetia
{
    /// <summary>
    /// One extracted link and the account text matched inside it; both default to empty strings.
    /// </summary>
    public class UrlInfo
    {
        public string Url { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
    }

    public class GSearch
    {
        /// <summary>
        /// Cleared at the start of each GetWaHref call, so it holds only the accounts found in the
        /// most recent page.
        /// </summary>
        public List<UrlInfo> UrlList { get; set; }
        public GSearch()
        {
            UrlList = new List<UrlInfo>();
        }

        /// <summary>
        /// 从搜索结果页面中提取Whatsapp链接并存储
        /// </summary>
        /// <param name="html"></param>
        /// <param name="keyWord"></param>
        /// <returns>1：有匹配；429：操作频繁；2：没有匹配；0：其他情况</returns>
        public int GetWaHref(string html, string keyWord)
        {
            try
            {
                //匹配字段
                string userId = Settings.Default.UserId;
                // Conf must be a JSON object with the string keys matchWaUrl, matchAccount,
                // matchFrequent and matchNoWa; a missing key makes ToString throw, and the method
                // returns 0.
                JObject jo = (JObject)JsonConvert.DeserializeObject(Settings.Default.Conf);


                //写入语句
                MatchCollection matches = Regex.Matches(html, jo["matchWaUrl"].ToString());
                string sql = @"INSERT INTO sp_whatsapp(user_id, wa_account, wa_url, keyword) VALUES";
                List<SqlPara> paras = new List<SqlPara>();
                int i = 0;

                UrlList.Clear();

                foreach (Match match in matches)
                {
                    //从链接中提取账户
                    Match matchAccount = Regex.Match(match.Value, jo["matchAccount"].ToString());

                    // Duplicates are judged by account only, so the first URL seen for an account
                    // is kept and later links for it are dropped.
                    if (matchAccount.Success && !UrlList.Exists(t => t.Account == matchAccount.Value))
                    {
                        UrlList.Add(new UrlInfo { Account = matchAccount.Value, Url = match.Value });

                        // Each row gets its own indexed placeholders, while @user_id and @keyword
                        // are shared. For two accounts the text becomes VALUES(@user_id,
                        // @wa_account_0, @wa_url_0, @keyword),(@user_id, @wa_account_1, @wa_url_1,
                        // @keyword), plus a trailing comma.
                        sql += @"(@user_id, @wa_account_" + i + @", @wa_url_" + i + @", @keyword),";

                        paras.Add(new SqlPara { Name = "@wa_account_" + i, Value = matchAccount.Value });
                        paras.Add(new SqlPara { Name = "@wa_url_" + i, Value = match.Value });

                        i++;
                    }
                }

                if (UrlList.Count > 0)
                {
                    try
                    {
                        //有匹配到提取到url表
                        sql = sql.Trim(',');
                        // Trim removes that trailing comma. An account already stored for this
                        // user only has its keyword replaced; its other columns are kept.
                        sql += " ON CONFLICT(user_id, wa_account) DO UPDATE SET keyword=@keyword";

                        paras.Add(new SqlPara { Name = "@user_id", Value = userId });
                        paras.Add(new SqlPara { Name = "@keyword", Value = keyWord });

                        //存储到URL行列中
                        CelSqlite celSqlite = new CelSqlite();
                        // The row count is ignored and a storage failure is only logged, so the
                        // method still returns 1 whenever links were matched.
                        celSqlite.Excute(sql, paras, rows => { });
                    }
                    catch (Exception ex)
                    {
                        new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                    }

                    return 1;
                }
                else
                {
                    // Rate limiting is checked before the no-result pattern, so a page matching
                    // both yields 429.
                    if (Regex.IsMatch(html, jo["matchFrequent"].ToString(), RegexOptions.IgnoreCase))
                    {
                        //操作频繁匹配
                        return 429;
                    }
                    else if (Regex.IsMatch(html, jo["matchNoWa"].ToString(), RegexOptions.IgnoreCase))
                    {
                        //没有匹配
                        return 2;
                    }
                    else
                    {
                        //没声明外的意外情况
                        return 0;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return 0;
            }
        }
    }
}
