using System.Linq;
using Xunit;
using static Minetia.Tests.TestSetup;

namespace Minetia.Tests
{
    public class GSearchTests
    {
        [Fact]
        public void GetWaHref_StoresEachAccountOnceWithTheKeyword()
        {
            SignIn("search-user", 1);
            const string page = "<a href=\"https://wa.me/15550001111\">a</a><a href=\"https://wa.me/15550001111?text=hi\">b</a><a href=\"http://wa.me/15550002222\">c</a>";
            var gSearch = new GSearch();

            Assert.Equal(1, gSearch.GetWaHref(page, "coffee"));
            Assert.Equal(new[] { "15550001111", "15550002222" }, gSearch.UrlList.Select(t => t.Account));
            Assert.Equal(new[] { "https://wa.me/15550001111", "http://wa.me/15550002222" }, gSearch.UrlList.Select(t => t.Url));

            // A later page keeps the first link of an account and takes the new keyword.
            Assert.Equal(1, gSearch.GetWaHref("<a href=\"https://wa.me/15550001111?text=tea\">", "tea"));
            var rows = Rows("SELECT wa_account, wa_url, keyword, collect_status FROM sp_whatsapp WHERE user_id='search-user' ORDER BY wa_account");
            Assert.Equal(new[] { "15550001111|https://wa.me/15550001111|tea|2", "15550002222|http://wa.me/15550002222|coffee|2" },
                rows.Select(t => t["wa_account"] + "|" + t["wa_url"] + "|" + t["keyword"] + "|" + t["collect_status"]));
        }

        [Theory]
        [InlineData("<p>Our systems have detected Unusual Traffic from your computer network.</p>", 429)]
        [InlineData("<p>Your search did not match any documents.</p>", 2)]
        [InlineData("<p>Something else</p>", 0)]
        public void GetWaHref_WithoutLinksTellsTheRateLimitTheEmptyAndTheUnknownPage(string page, int expected)
        {
            SignIn("search-user", 1);
            var gSearch = new GSearch();

            Assert.Equal(expected, gSearch.GetWaHref(page, "none"));
            Assert.Empty(gSearch.UrlList);
        }
    }
}
