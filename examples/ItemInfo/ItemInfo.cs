using System;
using System.Diagnostics;
using System.Net;
using Feeds;

namespace Examples
{
	// An example plugin: writes the link and the categories of each item of the feeds that name it
	// (<plugin name="ItemInfo"/>) into the item's PluginData, which the mail shows
	public class ItemInfo : Plugins.Plugin
	{
		public string Title
		{
			get { return "Item information"; }
		}

		public string Name
		{
			get { return "ItemInfo"; }
		}

		public Version Version
		{
			get { return new Version(1, 0); }
		}

		public string Type
		{
			get { return "Item"; }
		}

		public bool Initialize(object Init)
		{
			Trace.WriteLine("ItemInfo : Initialize (" + Init.GetType().Name + ")");

			return true;
		}

		public bool Update(object Data)
		{
			// Anything but a feed item is refused with false and left untouched.
			Feed.Item Item = Data as Feed.Item;

			if (Item == null)
				return false;

			// Encoded because PluginData goes into the mail's HTML as it is. The same encoded link
			// serves as both the href and the visible text.
			string Link = WebUtility.HtmlEncode(Item.Link);

			Item.PluginData = "Link : <a href=\"" + Link + "\">" + Link + "</a><br />"
				+ "Categories : " + WebUtility.HtmlEncode(string.Join(", ", Item.Categories.ToArray()));

			return true;
		}

		public void Uninitialize()
		{
			Trace.WriteLine("ItemInfo : Uninitialize");
		}
	}
}
