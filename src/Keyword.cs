/*
 * Expands a search phrase into candidate keywords and keeps per-user collection state in the
 * SQLite tables that CelSqlite creates. GetSimilarKeyword chains WordSplit, SearchSimilarKeyword
 * and LetterSplit to build a lowercased, de-duplicated list, and each stage adds only entries not
 * already present. SyncKeyword refreshes the shared keyword library from a remote service at most
 * once a day. CheckCollectStatus reads sp_collectlog, and the Update methods write it and
 * sp_keyword, stamping times with SQLite's Unix-second clock. Every method catches and logs its
 * own exceptions; those returning a list hand back whatever was gathered before a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Policy;
using System.Security.RightsManagement;
using System.Text.RegularExpressions;
using System.Windows;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Minetia.Properties;

namespace Minetia
{
    public class Keyword
    {
        public Keyword()
        {

        }
        /// <summary>
        /// 获取相关关键词
        /// </summary>
        /// <param name="keyWord"></param>
        /// <returns></returns>
        public List<KeyWordInfo> GetSimilarKeyword(string keyWord)
        {
            // Declared outside the try so the catch can return the partial list.
            List<KeyWordInfo> kwList = new List<KeyWordInfo>();
            List<string> kwWords = new List<string>();

            // The list is built in four stages: the whole phrase, its whitespace word runs,
            // library matches for those runs, then letter substrings of each run. Later stages
            // skip entries already present, so list order follows the stages. Example: "Red Shoe"
            // starts the list as "red shoe"; WordSplit then adds "red" and "shoe" but not "red
            // shoe" again.
            try
            {
                //一、主关键词
                kwList.Add(new KeyWordInfo
                {
                    KeyWord = keyWord.ToLower(),
                    Page = 1,
                    Status = 1
                });

                //二、空白拆分关键词
                kwWords = WordSplit(keyWord.ToLower());
                // Each stage has its own try, so a failure in one keeps what earlier stages added
                // and still lets later stages run.
                try
                {
                    foreach (var item in kwWords)
                    {
                        // The whole phrase was only lowercased, not trimmed, so a phrase with
                        // outer spaces can appear again here in trimmed form.
                        if (!string.IsNullOrEmpty(item.Trim()) && !kwList.Exists(t => t.KeyWord == item.Trim()))
                        {
                            kwList.Add(new KeyWordInfo
                            {
                                KeyWord = item.Trim(),
                                Page = 1,
                                Status = 1
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                }

                //三、原词与词库匹配
                try
                {
                    List<string> list = new List<string>();

                    // The library is searched with the word runs, not the raw phrase, so quotes
                    // removed by WordSplit never reach the LIKE patterns.
                    list = SearchSimilarKeyword(kwWords);
                    foreach (var item in list)
                    {
                        if (!string.IsNullOrEmpty(item.Trim()) && !kwList.Exists(t => t.KeyWord == item.Trim().ToLower()))
                        {
                            kwList.Add(new KeyWordInfo
                            {
                                KeyWord = item.Trim().ToLower(),
                                Page = 1,
                                Status = 1
                            });
                        }
                    }
                }
                catch (Exception ex) 
                {
                    new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                }
                

                //四、单词字母拆分
                try 
                {
                    foreach (string item in kwWords)
                    {
                        List<string> list = new List<string>();

                        if (!string.IsNullOrEmpty(item.Trim()))
                        {
                            // LetterSplit also gets multi-word runs. Whitespace adds nothing to
                            // its substrings, so "red shoe" yields joins such as "dsh" that span
                            // the gap.
                            list = LetterSplit(item.Trim().ToLower());

                            if (list != null && list.Count > 0)
                            {
                                foreach (string item2 in list)
                                {
                                    if (!string.IsNullOrEmpty(item2.Trim()) && !kwList.Exists(t => t.KeyWord == item2.Trim().ToLower()))
                                    {
                                        kwList.Add(new KeyWordInfo
                                        {
                                            KeyWord = item2.Trim().ToLower(),
                                            Page = 1,
                                            Status = 1
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                }

                return kwList;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return kwList;
            }
        }

        /// <summary>
        /// 从词库中搜寻关键词
        /// </summary>
        /// <param name="kws"></param>
        /// <returns></returns>
        public List<string> SearchSimilarKeyword(List<string> kws)
        {
            // Each non-empty word becomes one LIKE condition joined with OR. For ["red","shoe"]
            // the query reads WHERE keyword LIKE @kw0 OR keyword LIKE @kw1 ORDER BY collect_time,
            // with the values %red% and %shoe%.
            List<string> kwList = new List<string>();

            try
            {
                string sql = "SELECT keyword FROM sp_kwlibrary WHERE";
                List<SqlPara> paras = new List<SqlPara>();
                int i = 0;

                foreach (var item in kws)
                {
                    if (!string.IsNullOrEmpty(item.Trim().ToLower()))
                    {
                        sql += " keyword LIKE @kw" + i + " OR";
                        paras.Add(new SqlPara { Name = "@kw" + i, Value = "%" + item.Trim().ToLower() + "%" });
                        i++;
                    }
                }

                // Cuts the three characters of the last " OR" that the loop leaves after the final
                // condition.
                sql = sql.Substring(0, sql.Length - 3);
                // Ascending collect_time sets the order in which matches are added to the result.
                sql += " ORDER BY collect_time";

                CelSqlite celSqlite = new CelSqlite();
                // Query runs the callback before returning, so kwList is already filled when it is
                // returned. A % or _ inside a word acts as a LIKE wildcard.
                celSqlite.Query(sql, paras, reader =>
                {
                    while (reader.Read())
                    {
                        // Library rows are trimmed and lowercased before the duplicate check, so
                        // entries differing only in case collapse into one.
                        if (!kwList.Exists(t => t == reader["keyword"].ToString().Trim().ToLower()))
                        { 
                            kwList.Add(reader["keyword"].ToString().Trim().ToLower());
                        }
                    }
                });

                return kwList;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return kwList;
            }
        }

        /// <summary>
        /// 空白个拆分关键词
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public List<string> WordSplit(string keyword)
        {
            // Returns every run of consecutive words, ordered by start position: "a b c" gives a,
            // a b, a b c, b, b c, c. For n words that is up to n(n+1)/2 entries.
            List<string> words = new List<string>();

            try 
            {
                //全部改小写
                keyword = Regex.Replace(keyword.ToLower(), @"[""']", "");

                //按空白截取
                List<string> wordList = Regex.Split(keyword, @"\s+").ToList();
                for(int i = 0; i < wordList.Count; i++)
                {
                    //循环变量存储原位置字符串
                    string word = wordList[i].Trim().ToLower();

                    if (!string.IsNullOrEmpty(word))
                    {
                        // Only the first occurrence of a repeated word or run is kept: "a a" gives
                        // a and a a.
                        if (!words.Exists(t => t == word))
                        { 
                            words.Add(word);
                        }

                        //注意这个j是从当前位置往后移动，拿到连续空白的拆分词汇
                        for (int j = i + 1; j < wordList.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(wordList[j].Trim().ToLower()))
                            {
                                //在原位置基础上拿到连续空白的拆分词汇
                                word += " " + wordList[j].Trim().ToLower();

                                if (!words.Exists(t => t == word))
                                {
                                    words.Add(word);
                                }
                            }
                        }
                    }
                }

                return words;
            }
            catch(Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return words;
            }
        }

        /// <summary>
        /// 字母拆分关键词，从左往右，拆分比较小优先排列
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public List<string> LetterSplit(string word)
        {
            // Returns every substring starting at each non-whitespace character, shortest first
            // for each start: "abc" gives a, ab, abc, b, bc, c. Whitespace characters are skipped
            // as start points and add nothing when appended.
            List<string> words = new List<string>();

            try
            {
                for (int i = 0; i < word.Length; i++)
                {
                    string temp = word[i].ToString().Trim().ToLower();

                    if (!string.IsNullOrEmpty(temp))
                    {
                        if (!words.Exists(t => t == temp))
                        {
                            words.Add(temp);
                        }

                        //注意这个j是从当前位置往后移动，拿到连续的拆分词汇
                        for (int j = i + 1; j < word.Length; j++)
                        {
                            //在原位置基础上拿到连续的拆分词汇
                            temp += word[j].ToString().Trim().ToLower();

                            // Repeated substrings are kept once, so "aa" gives only a and aa.
                            if (!words.Exists(t => t == temp))
                            {
                                words.Add(temp);
                            }
                        }
                    }
                }

                return words;
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                return words;
            }
        }

        /// <summary>
        /// 隔一天拉取一次vps存储的关键词并更新本地的关键词库
        /// </summary>
        public async void SyncKeyword()
        {
            // As an async void method it cannot be awaited by callers. Code after the await runs
            // later, and exceptions thrown there are still logged by this catch.
            try
            {
                //本地最后一次更新数据的时间
                string sql = "SELECT update_time FROM sp_kwlibrary ORDER BY update_time DESC LIMIT 1";
                // Stays 0 when the library is empty; that makes the one-day check pass and sends
                // update_time 0 to the service.
                long updateSecond = 0;

                CelSqlite celSqlite = new CelSqlite();
                celSqlite.Query(sql, reader =>
                {
                    while (reader.Read())
                    {
                        // Cast to long because this reader returns SQLite INTEGER columns as
                        // Int64.
                        updateSecond = (long)reader["update_time"];
                    }
                });

                //当前时间
                long tSecond = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // 86400 seconds is one day. With a last update at 1000 and now at 90000, 1000 +
                // 86400 = 87400 is earlier, so the sync runs.
                if (updateSecond + 86400 < tSecond)
                {
                    //向VPS发送post请求，传递上次更新的时间
                    CelAppNet service = new CelAppNet();
                    Hashtable postData = new Hashtable();
                    postData.Add("update_time", updateSecond);

                    //更新关键词
                    int result = await service.PostAsync("syncKw", JsonConvert.SerializeObject(postData));
                    // Rows are written only when PostAsync returns 1 and the result field in
                    // service.Jo is also 1; otherwise the library is unchanged.
                    if (result == 1)
                    {
                        JObject jo = service.Jo;
                        if (jo != null && (int)jo["result"] == 1)
                        {
                            //写入预参数
                            List<SqlPara> paras = new List<SqlPara>();

                            //构造sql语句
                            sql = @"INSERT INTO sp_kwlibrary(keyword) VALUES";
                            int i = 0;

                            foreach (var item in jo["data"])
                            {
                                // The counter is incremented before use, so placeholders start at
                                // @kw1, and after the loop i equals the number of rows in the
                                // statement.
                                i++;
                                sql += @"(@kw" + i + "),";

                                paras.Add(new SqlPara { Name = "@kw" + i, Value = item["kw"].ToString().Trim().ToLower() });
                            }

                            sql = sql.TrimEnd(',');
                            // Keywords already in the library only get update_time refreshed,
                            // which also moves the time the next one-day check compares against;
                            // new rows take update_time from the column default.
                            sql += " ON CONFLICT(keyword) DO UPDATE SET update_time = strftime('%s', 'now')";

                            //执行更新，没有新关键词时不执行空的INSERT
                            if (i > 0)
                            {
                                celSqlite.Excute(sql, paras, rows => { });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 检查关键词是否可以搜集
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns>收集状态为1或无记录：返回已存储页码；否则存储的时间超过1周返回1可以重新搜寻，没有超过1周返回0不可以搜寻</returns>
        public int CheckCollectStatus(string keyword)
        {
            // These defaults are the answer when no row exists: status 1 sends the method down the
            // first branch, which returns page 1.
            int page = 1;
            int collectStatus = 1;
            int collectTime = 1;

            try
            {
                //主键
                string userId = Settings.Default.UserId;

                //查询是否存在数据
                string sql = @"SELECT page, collect_status, collect_time FROM sp_collectlog WHERE user_id=@user_id AND keyword=@keyword LIMIT 1";
                List<SqlPara> paras = new List<SqlPara>();
                paras.Add(new SqlPara { Name = "@user_id", Value = userId });
                paras.Add(new SqlPara { Name = "@keyword", Value = keyword });

                CelSqlite celSqlite = new CelSqlite();
                celSqlite.Query(sql, paras, reader =>
                {
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // Values are parsed from their text form; with LIMIT 1 the loop reads
                            // at most one row.
                            page = int.Parse(reader["page"].ToString());
                            collectStatus = int.Parse(reader["collect_status"].ToString());
                            collectTime = int.Parse(reader["collect_time"].ToString());
                        }
                    }
                    else
                    {
                        page = 1;
                    }
                });

                //判断是否同一个关键词搜索超过了一周
                if (collectStatus == 1)
                {
                    //这个关键词可以搜索，返回已存储页码
                    return page;
                }
                else
                {
                    //是否超时
                    int tSecond = (int)new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
                    // 604800 seconds is seven days. With now at 1,000,000, a collect_time of
                    // 300,000 is below 395,200, so 1 is returned and the keyword may be searched
                    // again. This 1 is the same value as a stored page 1, so callers cannot tell
                    // the two cases apart.
                    if (collectTime < tSecond - 604800)
                    {
                        //这个关键词可以搜索
                        return 1;
                    }
                    else
                    {
                        //这个关键词不可以搜索
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
                // On failure the page read so far is returned, which is 1 unless the read
                // completed.
                return page;
            }
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="status"></param>
        public void UpdateSonKeywordStatus(string keyword, int status)
        {
            try
            {
                string userId = Settings.Default.UserId;
                // kw_id is "kid_" plus the current Unix seconds and 10 random letters and digits,
                // giving a value for the UNIQUE kw_id column when a row is inserted; on conflict
                // the existing kw_id is kept.
                string kwId = "kid_" + new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString() + new CelString().GetRandomString(10, true, true, true, false, "");

                //存储数据
                string sql = @"INSERT INTO sp_collectlog(user_id, keyword, kw_id, collect_status) VALUES(@user_id, @keyword, @kw_id, @status) ON CONFLICT(user_id, keyword) DO UPDATE SET collect_status=@status, collect_time=strftime('%s', 'now'), update_time=strftime('%s', 'now')";
                // A new row keeps the schema default collect_time of 1, which CheckCollectStatus
                // treats as older than a week. An existing row gets collect_time set to now, which
                // starts the one-week wait when the status is not 1.
                List<SqlPara> paras = new List<SqlPara>();
                paras.Add(new SqlPara { Name = "@user_id", Value = userId });
                paras.Add(new SqlPara { Name = "@kw_id", Value = kwId });
                paras.Add(new SqlPara { Name = "@keyword", Value = keyword });
                // The status is bound as text; SQLite's INTEGER column affinity stores a numeric
                // string such as "2" as an integer.
                paras.Add(new SqlPara { Name = "@status", Value = status.ToString() });

                CelSqlite celSqlite = new CelSqlite();
                celSqlite.Excute(sql, paras, rows => { });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 更新已存储页码
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="page"></param>
        public void UpdateSonKeywordPage(string keyword, int page)
        {
            try
            {
                string userId = Settings.Default.UserId;
                string kwId = "kid_" + new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString() + new CelString().GetRandomString(10, true, true, true, false, "");

                //存储数据
                string sql = @"INSERT INTO sp_collectlog(user_id, keyword, kw_id, page) VALUES(@user_id, @keyword, @kw_id, @page) ON CONFLICT(user_id, keyword) DO UPDATE SET page=@page, collect_status=1, collect_time=strftime('%s', 'now'), update_time=strftime('%s', 'now')";
                // A new row gets collect_status 1 from the default and an existing row is reset to
                // 1, so CheckCollectStatus returns this page on its next call.
                List<SqlPara> paras = new List<SqlPara>();
                paras.Add(new SqlPara { Name = "@user_id", Value = userId });
                paras.Add(new SqlPara { Name = "@kw_id", Value = kwId });
                paras.Add(new SqlPara { Name = "@keyword", Value = keyword });
                paras.Add(new SqlPara { Name = "@page", Value = page.ToString() });

                CelSqlite celSqlite = new CelSqlite();
                celSqlite.Excute(sql, paras, rows => { });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 更新主关键词状态
        /// </summary>
        public void UpdateMainKeywordStatus(string kwId, int status)
        {
            try
            {
                string userId = Settings.Default.UserId;

                // Matches kw_id within the current user only. If no row matches, nothing changes
                // and the zero count is ignored.
                string sql = "UPDATE sp_keyword SET status=@status, update_time=strftime('%s', 'now') WHERE user_id=@user_id AND kw_id=@kw_id";
                List<SqlPara> paras = new List<SqlPara>();
                paras.Add(new SqlPara { Name = "@status", Value = status.ToString() });
                paras.Add(new SqlPara { Name = "@user_id", Value = userId });
                paras.Add(new SqlPara { Name = "@kw_id", Value = kwId });

                CelSqlite celSqlite = new CelSqlite();
                celSqlite.Excute(sql, paras, rows => { });
            }
            catch (Exception ex)
            {
                new Log().Error(MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
