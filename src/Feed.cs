/*
 * Reads an RSS document from a URL, a file or an already parsed XmlDocument and turns it into a
 * list of items, each of which can be rendered as an HTML mail. Every load path ends in LoadXml.
 * LoadXml keeps the document, builds a namespace manager from the root's xmlns prefixes, sets the
 * version and adds one Item per channel item. Items keep their XML node and read most fields live
 * through the parent's GetStringNode and GetDateNode, which use that namespace manager, so a feed
 * must be loaded before any property is read. Only image and enclosure data are copied out when an
 * item is built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Mail;
using System.Diagnostics;
using System.IO;

namespace Feeds
{
	public class Feed : List<Feed.Item>
	{
		/// <summary>
		/// Size in bytes of each read from the HTTP response stream in LoadURL.
		/// </summary>
		const int Lenght = 32768;

		/// <summary>
		/// Unknown is the default value, and it stays when the root carries a version other than
		/// 2.0, 0.91 or 0.92.
		/// </summary>
		public enum RSS
		{
			Unknown,
			V0_91,
			V0_92,
			V2_00
		}

		/// <summary>
		/// A field stays null when the matching image child is missing; SetTag then treats it as
		/// empty and removes its template block.
		/// </summary>
		public class XmlImage
		{
			public string Url;
			public string Title;
			public string Link;
		}

		/// <summary>
		/// Defaults to empty strings and a zero length, so an item without an enclosure still
		/// renders, with its enclosure blocks removed.
		/// </summary>
		public class XmlEnclosure
		{
			public string Url;
			public string Type;
			public int Length;

			public XmlEnclosure()
			{
				Url = string.Empty;
				Type = string.Empty;
				Length = 0;
			}

			public XmlEnclosure(string Url) : this()
			{
				this.Url = Url;
			}
		}

		/// <summary>
		/// One channel item bound to its XML node. Values are read from the node on each access,
		/// except Image and Enclosure, which are taken once in the constructor, and Categories,
		/// which is cached on first use.
		/// </summary>
		public class Item
		{
			Feed Parent;
			XmlNode Node;
			public XmlImage Image;
			public XmlEnclosure Enclosure;
			public string PluginData = string.Empty;

			/// <summary>
			/// Null until Categories is first read.
			/// </summary>
			private List<string> _Categories;


						/****************************
						 *                          *
						 *  P R O P E R T I E S     *
						 *                          *
						 ************************* */
			#region Properties

			// --- GUID ---
			public string GUID
			{
				// Falls back to Link when there is no guid element or it is empty, so an item with
				// neither has a null GUID.
				get
				{
					string Val = Parent.GetStringNode(Node, "guid");

					if (string.IsNullOrEmpty(Val))
						Val = Link;

					return Val;
				}
			}

			// --- Title ---
			public string Title
			{
				get
				{
					// Returns empty rather than null so CleanUp in ToMail always gets a string.
					return Parent.GetStringNode(Node, "title") ?? string.Empty;
				}
			}

			// --- Link ---
			public string Link
			{
				get
				{
					return Parent.GetStringNode(Node, "link");
				}

				// Writes through to the text of the existing link element, so later reads of Link
				// see the new value; if the item has no link element, nothing changes.
				set
				{
					Parent.SetStringNode(Node, "link", value);
				}
			}

			// --- Comments ---
			public string Comments
			{
				get
				{
					return Parent.GetStringNode(Node, "comments");
				}
			}

			// --- Description ---
			public string Description
			{
				get
				{
					return Parent.GetStringNode(Node, "description");
				}
			}

			// --- Date ---
			public DateTime Date
			{
				get
				{
					return Parent.GetDateNode(Node, "pubDate");
				}
			}

			// --- DateString ---
			public string DateString
			{
				get
				{
					return Parent.GetStringNode(Node, "pubDate");
				}
			}

			// --- Contents ---
			public string Content
			{
				// The content:encoded path resolves only if the root declared the content prefix,
				// which LoadXml registers in the namespace manager. When no content value is
				// found, Description is returned instead.
				get
				{
					string Val = null;

					try
					{
						Val = Parent.GetStringNode(Node, "content:encoded");
					}
					catch
					{
						Trace.WriteLine("Warning : Failed to get field 'content:encoded'");

						try
						{
							Val = Parent.GetStringNode(Node, "content");
						}
						catch
						{
							Trace.WriteLine("Warning : Failed to get field 'content'");
						}
					}

					if (string.IsNullOrEmpty(Val))
						return Description;

					return Val;
				}
			}

			// --- Categories ---
			public List<string> Categories
			{
				// Built once from the direct category children; later changes to the XML are not
				// seen.
				get
				{
					if (_Categories == null)
					{
						_Categories = new List<string>();

						foreach (XmlNode child in Node.SelectNodes("category"))
							_Categories.Add(child.InnerText);
					}

					return _Categories;
				}
			}

			#endregion Properties


			/// <summary>
			/// LoadImage and LoadEnclosure trace their own errors and return empty objects when the
			/// elements are missing.
			/// </summary>
			internal Item(Feed Parent, XmlNode Item)
			{
				this.Parent = Parent;
				this.Node = Item;
	
				_Categories = null;

				Image = Parent.LoadImage(Item);
				Enclosure = Parent.LoadEnclosure(Item);
			}

			public string SetTag(string Text, string Tag, string Value)
			{
				if (string.IsNullOrEmpty(Value))
				{
					int Offset;
					int Loop = 0;
					string Start = "<!-- " + Tag + " -->";
					string End = "<!-- /" + Tag + " -->";

					while ((Offset = Text.IndexOf(Start)) >= 0 && Loop++ < 100)
					{
						int Rem = Offset + Start.Length;
						int Last;

						Trace.WriteLine("Loop " + Loop + " " + Tag + "...");

						if ((Last = Text.IndexOf(End, Rem)) >= 0)
							Rem = Last + End.Length;

						Text = Text.Substring(0, Offset) + Text.Substring(Rem);
					}
				}

				return Text.Replace("@" + Tag + "@", Value);
			}

			/// <summary>
			/// Returns its input unchanged.
			/// </summary>
			public string EncodeText(string Value)
			{
				return Value;
			}

			/// <summary>
			/// Flattens a title to one line for the subject. Tabs and line breaks become spaces,
			/// one pass turns each double space into one, and the result is trimmed. A title over
			/// 79 characters is cut to 76 characters plus "...", so a 100-character title becomes
			/// 79.
			/// </summary>
			public string CleanUp(string Title)
			{
				Title = Title.Replace('\t', ' ');
				Title = Title.Replace('\r', ' ');
				Title = Title.Replace('\n', ' ');
				Title = Title.Replace("  ", " ");
				Title = Title.Trim();

				if (Title.Length > 79)
					Title = Title.Substring(0, 76) + "...";

				return Title;
			}

			public MailMessage ToMail(string From, string To)
			{
				return ToMail(new MailAddress(From), new MailAddress(To));
			}

			/// <summary>
			/// Builds an HTML mail from the Properties.Resources.Message template by filling the
			/// feed, plugin, enclosure and item tags in turn. The subject is "[RSS] " plus the
			/// cleaned title, followed by the categories in parentheses when there are any.
			/// </summary>
			public MailMessage ToMail(MailAddress From, MailAddress To)
			{
				MailMessage Message = new MailMessage(From, To);

				Message.IsBodyHtml = true;
				Message.Headers.Add("RSS-Feed", "BRAVATRA-Feed2Mail");
				// The item date in UTC, in the RFC1123 "R" format. Date falls back to the current
				// time when pubDate is missing or can't be used.
				Message.Headers.Add("RSS-Date", Date.ToUniversalTime().ToString("R"));

				Message.Subject = "[RSS] " + CleanUp(Title);

				if (Categories.Count > 0)
					Message.Subject = Message.Subject + " (" + string.Join(", ", Categories.ToArray()) + ")";

				// Copies the raw pubDate text into the Date header; if setting it fails, the
				// failure is ignored.
				try
				{
					if (DateString != null)
						Message.Headers.Set("Date", DateString);
				}
				catch
				{
				}

				string Body = Properties.Resources.Message;

				Body = SetTag(Body, "FEED_TITLE", Parent.Title);
				Body = SetTag(Body, "FEED_DESCRIPTION", Parent.Description);
				Body = SetTag(Body, "FEED_LINK", Parent.Link);
				Body = SetTag(Body, "FEED_IMAGE_URL", Parent.Image.Url);
				Body = SetTag(Body, "FEED_IMAGE_LINK", Parent.Image.Link);
				Body = SetTag(Body, "FEED_IMAGE_TITLE", Parent.Image.Title);

				// --- Plugin ---

				Body = SetTag(Body, "PLUGIN_DATA", PluginData);

				// --- Enclosure ---

				Body = SetTag(Body, "ENCLOSURE_URL", Enclosure.Url);

				// A zero length, which is the value when the attribute is missing or not a number,
				// leaves the tag empty so its block is removed.
				Body = SetTag(Body, "ENCLOSURE_LENGHT", (Enclosure.Length > 0) ? Enclosure.Length.ToString() : string.Empty);
				Body = SetTag(Body, "ENCLOSURE_TYPE", Enclosure.Type);

				// --- Item ---

				Body = SetTag(Body, "TITLE", Title);
				Body = SetTag(Body, "DATE", Date.ToShortDateString());
				Body = SetTag(Body, "TIME", Date.ToShortTimeString());
				// Content falls back to Description when the item has no content field.
				Body = SetTag(Body, "DESCRIPTION", Content);
				// Only the link is HTML-encoded; every other value goes into the template as it
				// is.
				Body = SetTag(Body, "LINK", WebUtility.HtmlEncode(Link));

				Message.Body = Body;
				Message.SubjectEncoding = Encoding.UTF8;
				Message.BodyEncoding = Encoding.UTF8;

				return Message;
			}
		}

		// ---

		public string Title
		{
			// The channel-level values are null when the element is missing or nothing has been
			// loaded.
			get
			{
				return GetStringNode(Channel, "title");
			}
		}

		public string Link
		{
			get
			{
				return GetStringNode(Channel, "link");
			}
		}

		public string Description
		{
			get
			{
				return GetStringNode(Channel, "description");
			}
		}

		public string Generator
		{
			get
			{
				return GetStringNode(Channel, "generator");
			}
		}

		public string Language
		{
			get
			{
				return GetStringNode(Channel, "language");
			}
		}

		public string Copyright
		{
			get
			{
				return GetStringNode(Channel, "Copyright");
			}
		}

		public DateTime Date
		{
			get
			{
				return GetDateNode(Channel, "pubDate");
			}
		}

		// ---

		internal XmlDocument Xml;
		/// <summary>
		/// Set by LoadXml to /rss/channel; stays null when the document has no channel.
		/// </summary>
		internal XmlNode Channel;
		/// <summary>
		/// Holds the prefixes declared on the rss root; every lookup through GetStringNode and
		/// SetStringNode uses it.
		/// </summary>
		internal XmlNamespaceManager Manager;
		public RSS Version;
		/// <summary>
		/// Replaced by LoadXml with the channel's image; empty until then.
		/// </summary>
		public XmlImage Image;

		public Feed()
		{
			Xml = null;
			Channel = null;
			Image = new XmlImage();
		}

		/// <summary>
		/// Downloads the feed and decodes the whole body as UTF-8, whatever charset the server
		/// declares. Before parsing, two sequences are rewritten: the &amp;ETH; entity becomes D,
		/// and the “ character becomes &amp;quot;. The parsed document is then passed to LoadXml. A
		/// non-OK status that does not throw still ends in an exception.
		/// </summary>
		public void LoadURL(string Url)
		{
			HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(Url);
			Request.Method = "GET";

			HttpWebResponse Received;

			try
			{
				Received = (HttpWebResponse)Request.GetResponse();
			}
			catch (WebException e)
			{
				// A status that is not OK throws, with the response: close it, as the one received is closed on return
				if (e.Response != null)
					e.Response.Close();

				throw;
			}

			using HttpWebResponse Response = Received;

			if (Response.StatusCode == HttpStatusCode.OK)
			{
				byte[] Buffer;
				List<byte> Array = new List<byte>();
				Stream Reader;

				Reader = Response.GetResponseStream();

				Buffer = new byte[Lenght];

				string Data = string.Empty;

				int BytesRead, Count;

				// Bytes are collected across all reads before decoding, so a multibyte UTF-8
				// character split between two chunks still decodes correctly.
				while ((BytesRead = Reader.Read(Buffer, 0, Lenght)) > 0)
				{
					for (Count = 0; Count < BytesRead; Count++)
						Array.Add(Buffer[Count]);
				}

				Data = Encoding.UTF8.GetString(Array.ToArray(), 0, Array.Count);

				if (Data.IndexOf("&ETH;") >= 0)
					Data = Data.Replace("&ETH;", "D");

				if (Data.IndexOf("“") >= 0)
					Data = Data.Replace("“", "&quot;");

				XmlDocument Doc = new XmlDocument();
				// No external DTDs or entities are fetched while parsing.
				Doc.XmlResolver = null;
				Doc.LoadXml(Data);

				LoadXml(Doc);

				return;
			}

			throw new Exception("Invalid HTTP status code : " + Response.StatusCode.ToString());
		}

		/// <summary>
		/// Uses the same parse without a resolver as LoadURL, but reads the file in the encoding
		/// the XML itself declares.
		/// </summary>
		public void LoadFile(string Path)
		{
			XmlDocument Document = new XmlDocument();
			Document.XmlResolver = null;

			Document.Load(Path);
			LoadXml(Document);
		}

		/// <summary>
		/// Items are appended, not replaced, so loading twice into one Feed doubles the list. A
		/// document whose root is not rss leaves the feed empty.
		/// </summary>
		public void LoadXml(XmlDocument Document)
		{
			Xml = Document;
			Manager = new XmlNamespaceManager(Xml.NameTable);

			XmlNode Rss = Xml.SelectSingleNode("/rss");

			if (Rss != null)
			{
				try
				{
					foreach (XmlAttribute Attribute in Rss.Attributes)
					{
						// Each xmlns:prefix attribute is registered under the text after "xmlns:";
						// for example, xmlns:content registers content, which the content:encoded
						// path needs.
						if (string.Compare(Attribute.Name, 0, "xmlns:", 0, 6) == 0)
						{
							Trace.WriteLine("Manager Namespace : " + Attribute.Name.Substring(6) + " (" + Attribute.InnerText + ")");
							Manager.AddNamespace(Attribute.Name.Substring(6), Attribute.InnerText);
						}
					}
				}
				catch (Exception e)
				{
					Trace.WriteLine("Warning : " + e.Message);
				}

				switch (Rss.Attributes["version"].InnerText)
				{
					case "2.0":
						Version = RSS.V2_00;
						break;

					case "0.91":
						Version = RSS.V0_91;
						break;

					case "0.92":
						Version = RSS.V0_92;
						break;
				}

				if ((Channel = Xml.SelectSingleNode("/rss/channel")) != null)
				{
					foreach (XmlNode Node in Channel.SelectNodes("item"))
						Add(new Item(this, Node));
				}

				// When there is no channel, LoadImage catches the failed lookup on the null node
				// and returns an empty image.
				Image = LoadImage(Channel);

				Trace.WriteLine("Done loading feed " + Title + " : " + Count + " item(s).");
			}
		}

		/// <summary>
		/// Reads url, title and link from a direct image child. Any error is traced, and the object
		/// is returned with the fields found so far.
		/// </summary>
		private XmlImage LoadImage(XmlNode Node)
		{
			XmlImage Data = new XmlImage();

			try
			{
				XmlNode Image;

				if ((Image = Node.SelectSingleNode("image")) != null)
				{
					XmlNode Item;

					if ((Item = Image.SelectSingleNode("url")) != null)
						Data.Url = Item.InnerText;

					if ((Item = Image.SelectSingleNode("title")) != null)
						Data.Title = Item.InnerText;

					if ((Item = Image.SelectSingleNode("link")) != null)
						Data.Link = Item.InnerText;
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Xml Image : " + e.Message);
			}

			return Data;
		}

		/// <summary>
		/// Reads the url, length and type attributes of a direct enclosure child; a length that is
		/// not an integer leaves Length at 0.
		/// </summary>
		private XmlEnclosure LoadEnclosure(XmlNode Node)
		{
			XmlEnclosure Data = new XmlEnclosure();

			try
			{
				XmlNode Enclosure;

				if ((Enclosure = Node.SelectSingleNode("enclosure")) != null)
				{
					if (Enclosure.Attributes["url"] != null)
						Data.Url = Enclosure.Attributes["url"].InnerText;

					if (Enclosure.Attributes["length"] != null)
						int.TryParse(Enclosure.Attributes["length"].InnerText, out Data.Length);

					if (Enclosure.Attributes["type"] != null)
						Data.Type = Enclosure.Attributes["type"].InnerText;
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Xml Enclosure : " + e.Message);
			}

			return Data;
		}

		/// <summary>
		/// Turns a pubDate-style value into a DateTime, with the current time as the fallback. A
		/// value that DateTime.TryParse accepts is returned only if it is later than 300 days
		/// before now. Otherwise a trailing offset is split off and checked character by character,
		/// the rest is parsed, and the offset is applied by its sign; for example, "-03:00"
		/// subtracts three hours. This second path has no age check.
		/// </summary>
		private DateTime GetDateNode(XmlNode Node, string XmlPath)
		{
			string Val = GetStringNode(Node, XmlPath);

			try
			{
				if (!string.IsNullOrEmpty(Val))
				{
					DateTime Dt;
					string Zs;
					TimeSpan Ts;

					if (DateTime.TryParse(Val, out Dt))
					{
						if ((Dt > DateTime.Now - new TimeSpan(300, 0, 0, 0, 0)))
							return Dt;
					}
					else
					if (Val.Length > 6)
					{
						Zs = Val.Substring(Val.Length - 6);

						if (Zs[0] == '+' || Zs[0] == '-')
						{
							if (Zs[1] >= '0' && Zs[1] <= '9' && Zs[2] >= '0' && Zs[2] <= '9' && Zs[3] == ':' && Zs[4] >= '0' && Zs[4] <= '9' && Zs[5] >= '0' && Zs[5] <= '9')
							{
								if (TimeSpan.TryParse(Zs.Substring(1), out Ts))
								{
									if (DateTime.TryParse(Val.Substring(0, Val.Length - 6), out Dt))
									{
										if (Zs[0] == '+')
											Dt += Ts;
										else
											Dt -= Ts;

										return Dt;
									}
								}
							}
						}
					}

					// Reached both for dates older than 300 days and for values that can't be
					// parsed; both cases then return the current time.
					Console.WriteLine("Warning : Failed to parse DateTime string '" + Val + "' (path : " + XmlPath + ")");
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Failed to parse date : " + Val + "\nException :" + e.Message);
			}

			return DateTime.Now;
		}

		/// <summary>
		/// Sets the text of the first node matching XmlPath; a missing node or bad path is traced
		/// and ignored.
		/// </summary>
		private void SetStringNode(XmlNode Node, string XmlPath, String Value)
		{
			try
			{
				XmlNode Item;

				if ((Item = Node.SelectSingleNode(XmlPath, Manager)) != null)
					Item.InnerText = Value;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Warning : " + e.Message);
			}
		}

		/// <summary>
		/// Returns the text of the first node matching XmlPath under Node, or null when there is no
		/// match, the path fails, or Node is null.
		/// </summary>
		private string GetStringNode(XmlNode Node, string XmlPath)
		{
			try
			{
				XmlNode Item;

				if ((Item = Node.SelectSingleNode(XmlPath, Manager)) != null)
					return Item.InnerText;
			}
			catch (Exception e)
			{
				Trace.WriteLine("Warning : " + e.Message);
			}

			return null;

		}
	}
}
