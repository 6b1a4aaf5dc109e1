/*
 * Runs the built Feeds executable end to end in a fresh temporary folder, with FeedServer
 * answering HTTP and the shared netDumbster server taking mail on port 25. Each test writes a
 * setup.xml, runs the program, then checks its printed output, the mails received and the files it
 * left behind. Because every test reads the same SMTP server, the constructor clears that server's
 * received mail, so each test sees only the mails sent by its own runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Feeds.Tests
{
	/// <summary>
	/// Tests in one xUnit collection share a single SmtpFixture and run one after another, which a
	/// single listener on port 25 needs.
	/// </summary>
	[Collection("Smtp")]
	public class ProgramTests
	{
		// netDumbster serves one connection at a time, and the program leaves each of its SMTP connections open
		// until it ends: a run mails one item at the most, here the one that this title filter accepts
		const string Release = "<filter field=\"title\"><keywords><keyword value=\"release\"/></keywords></filter>";

		SmtpFixture Smtp;

		public ProgramTests(SmtpFixture Smtp)
		{
			this.Smtp = Smtp;
			// xUnit builds a new instance for each test, so this clearing runs before every test.
			Smtp.Server.ClearReceivedEmail();
		}

		[Fact]
		public void MailsNewAcceptedItemsOnce()
		{
			using (FeedServer Http = new FeedServer())
			{
				FeedsProcess Feeds = new FeedsProcess();
				// One feed points at a missing file, so the run shows that a failing feed does not
				// stop the others.
				string Setup = FeedsProcess.Setup("<store file=\"store.xml\"/>",
					FeedsProcess.Feed("missing", Http.Url + "missing.xml", ""),
					FeedsProcess.Feed("news", Http.Url + "rss2.xml", Release));

				string Output = Feeds.Run(Setup);

				// The exit code stays 0 even though one feed failed.
				Assert.Equal(0, Feeds.ExitCode);
				Assert.Contains("Feed 'missing' Exception (" + Http.Url + "missing.xml) : ", Output);
				// The pattern allows any number of "Loop" lines between the item's title and its
				// "- Sent" line.
				Assert.Matches(@"Release 2\.0 is out \(Software, News\)\n(Loop .*\n)*  - Sent", Output);
				Assert.Contains("Weekly sponsored offer (Advertising)\n  - Not sent (Filter)", Output);

				var Mail = Assert.Single(Smtp.Mails());
				Assert.Equal("[RSS] Release 2.0 is out (Software, News)", Mail.Subject);
				Assert.Equal("news", Mail.Headers["RSS-ID"]);
				Assert.Equal("News", Mail.Headers["RSS-Category"]);
				// The matched keyword comes back in this header, marked with + because it accepted
				// the item.
				Assert.Equal("+release", Mail.Headers["RSS-Match"]);
				Assert.Contains("Release 2.0 is out", Mail.HtmlBody);
				Assert.Contains("http://example.com/release-2.0", Mail.HtmlBody);
				Assert.Contains("The full release notes", Mail.HtmlBody);
				// No @NAME@ marker may be left in the mailed body.
				Assert.DoesNotMatch("@[A-Z_]+@", Mail.HtmlBody);

				// The store records both items, the mailed one with sent Yes and the filtered one
				// with No, in feed order.
				var IDs = XDocument.Load(Path.Combine(Feeds.Dir, "store.xml")).Root.Elements("id").ToList();
				Assert.Equal(new[] { "release-2.0/Yes", "http://example.com/offer/No" }, IDs.Select(E => E.Attribute("guid").Value + "/" + E.Attribute("sent").Value));

				Smtp.Server.ClearReceivedEmail();
				// The second run uses the same store, so both items are known and nothing is
				// mailed.
				Output = Feeds.Run(Setup);

				Assert.Contains("  - GUID exists", Output);
				Assert.Empty(Smtp.Mails());
			}
		}

		[Fact]
		public void WithoutStoreElementSecondRunMailsNothing()
		{
			using (FeedServer Http = new FeedServer())
			{
				FeedsProcess Feeds = new FeedsProcess();
				string Setup = FeedsProcess.Setup("", FeedsProcess.Feed("news", Http.Url + "rss2.xml", Release));

				Feeds.Run(Setup);
				Assert.Single(Smtp.Mails());
				// With no store element, the program writes uids.xml in its working directory,
				// which is the temporary folder.
				Assert.True(File.Exists(Path.Combine(Feeds.Dir, "uids.xml")));

				Smtp.Server.ClearReceivedEmail();
				Feeds.Run(Setup);
				Assert.Empty(Smtp.Mails());
			}
		}

		[Fact]
		public void PluginWritesIntoTheMailsOfTheFeedThatNamesIt()
		{
			using (FeedServer Http = new FeedServer())
			{
				FeedsProcess Feeds = new FeedsProcess();
				// The plugin is loaded from a Plugins folder next to the copied executable.
				Directory.CreateDirectory(Path.Combine(Feeds.Dir, "Plugins"));
				File.Copy(Path.Combine(AppContext.BaseDirectory, "ItemInfo.dll"), Path.Combine(Feeds.Dir, "Plugins", "ItemInfo.dll"));

				string Output = Feeds.Run(FeedsProcess.Setup("", FeedsProcess.Feed("plugged", Http.Url + "rss2.xml", "<plugin name=\"ItemInfo\"/>" + Release)));

				// Initialize reports the type name of its argument, which here is Setup.
				Assert.Contains("ItemInfo : Initialize (Setup)", Output);
				Assert.Contains("ItemInfo : Uninitialize", Output);
				string Body = Assert.Single(Smtp.Mails()).HtmlBody;
				Assert.Contains("Link : <a href=\"http://example.com/release-2.0?from=rss&amp;to=mail\">http://example.com/release-2.0?from=rss&amp;to=mail</a>", Body);
				Assert.Contains("Categories : Software, News", Body);

				Smtp.Server.ClearReceivedEmail();
				// FeedServer ignores the query, but "?plain" makes a different URL; the store keys
				// ids by URL, so the items from the first run do not count as already sent.
				Feeds.Run(FeedsProcess.Setup("", FeedsProcess.Feed("plain", Http.Url + "rss2.xml?plain", Release)));

				Assert.DoesNotContain("Categories :", Assert.Single(Smtp.Mails()).HtmlBody);
			}
		}

		[Fact]
		public void MissingSetupFileIsAUsageError()
		{
			FeedsProcess Feeds = new FeedsProcess();

			string Output = Feeds.Execute("missing.xml");

			// A missing setup file ends the program with exit code 5 and prints the usage line.
			Assert.Equal(5, Feeds.ExitCode);
			Assert.Contains("Usage : Feeds [setup.xml]", Output);
			Assert.Contains("Failed to open setup file : 'missing.xml'", Output);
		}
	}
}
