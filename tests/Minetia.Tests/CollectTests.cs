using System.Net;
using System.Net.Http;
using Minetia.Properties;
using Xunit;
using static Minetia.Tests.TestSetup;

namespace Minetia.Tests
{
    public class CollectTests
    {
        private const string Profile = "<html><script>var p = {\"name\":\"Caf\\u00e9 Rosa\",\"phone\":\"+15550003333\",\"address\":\"1 Main St\",\"description\":\"Coffee\",\"email\":\"rosa@example.com\",\"websites\":[\"https:\\/\\/rosa.example\",\"https:\\/\\/shop.example\"],\"categories\":[\"Shop\",\"Food\"],\"fb_name\":\"Rosa\",\"fb_href\":\"https:\\/\\/facebook.com\\/rosa\",\"ig_name\":\"rosa\",\"ig_href\":\"https:\\/\\/instagram.com\\/rosa\"};</script></html>";

        private static SiteHandler Site(HttpStatusCode status, string page)
        {
            // As MainWindow sets the client that fetches profile pages.
            var site = new SiteHandler(status, page);
            GlobalVars.GlobalHcWhatsapp = new HttpClient(site);
            return site;
        }

        [Fact]
        public async System.Threading.Tasks.Task CollectWhatsappAsync_SavesAndCountsANewProfileThenReusesIt()
        {
            SignIn("collect-user", 4);
            Settings.Default.CollectCount = 7;
            const string url = "https://wa.me/15550003333";
            new GSearch().GetWaHref("<a href=\"" + url + "\">", "cafe");
            var site = Site(HttpStatusCode.OK, Profile);

            var collect = new Collect();
            Assert.Equal(1, await collect.CollectWhatsappAsync(url));
            Assert.Equal(8, Settings.Default.CollectCount);
            var profile = collect.WhatsAppProfile;
            Assert.Equal("15550003333", profile.WaAccount);
            Assert.Equal("Café Rosa", profile.WaName);
            Assert.Equal("+15550003333", profile.Phone);
            Assert.Equal("rosa@example.com", profile.Email);
            Assert.Equal("https://rosa.example\r\nhttps://shop.example", profile.Websites);
            Assert.Equal("Shop,Food", profile.Categories);
            Assert.Equal("https://facebook.com/rosa", profile.FbHref);
            var row = Rows("SELECT * FROM sp_whatsapp WHERE user_id='collect-user' AND wa_account='15550003333'")[0];
            Assert.Equal("1", row["collect_status"]);
            Assert.Equal("Café Rosa", row["wa_name"]);
            Assert.Equal("cafe", row["keyword"]);

            // With skipCollect a collected account is read back from the database.
            var again = new Collect();
            Assert.Equal(3, await again.CollectWhatsappAsync(url));
            Assert.Single(site.Requests);
            Assert.Equal(8, Settings.Default.CollectCount);
            Assert.Equal("+15550003333", again.WhatsAppProfile.Phone);
        }

        [Theory]
        [InlineData(HttpStatusCode.OK, "<html>{\"name\":\"No Phone\"}</html>", 2, "4")]
        [InlineData(HttpStatusCode.NotFound, "", 404, "3")]
        public async System.Threading.Tasks.Task CollectWhatsappAsync_MarksAFailedLink(HttpStatusCode status, string page, int expected, string collectStatus)
        {
            SignIn("failed-user", 1);
            const string url = "https://wa.me/15550004444";
            new GSearch().GetWaHref("<a href=\"" + url + "\">", "none");
            Site(status, page);

            var collect = new Collect();
            Assert.Equal(expected, await collect.CollectWhatsappAsync(url));
            Assert.Equal(collectStatus, Rows("SELECT collect_status FROM sp_whatsapp WHERE user_id='failed-user' AND wa_account='15550004444'")[0]["collect_status"]);
            Assert.Equal(0, Settings.Default.CollectCount);
        }
    }
}
