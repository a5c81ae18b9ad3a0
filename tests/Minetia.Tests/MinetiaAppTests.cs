using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Minetia.Properties;
using Newtonsoft.Json.Linq;
using Xunit;
using static Minetia.Tests.TestSetup;

namespace Minetia.Tests
{
    /// <summary>
    /// Starts the web service stand-in on a free loopback port for the calls that go to Root.
    /// </summary>
    public class AppServerFixture : IDisposable
    {
        public string Root { get; }
        private readonly AppServer.Server _server;

        public AppServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new AppServer.Server(port);
            _server.Start();
            Root = "http://localhost:" + port;
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    public class MinetiaAppTests : IClassFixture<AppServerFixture>
    {
        private readonly AppServerFixture _service;

        public MinetiaAppTests(AppServerFixture service)
        {
            _service = service;
        }

        [Fact]
        public void ResetCollectCount_ClearsTheQuotaOncePerDay()
        {
            SignIn("quota-user", 4);
            Settings.Default.ResetDate = DateTime.Today.AddDays(-1);
            Settings.Default.CollectCount = 30;

            new MinetiaApp().ResetCollectCount();
            Assert.Equal(0, Settings.Default.CollectCount);
            Assert.Equal(DateTime.Today, Settings.Default.ResetDate);

            Settings.Default.CollectCount = 12;
            new MinetiaApp().ResetCollectCount();
            Assert.Equal(12, Settings.Default.CollectCount);
        }

        [Fact]
        public async Task UploadAsync_SendsCollectedRowsAndMarksThemOnlyOnceTheServiceTookThem()
        {
            SignIn("upload-user", 1);
            new GSearch().GetWaHref("<a href=\"https://wa.me/15550005555\"><a href=\"https://wa.me/15550006666\">", "bakery");
            new WaProfile { WaAccount = "15550005555", WaUrl = "https://wa.me/15550005555", Phone = "+15550005555" }.SaveToSqlite();
            Func<string, string> backups = account => Rows("SELECT backups_status FROM sp_whatsapp WHERE wa_account=@acc", ("@acc", account))[0]["backups_status"];

            // A refusing service gets the collected row only, and nothing is marked.
            var refusing = new SiteHandler(HttpStatusCode.ServiceUnavailable, "");
            GlobalVars.GlobalHcApp = new HttpClient(refusing);
            Settings.Default.Root = _service.Root;
            new MinetiaApp().UploadAsync();
            WaitUntil(() => refusing.Requests.Count > 0);
            await Task.Delay(300);
            Assert.Contains("15550005555", refusing.Requests.Single());
            Assert.DoesNotContain("15550006666", refusing.Requests.Single());
            Assert.Equal("2", backups("15550005555"));

            GlobalVars.GlobalHcApp = new HttpClient();
            new MinetiaApp().UploadAsync();
            WaitUntil(() => backups("15550005555") == "1");
            Assert.Equal("1", backups("15550005555"));
            Assert.Equal("2", backups("15550006666"));

            // The service now offers the uploaded row's keyword to every keyword library.
            var reply = await new HttpClient().PostAsync(_service.Root + "/app", new FormUrlEncodedContent(new Dictionary<string, string> { { "action", "syncKw" }, { "data", "{\"update_time\":0}" } }));
            var kws = JObject.Parse(await reply.Content.ReadAsStringAsync())["data"].Select(t => t["kw"].ToString());
            Assert.Contains("bakery", kws);
        }

        [Fact]
        public async Task CheckUpdateAsync_ReturnsTheServiceAnswerForThisVersion()
        {
            GlobalVars.GlobalHcApp = new HttpClient();
            Settings.Default.Root = _service.Root;
            Assert.Equal(1, await new MinetiaApp().CheckUpdateAsync());

            Settings.Default.Root = _service.Root + "/missing";
            Assert.Equal(0, await new MinetiaApp().CheckUpdateAsync());
        }
    }
}
