using System.Linq;
using Xunit;
using static Minetia.Tests.TestSetup;

namespace Minetia.Tests
{
    public class KeywordTests
    {
        [Fact]
        public void GetSimilarKeyword_GivesTermWordRunsLibraryWordsThenLetterRuns()
        {
            SignIn("kw-user", 1);
            new CelSqlite().Excute("INSERT INTO sp_kwlibrary(keyword) VALUES('Red Shoe Store'), ('blue hat') ON CONFLICT(keyword) DO NOTHING", rows => { });

            var words = new Keyword().GetSimilarKeyword("Red Shoe").Select(t => t.KeyWord).ToList();

            Assert.Equal(new[] { "red shoe", "red", "shoe", "red shoe store", "r", "re", "e", "ed", "d", "reds" }, words.Take(10));
            Assert.Contains("redshoe", words);
            Assert.DoesNotContain("blue hat", words);
            Assert.Equal(words.Count, words.Distinct().Count());
        }

        [Fact]
        public void CheckCollectStatus_ResumesThePageAndSkipsAFinishedKeywordForSevenDays()
        {
            SignIn("status-user", 1);
            var keyword = new Keyword();
            Assert.Equal(1, keyword.CheckCollectStatus("lamp"));

            keyword.UpdateSonKeywordPage("lamp", 4);
            Assert.Equal(4, keyword.CheckCollectStatus("lamp"));

            keyword.UpdateSonKeywordStatus("lamp", 2);
            Assert.Equal(0, keyword.CheckCollectStatus("lamp"));

            new CelSqlite().Excute("UPDATE sp_collectlog SET collect_time=collect_time-8*86400 WHERE user_id='status-user' AND keyword='lamp'", rows => { });
            Assert.Equal(1, keyword.CheckCollectStatus("lamp"));

            SignIn("other-user", 1);
            keyword.UpdateSonKeywordStatus("lamp", 2);
            SignIn("status-user", 1);
            Assert.Equal(1, keyword.CheckCollectStatus("lamp"));
        }

        [Fact]
        public void UpdateMainKeywordStatus_MarksOnlyThatUsersKeyword()
        {
            SignIn("main-user", 1);
            // As WindowBatchCollect adds a keyword.
            const string sql = "INSERT INTO sp_keyword(user_id, kw_id, keyword) VALUES(@user_id, @kw_id, @keyword) ON CONFLICT(user_id, keyword) DO UPDATE SET status=1, update_time=strftime('%s', 'now')";
            new CelSqlite().Excute(sql, new System.Collections.Generic.List<SqlPara>
            {
                new SqlPara { Name = "@user_id", Value = "main-user" },
                new SqlPara { Name = "@kw_id", Value = "kid_main" },
                new SqlPara { Name = "@keyword", Value = "garden" },
            }, rows => { });

            SignIn("someone-else", 1);
            new Keyword().UpdateMainKeywordStatus("kid_main", 2);
            Assert.Equal("1", Rows("SELECT status FROM sp_keyword WHERE kw_id='kid_main'")[0]["status"]);

            SignIn("main-user", 1);
            new Keyword().UpdateMainKeywordStatus("kid_main", 2);
            Assert.Equal("2", Rows("SELECT status FROM sp_keyword WHERE kw_id='kid_main'")[0]["status"]);
        }
    }
}
