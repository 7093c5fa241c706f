/*
 * Tests LauncherNews.Read on feeds built as JSON text: which posts it keeps and in what order, how
 * titles and summaries are shortened for display, and which feed version it accepts. Post builds
 * one post object and leaves published_at out when the date is null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TorviRio.Launcher
{
    public class LauncherNewsTests
    {
        private static IReadOnlyList<LauncherNews.NewsPost> Read(string feed)
        {
            return LauncherNews.Read(new MemoryStream(Encoding.UTF8.GetBytes(feed)));
        }

        private static string Post(int id, string title, string date, string url)
        {
            return "{\"id\":" + id + ",\"title\":\"" + title + "\",\"summary\":\"s\"," + (date == null ? "" : "\"published_at\":\"" + date + "\",") + "\"url\":\"" + url + "\"}";
        }

        [Fact]
        public void ReadKeepsValidPostsNewestFirstAndAtMostFour()
        {
            const string Newest = "2026-12-01T00:00:00Z", Site = "https://torvirio.example/news/";
            string feed = "{\"version\":1,\"news\":[null," + string.Join(",",
                Post(1, "old", "2026-01-01T00:00:00Z", Site),
                Post(2, "undated", null, Site),
                Post(3, "tie", "2026-06-01T00:00:00+02:00", "https://www.torvirio.example/a"),
                Post(4, "tie", "2026-05-31T22:00:00Z", Site),
                Post(5, "newest", "2026-11-01T00:00:00Z", Site),
                Post(0, "no id", Newest, Site),
                Post(6, " \\n ", Newest, Site),
                Post(7, "plain http", Newest, "http://torvirio.example/"),
                Post(8, "other port", Newest, "https://torvirio.example:8443/"),
                Post(9, "user info", Newest, "https://player@torvirio.example/"),
                Post(10, "other host", Newest, "https://torvirio.example.net/"),
                Post(11, "relative", Newest, "/news/11")) + "]}";
            // The null entry and posts 0, 2 and 6 to 11 drop out for a zero id, no date, a blank
            // title, or a URL that is plain http, on port 8443, with user info, on another host or
            // relative; post 3's +02:00 time is the same instant as post 4's, and 4 is expected
            // first.
            Assert.Equal(new[] { 5, 4, 3, 1 }, Read(feed).Select(post => post.Id));
        }

        [Fact]
        public void DisplayTextFoldsWhitespaceAndCutsWithoutSplittingASurrogatePair()
        {
            // 139 x's then the JSON escapes of a surrogate pair, so the pair's high half is the
            // 140th character.
            string summary = new string('x', 139) + "\\ud83d\\ude00 tail";
            string feed = "{\"version\":1,\"news\":[{\"id\":1,\"title\":\"  a\\n\\n\\t b \",\"summary\":\"" + summary + "\",\"url\":\"https://torvirio.example/\"}]}";
            LauncherNews.NewsPost post = Read(feed).Single();
            Assert.Equal("a b", post.DisplayTitle);
            // The expected summary stops after the 139 x's and adds an ellipsis rather than keep
            // half of the pair.
            Assert.Equal(new string('x', 139) + "…", post.DisplaySummary);
        }

        [Fact]
        public void ReadRefusesAnotherFeedVersion()
        {
            Assert.Throws<InvalidDataException>(() => Read("{\"version\":2,\"news\":[]}"));
        }
    }
}
