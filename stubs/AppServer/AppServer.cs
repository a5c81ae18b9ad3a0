// Stand-in for the product's web service (the Root setting): sign-in, account, quota, conf,
// keyword-library, upload and update calls, kept in memory. Sign-in and billing are a plain
// stand-in: every account is level 4, the unpaid trial, and nothing here raises it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppServer
{
    public class Server
    {
        private static readonly Version CurrentVersion = new Version(1, 0, 0, 0);

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _userIds = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _exportCounts = new Dictionary<string, int>();
        private readonly List<(long Time, JObject Row)> _rows = new List<(long, JObject)>();
        private readonly List<string> _errorLogs = new List<string>();
        private readonly List<string> _proxies = new List<string>();

        public Server(int port)
        {
            _listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            Server server = new Server(port);
            server.Start();
            Console.WriteLine("Listening on http://localhost:" + port + "/");
            Task.Delay(-1).Wait();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    string reply;
                    try
                    {
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        reply = Answer(context.Request.Url.AbsolutePath, context.Request.QueryString, body);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        reply = "<html><body>" + WebUtility.HtmlEncode(ex.Message) + "</body></html>";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = reply.StartsWith("<") ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private string Answer(string path, NameValueCollection query, string body)
        {
            switch (path)
            {
                case "/applogin":
                    string account = HttpUtility.ParseQueryString(body)["account"] ?? string.Empty;
                    if (!_userIds.ContainsKey(account))
                    {
                        _userIds[account] = "u" + (_userIds.Count + 1);
                    }
                    return JsonConvert.SerializeObject(new
                    {
                        result = 1,
                        token = Guid.NewGuid().ToString("N"),
                        data = new { account, user_id = _userIds[account], level = 4 }
                    });
                case "/app":
                    NameValueCollection form = HttpUtility.ParseQueryString(body);
                    return App(form["action"], form["uid"] ?? string.Empty, JObject.Parse(string.IsNullOrEmpty(form["data"]) ? "{}" : form["data"]));
                case "/checkUpdate":
                    return Version.Parse(query["v"]) < CurrentVersion ? "2" : "1";
                case "/swa":
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    foreach (JObject row in JArray.Parse(body))
                    {
                        _rows.Add((now, row));
                    }
                    return "{\"result\":1}";
                default:
                    return "<html><body>" + WebUtility.HtmlEncode(path) + "</body></html>";
            }
        }

        private string App(string action, string uid, JObject data)
        {
            string today = uid + "|" + DateTime.Today.ToString("yyyyMMdd");
            switch (action)
            {
                case "getConf":
                    return JsonConvert.SerializeObject(new { result = 1, user_agent = "", conf = "" });
                case "getAccountInfo":
                    return JsonConvert.SerializeObject(new { result = 1, data = new { level = 4, vip_time = "-" } });
                case "syncKw":
                    long after = (long)data["update_time"];
                    var kws = _rows.Where(t => t.Time > after).Select(t => t.Row["keyword"]?.ToString()).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().Select(t => new { kw = t }).ToList();
                    return JsonConvert.SerializeObject(new { result = kws.Count > 0 ? 1 : 0, data = kws });
                case "saveErrorLog":
                    _errorLogs.Add(data.ToString(Formatting.None));
                    return "{\"result\":1}";
                case "saveProxy":
                    _proxies.Add(data.ToString(Formatting.None));
                    return "{\"result\":1}";
                case "getExportCount":
                    _exportCounts.TryGetValue(today, out int count);
                    return JsonConvert.SerializeObject(new { result = 1, level = 4, exportCount = count });
                case "saveExportCount":
                    _exportCounts.TryGetValue(today, out int saved);
                    _exportCounts[today] = saved + (int)data["count"];
                    return "{\"result\":1}";
                default:
                    return "{\"result\":0}";
            }
        }
    }
}
