/*
 * Tests the Feed reader and the mail it builds from an item, using files from the Data folder
 * beside the test assembly. Load reads those files for the parsing and mail tests. The LoadURL
 * test uses FeedServer, which serves the same files over HTTP and records the client port of each
 * request, so the test can check whether failed responses release their connection.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Feeds.Tests
{
	public class FeedTests
	{
		/// <summary>
		/// Every fixture is read from Data under the test binary's folder, so those files must be
		/// copied to the build output.
		/// </summary>
		static Feed Load(string Name)
		{
			Feed Feed = new Feed();
			Feed.LoadFile(Path.Combine(AppContext.BaseDirectory, "Data", Name));

			return Feed;
		}

		[Fact]
		public void ReadsRss2()
		{
			Feed Feed = Load("rss2.xml");

			Assert.Equal(Feed.RSS.V2_00, Feed.Version);
			Assert.Equal("http://example.com/logo.png", Feed.Image.Url);
			Assert.Equal("Example logo", Feed.Image.Title);
			Assert.Equal("http://example.com/home", Feed.Image.Link);
			Assert.Equal(2, Feed.Count);

			Assert.Equal("release-2.0", Feed[0].GUID);
			Assert.Equal(new[] { "Software", "News" }, Feed[0].Categories);
			Assert.Equal("The full release notes", Feed[0].Content);
			Assert.Equal("http://example.com/release.mp3", Feed[0].Enclosure.Url);
			Assert.Equal(12345, Feed[0].Enclosure.Length);
			Assert.Equal("audio/mpeg", Feed[0].Enclosure.Type);

			Assert.Equal("http://example.com/offer", Feed[1].GUID);
			Assert.Equal("Buy now", Feed[1].Content);
		}

		[Fact]
		public void ReadsRss091()
		{
			Feed Feed = Load("rss091.xml");

			Assert.Equal(Feed.RSS.V0_91, Feed.Version);
			Assert.Equal("Old News", Feed.Title);
			Assert.Equal("http://example.org/long", Feed[0].GUID);
		}

		[Fact]
		public void LoadURLClosesTheResponseOfAStatusThatIsNotOK()
		{
			using (FeedServer Http = new FeedServer())
			{
				// A 202 on a file that exists and a 404 on a missing one must both make LoadURL
				// throw, so a success code other than OK also counts as a failure.
				foreach (string File in new[] { "rss2.xml?status=202", "missing.xml" })
					Assert.ThrowsAny<Exception>(() => new Feed().LoadURL(Http.Url + File));

				// After the two failures, a normal load from the same server must still work.
				Feed Feed = new Feed();
				Feed.LoadURL(Http.Url + "rss2.xml");

				// Ports holds one entry per request, three here; a single distinct port means one
				// connection served all three, which only happens if the failed responses were
				// closed.
				Assert.Equal(2, Feed.Count);
				// Each response closed, its connection serves the next request
				Assert.Single(Http.Ports.Distinct());
			}
		}

		[Fact]
		public void MailFillsTheBlocksWithValues()
		{
			Feed.Item Item = Load("rss2.xml")[0];
			Item.PluginData = "From the plugin";

			string Body = Item.ToMail("feeds@localhost", "reader@localhost").Body;

			Assert.Contains("<img src=\"http://example.com/logo.png\" title=\"Example logo\"/>", Body);
			Assert.Contains("From the plugin", Body);
			// The link carries a query string, and its & shows up as &amp; inside the href.
			Assert.Contains("<a href=\"http://example.com/release-2.0?from=rss&amp;to=mail\"", Body);
			Assert.Contains("<a href=\"http://example.com/release.mp3\">", Body);
			Assert.Contains("(audio/mpeg)", Body);
			Assert.Contains("12345 bytes", Body);
		}

		[Fact]
		public void MailDropsEmptyBlocksAndCutsLongOrMissingTitle()
		{
			Feed Feed = Load("rss091.xml");
			var Mail = Feed[0].ToMail("feeds@localhost", "reader@localhost");

			// The subject is "[RSS] " plus the title, cut and ended with "..." when the title is
			// too long.
			Assert.Equal("[RSS] A very long title that goes on and on, well past the width that a mail subje...", Mail.Subject);
			// This item has no image, plugin data or enclosure, so those blocks and their markers
			// must be gone.
			Assert.DoesNotContain("<img", Mail.Body);
			Assert.DoesNotContain("PLUGIN_DATA", Mail.Body);
			Assert.DoesNotContain("ENCLOSURE", Mail.Body);
			Assert.DoesNotContain("bytes", Mail.Body);
			Assert.Contains("Old text", Mail.Body);
			// An item without a title gives only the prefix as its subject.
			Assert.Equal("[RSS] ", Feed[1].ToMail("feeds@localhost", "reader@localhost").Subject);
		}
	}
}
