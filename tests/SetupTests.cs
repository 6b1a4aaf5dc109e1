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

			return Feed.Select(Item => FeedInfo.ExtraFilter(Item)).ToArray();
		}

		[Fact]
		public void LoadsEnabledFeedsWithUrl()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));

			Assert.Equal("localhost", Setup.SMTP);
			Assert.Equal(new[] { "title", "category", "global" }, Setup.Feeds.Keys);
		}

		[Fact]
		public void FiltersTitlesByKeywordRejectingKeywordAndExpression()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));
			FeedList FeedInfo = Setup.Feeds["title"];

			Assert.Equal(new[] { true, false, true, false }, Accepted(FeedInfo));

			Feed Feed = new Feed();
			Feed.LoadFile(Data("filters.xml"));
			FeedInfo.ExtraFilter(Feed[0]);
			Assert.Equal(new[] { "+rel", "-beta" }, FeedInfo.Matches);
		}

		[Fact]
		public void FiltersCategoriesAcceptingAndRejecting()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));

			Assert.Equal(new[] { true, false, false, false }, Accepted(Setup.Feeds["category"]));
		}

		[Fact]
		public void UsesGlobalFilterByID()
		{
			Setup Setup = new Setup();
			Setup.Load(Data("setup.xml"));

			Assert.Equal(new[] { true, true, true, false }, Accepted(Setup.Feeds["global"]));
		}
	}
}
