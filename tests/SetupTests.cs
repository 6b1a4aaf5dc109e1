/*
 * Loads Data/setup.xml into Setup and checks its SMTP host, which feeds it keeps, and how each
 * feed's ExtraFilter judges the five items of filters.xml. Accepted turns those judgements into an
 * array ordered like the items. The last test writes a store by hand, saves it through Setup and
 * reloads it into a fresh Setup to see which ids survive.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Feeds.Tests
{
	public class SetupTests
	{
		static string Data(string Name)
		{
			return Path.Combine(AppContext.BaseDirectory, "Data", Name);
		}

		// Which of the items of filters.xml the feed accepts
		static bool[] Accepted(FeedList FeedInfo)
		{
			Feed Feed = new Feed();
			Feed.LoadFile(Data("filters.xml"));

			// ExtraFilter is called once per item in file order, so index i of the array belongs
			// to item i.
			return Feed.Select(Item => FeedInfo.ExtraFilter(Item)).ToArray();
		}

		[Fact]
		public void LoadsEnabledFeedsWithUrl()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));

			Assert.Equal("localhost", Setup.SMTP);
			// Only these three feeds, in this order, are expected among the feeds in setup.xml.
			Assert.Equal(new[] { "title", "category", "global" }, Setup.Feeds.Keys);
		}

		[Fact]
		public void FiltersTitlesByKeywordRejectingKeywordAndExpression()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));
			FeedList FeedInfo = Setup.Feeds["title"];

			Assert.Equal(new[] { true, false, true, false, false }, Accepted(FeedInfo));

			Feed Feed = new Feed();
			Feed.LoadFile(Data("filters.xml"));
			// Calling ExtraFilter again on item 0 alone leaves Matches holding that item's terms:
			// an accepting keyword marked with + and a rejecting one marked with -.
			FeedInfo.ExtraFilter(Feed[0]);
			Assert.Equal(new[] { "+rel", "-beta" }, FeedInfo.Matches);
		}

		[Fact]
		public void FiltersCategoriesAcceptingAndRejectingInAnyList()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));

			Assert.Equal(new[] { true, false, false, true, false }, Accepted(Setup.Feeds["category"]));
		}

		[Fact]
		public void UsesGlobalFilterByID()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));

			Assert.Equal(new[] { true, true, true, false, true }, Accepted(Setup.Feeds["global"]));
		}

		[Fact]
		public void SaveStoreDropsOldItemsOfFeedsWithMinimum()
		{
			string Store = Path.GetTempFileName();
			string Old = "2020-01-01T00:00:00Z";
			File.WriteAllText(Store, "<store>"
				+ "<id url=\"http://x/big\" guid=\"old1\" date=\"" + Old + "\"/>"
				+ "<id url=\"http://x/big\" guid=\"old2\" date=\"" + Old + "\"/>"
				+ "<id url=\"http://x/big\" guid=\"new\" date=\"" + DateTime.UtcNow.ToString("o") + "\"/>"
				+ "<id url=\"http://x/small\" guid=\"old3\" date=\"" + Old + "\"/>"
				+ "</store>");

			Setup Setup = new Setup();
			// The "big" feed has three ids, two dated 2020 and one dated now; the "small" feed has
			// a single 2020 id.
			Setup.Minimum = 3;
			Setup.LoadStore(Store);
			// The store is saved over its own file and read back into a fresh Setup, so the checks
			// see only what was written.
			Setup.SaveStore(Store);

			Setup Saved = new Setup();
			Saved.LoadStore(Store);
			// With Minimum 3, big loses its two old ids and keeps the new one, while small keeps
			// its only id even though it is old.
			Assert.False(Saved.Exists("http://x/big", "old1"));
			Assert.False(Saved.Exists("http://x/big", "old2"));
			Assert.True(Saved.Exists("http://x/big", "new"));
			Assert.True(Saved.Exists("http://x/small", "old3"));
		}
	}
}
