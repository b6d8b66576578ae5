/*
 * Checks NewsReader against RSS 2.0 files written to the temp folder. A feed is expected to give
 * at most two items, with long descriptions cut and "..." appended. Reading the same feed a second
 * time is expected to give null, as is a missing file or a feed with no items. An item without a
 * description is expected to have no xamlString. FindLastWordIndex is tested directly on strings
 * with a single space.
 */
using System;
using System.IO;
using Xunit;

namespace bos_updater_ng.Tests
{
    public class NewsReaderTests
    {
        /// <summary>
        /// Builds a minimal channel with title, link and description around the given item markup
        /// and returns the path of the new file.
        /// </summary>
        private static string WriteFeed(string items)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>t</title>" +
                "<link>http://www.example.com/</link><description>d</description>" + items + "</channel></rss>");
            return path;
        }

        private static string Item(string title, string text)
        {
            return "<item><title>" + title + "</title><link>http://www.example.com/" + title +
                "</link><description>" + text + "</description></item>";
        }

        [Fact]
        public void TakesTwoItemsCutsLongTextAndSkipsSameAddress()
        {
            // Forty copies of "word " make exactly 200 characters.
            string longText = "";
            while (longText.Length < 200)
                longText += "word ";
            string path = WriteFeed(Item("first", longText) + Item("second", "short") + Item("third", "x"));

            NewsData[] news = NewsReader.UpdateNews(path);

            Assert.Equal(2, news.Length);
            Assert.Equal("first", news[0].title);
            Assert.Equal("http://www.example.com/first", news[0].link);
            // The first 149 characters end in the "d" of a word.
            Assert.Equal(longText.Substring(0, 149) + "...", news[0].xamlString);
            Assert.Equal("short", news[1].text);
            // Reading the same feed a second time is expected to give null.
            Assert.Null(NewsReader.UpdateNews(path));
        }

        [Fact]
        public void UnreadableOrEmptyFeedGivesNull()
        {
            Assert.Null(NewsReader.UpdateNews(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")));
            Assert.Null(NewsReader.UpdateNews(WriteFeed("")));
        }

        [Fact]
        public void ItemWithoutDescriptionHasNoText()
        {
            NewsData[] news = NewsReader.UpdateNews(WriteFeed("<item><title>only</title><link>http://www.example.com/</link></item>"));

            Assert.Equal("only", news[0].title);
            Assert.Null(news[0].xamlString);
        }

        [Theory]
        [InlineData(160, 155, 151)]
        [InlineData(160, 20, 20)]
        public void CutsAtLastSpaceBeforeNonSpaceText(int length, int space, int expected)
        {
            char[] text = new string('a', length).ToCharArray();
            text[space] = ' ';

            Assert.Equal(expected, NewsReader.FindLastWordIndex(new string(text)));
        }
    }
}
