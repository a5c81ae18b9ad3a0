/*
 * Keeps a local SQLite database in the user's roaming application-data folder. Constructing an
 * instance creates that folder and the four tables the rest of the program uses. Each public
 * method opens its own connection from _dbPath, runs one statement, and passes the result to a
 * caller-supplied callback before the connection is disposed, so callers must read results inside
 * the callback. The parameterised overloads bind each SqlPara by name, so the names in the list
 * must match placeholders in the SQL text. Any exception is logged and swallowed; the callback
 * then does not run and nothing reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Windows;
using Minetia.Properties;

namespace Minetia
{
    /// <summary>
    /// No connection stays open between calls; the database path is the only state an instance
    /// keeps.
    /// </summary>
    public class CelSqlite
    {
        /// <summary>
        /// Path of the database file. The constructor replaces it with an absolute path under
        /// application data, and every method builds its connection string from it.
        /// </summary>
        private string _dbPath = "minetia.db";

        public CelSqlite()
        {
            // This runs on every construction. The folder check and CREATE TABLE IF NOT EXISTS
            // leave existing data untouched on repeat runs. If this block fails before the path is
            // set, _dbPath stays the relative "minetia.db", which resolves against the working
            // directory.
            try
            {
                //判断用户文件夹中Minetia文件夹是否存在，不存在则创建
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Paths are joined with a forward slash, which Windows file APIs accept alongside
                // backslashes.
                if (!Directory.Exists(appData + "/Minetia"))
                {
                    Directory.CreateDirectory(appData + "/Minetia");
                }

                _dbPath = appData + "/Minetia/minetia.db";

                //使用sqlite3库时指定数据库名就可以了，启动后逐步构建数据库对象
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    // Opening the connection creates the database file if it does not exist yet,
                    // which is how a first run gets an empty database.
                    conn.Open();
                    //关键词库
                    using (var sql = new SQLiteCommand("CREATE TABLE IF NOT EXISTS sp_keyword(user_id TEXT NOT NULL, keyword TEXT NOT NULL, kw_id TEXT NOT NULL UNIQUE, status INTEGER DEFAULT 1, page INTEGER DEFAULT 1, new_time INTEGER DEFAULT (strftime('%s', 'now')), update_time INTEGER DEFAULT (strftime('%s', 'now')), PRIMARY KEY(user_id, keyword))", conn))
                    {
                        // sp_keyword has one row per user and keyword, with kw_id as a separate
                        // unique handle that UpdateMainKeywordStatus filters on; the time columns
                        // default to Unix seconds from strftime('%s', 'now').
                        sql.ExecuteNonQuery();
                    }

                    //相关词库
                    using (var sql = new SQLiteCommand("CREATE TABLE IF NOT EXISTS sp_kwlibrary(keyword TEXT NOT NULL, collect_time INTEGER DEFAULT 1, update_time INTEGER DEFAULT (strftime('%s', 'now')), PRIMARY KEY(keyword))", conn))
                    {
                        // sp_kwlibrary is keyed by keyword alone and has no user column, so one
                        // library is shared by every user of this database; SyncKeyword upserts
                        // into it.
                        sql.ExecuteNonQuery();
                    }

                    //搜索记录表
                    using (var sql = new SQLiteCommand("CREATE TABLE IF NOT EXISTS sp_collectlog(user_id TEXT NOT NULL, keyword TEXT NOT NULL, kw_id TEXT NOT NULL UNIQUE, collect_status INTEGER DEFAULT 1, page INTEGER DEFAULT 1, collect_time INTEGER DEFAULT 1, new_time INTEGER DEFAULT (strftime('%s', 'now')), update_time INTEGER DEFAULT (strftime('%s', 'now')), PRIMARY KEY(user_id, keyword))", conn))
                    {
                        // sp_collectlog tracks per-user progress for each keyword. Its
                        // collect_time defaults to 1 rather than the current time, so a new row
                        // reads as collected long ago until an update stamps it.
                        sql.ExecuteNonQuery();
                    }

                    //Whatsapp本地表
                    using (var sql = new SQLiteCommand("CREATE TABLE IF NOT EXISTS sp_whatsapp(user_id TEXT NOT NULL, wa_account TEXT NOT NULL, wa_url TEXT NOT NULL, wa_name TEXT DEFAULT '', wa_pic_url TEXT DEFAULT '', phone TEXT DEFAULT '', address TEXT DEFAULT '', email TEXT DEFAULT '', websites TEXT DEFAULT '', categories TEXT DEFAULT '', description TEXT DEFAULT '', fb_name TEXT DEFAULT '', fb_href TEXT DEFAULT '', ig_name TEXT DEFAULT '', ig_href TEXT DEFAULT '', keyword TEXT DEFAULT '', collect_status INTEGER DEFAULT 2, backups_status INTEGER DEFAULT 2, new_time INTEGER DEFAULT (strftime('%s', 'now')), collect_time INTEGER DEFAULT 0, update_time INTEGER DEFAULT (strftime('%s', 'now')), PRIMARY KEY(user_id, wa_account))", conn))
                    {
                        // The primary key (user_id, wa_account) is the conflict target
                        // GSearch.GetWaHref upserts against, so each account is stored once per
                        // user; both status columns default to 2.
                        sql.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the object is still returned, and later calls use
                // whichever _dbPath had been set, whose tables may not exist.
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 普通数据查询方法
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="Callback"></param>
        public void Query(string sql, Action<SQLiteDataReader> Callback)
        {
            // The try also covers the callback, so an exception thrown inside Callback is logged
            // here and does not reach the caller.
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The reader is only valid during this call; it and the connection are
                        // disposed when Callback returns, so rows must be copied out inside it.
                        Callback(reader);
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 带参数的数据查询方法
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="Callback"></param>
        public void Query(string sql, List<SqlPara> sqlPara, Action<SQLiteDataReader> Callback)
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        //写入参数
                        foreach (var item in sqlPara)
                        {
                            // AddWithValue binds each value under its placeholder name; a null
                            // list throws into the catch below and the query never runs.
                            cmd.Parameters.AddWithValue(item.Name, item.Value);
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            Callback(reader);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 普通数据增删改方法
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="Callback"></param>
        public void Excute(string sql, Action<int> Callback)
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // ExecuteNonQuery returns the number of rows the statement changed.
                        int count = cmd.ExecuteNonQuery();
                        conn.Close();
                        // Any count of zero or below is passed on as 0, so callbacks always
                        // receive a non-negative number.
                        if (count > 0)
                        {
                            Callback(count);
                        }
                        else
                        {
                            Callback(0);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 带参数的数据增删改方法
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="Callback"></param>
        public void Excute(string sql, List<SqlPara> sqlPara, Action<int> Callback)
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        //写入参数
                        foreach (var item in sqlPara)
                        {
                            cmd.Parameters.AddWithValue(item.Name, item.Value);
                        }
                        // Same binding as the parameterised Query overload; the changed-row count
                        // then goes through the same zero-or-below rule.
                        int count = cmd.ExecuteNonQuery();
                        if (count > 0)
                        {
                            Callback(count);
                        }
                        else
                        {
                            Callback(0);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }

        /// <summary>
        /// 获取一个单值
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="Callback"></param>
        public void Scalar(string sql, Action<int> Callback)
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // ExecuteScalar returns the first column of the first row. With no rows it
                        // returns null, which Convert.ToInt32 turns into 0, so Callback sees "no
                        // row" and a stored 0 the same way.
                        var count = Convert.ToInt32(cmd.ExecuteScalar());
                        // Callback runs inside the connection's using block, so an exception it
                        // throws is logged by the catch below.
                        Callback(count);
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                new Log().Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "- " + ex.GetType().ToString() + "：" + ex.Message);
            }
        }
    }
}
