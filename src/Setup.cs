using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace Feeds
{
	public class Setup
	{
		/// <summary>
		/// These defaults stay when the setup file gives no value.
		/// </summary>
		public string SMTP = "127.0.0.1";
		
		public string Store = "uids.xml";
		
		public bool Everything = false;
		
		public bool Debug = false;
		
		private Dictionary<string,FilterList> Filters = null;

		private Dictionary<string,List<GUID>> UIDs = null;
		
		public Dictionary<string,FeedList> Feeds = null;
		
		/// <summary>
		/// Old entries of a URL are removed only while it holds at least Minimum of them; see
		/// SaveStore.
		/// </summary>
		public int Minimum = 100;
		
		public int Days = 60;
		
		public Setup ()
		{
			UIDs = new Dictionary<string, List<GUID>>();
			
			Filters = new Dictionary<string, FilterList>();	
			
			Feeds = new Dictionary<string, FeedList>();
		}
		
		/// <summary>
		/// GUIDs are compared per feed URL, case-sensitively.
		/// </summary>
		public bool Exists(string Url, string UID)
		{
			if(!UIDs.ContainsKey(Url)) return false;
			
			foreach(GUID U in UIDs[Url])
			{
				if(U.Value == UID) return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// The GUID's date is set by its constructor, so it is the time the item is first recorded.
		/// </summary>
		public void AddID(string Url, Feed.Item Item, bool Sent)
		{
			GUID U = new GUID();
			U.Value = Item.GUID;
			U.Title = Item.Title;
			U.Sent = Sent;
			
			AddID(Url, U);
		} 
		
		/// <summary>
		/// A GUID already stored for the URL is ignored, so the first entry keeps its date and sent
		/// flag.
		/// </summary>
		public void AddID(string Url, GUID UID)
		{
			if(!Exists(Url, UID.Value))
			{	
				if(!UIDs.ContainsKey(Url))
				{
					UIDs.Add(Url, new List<GUID>());
				}
				
				UIDs[Url].Add(UID);
			}
		}
		
		/// <summary>
		/// Rewrites the whole store, keeping URLs no longer in the setup. An entry older than Days
		/// is dropped only when its URL holds Minimum entries or more, counted before any removal.
		/// With 60 and 100, a URL with 150 entries, 80 of them old, keeps 70.
		/// </summary>
		public void SaveStore(string Path)
		{
			XmlTextWriter XTR = new XmlTextWriter(Path, Encoding.UTF8);
			
			DateTime Old = DateTime.Now - new TimeSpan(Days,0,0,0);
			
			XTR.Formatting = Formatting.Indented;
			XTR.WriteStartElement("store");
			
			int c;
			
			foreach(string U in UIDs.Keys)
			{
				c = UIDs[U].Count;
				
				foreach(GUID D in UIDs[U])
				{
					if(D.Date >= Old || c < Minimum)
					{
						XTR.WriteStartElement("id");	
						XTR.WriteAttributeString("url", U);
						XTR.WriteAttributeString("sent", D.Sent?"Yes":"No");
						XTR.WriteAttributeString("title", D.Title);
						// Written as UTC in round-trip form; LoadStore parses it back to local
						// time.
						XTR.WriteAttributeString("date", D.Date.ToUniversalTime().ToString("o"));
						XTR.WriteAttributeString("guid", D.Value);
						XTR.WriteEndElement();	
					}
					else
					{
						Console.WriteLine("Removing old GUID : " + D.Value);
					}	
					
				}	
			}
			
			XTR.WriteEndElement();
			XTR.Flush();
			XTR.Close();
		}
		
		/// <summary>
		/// A missing file leaves the store empty, and an unreadable file or node is skipped with a
		/// message. An id lacking url or guid is ignored.
		/// </summary>
		public void LoadStore(string Path)
		{
			try
			{
				if(File.Exists(Path))
				{
					XmlDocument XDoc = new XmlDocument();
					XDoc.XmlResolver = null;
					XDoc.Load(Path);
					
					foreach(XmlNode N in XDoc.SelectNodes("/store/id"))
					{
						try
						{
							GUID U = new GUID();
							
							if(N.Attributes["url"] != null && N.Attributes["guid"] != null)
							{
								U.Value = N.Attributes["guid"].InnerText;
								
								if(N.Attributes["date"] != null)
								{
									// An unparsable date becomes DateTime.MinValue, so the entry
									// counts as old. Without a date attribute, the entry keeps the
									// time it was loaded.
									DateTime.TryParse(N.Attributes["date"].InnerText, out U.Date);	
								}
								
								if(N.Attributes["sent"] != null)
								{
									// Only exactly "Yes" means sent.
									U.Sent = N.Attributes["sent"].InnerText == "Yes";
								}
								
								if(N.Attributes["title"] != null)
								{
									U.Title = N.Attributes["title"].InnerText;
								}
								
								AddID(N.Attributes["url"].InnerText, U);
							}
						}
						catch (Exception ex)
						{
							Console.WriteLine("LoadStore() Node : " + ex.Message);	
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("LoadStore() : " + ex.Message);	
			}
		}
		
		/// <summary>
		/// Order matters here. The store is read only after the store element names its file. All
		/// global filters load before any feed, so "use" can name a filter defined later in the
		/// file.
		/// </summary>
		public void Load(string Path)
		{
			XmlDocument XDoc = new XmlDocument();
			XDoc.XmlResolver = null;
			
			XDoc.Load(Path);
			
			System.Diagnostics.Trace.WriteLine("Loading Setup : " + Path);
			
			XmlNode N = XDoc.SelectSingleNode("/setup/smtp");
			
			if(N != null && N.Attributes["host"] != null)
			{
				SMTP = N.Attributes["host"].InnerText;
				
				System.Diagnostics.Trace.WriteLine("SMTP Server : " + SMTP);
			}
			
			XmlNode Node = XDoc.SelectSingleNode("/setup/debug");
			
			if(Node != null && Node.Attributes["value"] != null)
			{
				// Only lower-case "yes" or "true" turn debugging on.
				if(Node.Attributes["value"].InnerText == "yes" || Node.Attributes["value"].InnerText == "true")
				{
					Debug = true;
				}
			}
			
			if((Node = XDoc.SelectSingleNode("/setup/store")) != null)
			{
				if(Node.Attributes["file"] != null)
				{
					Store = Node.Attributes["file"].InnerText;
					
					System.Diagnostics.Trace.WriteLine("Store File : " + Store + " (Loaded)");
				}
				
				if(Node.Attributes["days"] != null)
				{
					// An unparsable number sets 0, as TryParse does on failure, and Days 0 makes
					// every entry old.
					int.TryParse(Node.Attributes["days"].InnerText, out Days);
				}
				
				if(Node.Attributes["minimum"] != null)
				{
					// With Minimum 0 or an unparsable value, old entries are always removed.
					int.TryParse(Node.Attributes["minimum"].InnerText, out Minimum);
				}
			}
			
			LoadStore(Store);
			
			foreach(XmlNode FilterNode in XDoc.SelectNodes("/setup/filters/filter"))
			{
				if(FilterNode.Attributes["id"] != null)
				{
					string ID = FilterNode.Attributes["id"].InnerText;
				
					System.Diagnostics.Trace.WriteLine("Filter ID : " + ID);
					
					// For a repeated id, the first filter is kept.
					if(!Filters.ContainsKey(ID))
					{
						Filters.Add(ID, LoadFilters(FilterNode));
					}
					else
					{
						System.Diagnostics.Trace.WriteLine("ID '" + ID + "' already exists !");
					}
				}
				else
				{
					System.Diagnostics.Trace.WriteLine("Failed to get filter ID !");
				}
			}
			
			foreach(XmlNode FeedNode in XDoc.SelectNodes("/setup/feed"))
			{
				FeedList F = new FeedList();
				
				F.Enabled = true;
				
				if(FeedNode.Attributes["enable"] != null)
				{
					// "false" or "no", ignoring case, skips the feed unless Everything is set.
					if(string.Compare(FeedNode.Attributes["enable"].InnerText,"false",true) == 0 || string.Compare(FeedNode.Attributes["enable"].InnerText,"no",true) == 0)
					{
						F.Enabled = false;
						
						if(!Everything)
						{
							continue;	
						}
					}
				}
					
				if(FeedNode.Attributes["category"] != null)
				{
					F.Category = FeedNode.Attributes["category"].InnerText;
				}
					
				if(FeedNode.Attributes["url"] != null)
				{	
					F.Url = FeedNode.Attributes["url"].InnerText;
				}
				else
				{
					// A feed without url or id is skipped.
					Console.Error.WriteLine("Error : Feed has no Url !\n" + FeedNode.InnerXml + "\n");
					continue;
				}
					
				if(FeedNode.Attributes["id"] != null)
				{
					F.ID = FeedNode.Attributes["id"].InnerText;
				}
				else
				{
					Console.Error.WriteLine("Error : Feed '" + F.Url + "' has no ID !");
					continue;	
				}
					
				XmlNode Child = FeedNode.SelectSingleNode("plugin");
							
				if(Child != null && Child.Attributes["name"] != null)
				{
					F.Plugin = Child.Attributes["name"].InnerText;
				}
					
				if((Child = FeedNode.SelectSingleNode("from")) != null)
				{
					string Name = string.Empty;
					string Email = string.Empty;
					
					if(Child.Attributes["name"] != null)
					{
						Name = Child.Attributes["name"].InnerText;
					}
						
					if(Child.Attributes["email"] != null)
					{
						Email = Child.Attributes["email"].InnerText;
					}
					
					// MailAddress rejects an empty email, so a from element without one makes Load
					// throw.
					F.From = new MailAddress(Email, Name); 	
				}
					
				if((Child = FeedNode.SelectSingleNode("to")) != null)
				{
					string Name = string.Empty;
					string Email = string.Empty;
						
					if(Child.Attributes["name"] != null)
					{
						Name = Child.Attributes["name"].InnerText;
					}
					
					if(Child.Attributes["email"] != null)
					{
						Email = Child.Attributes["email"].InnerText;
					}
						
					F.To = new MailAddress(Email, Name);	
				}
				
				System.Diagnostics.Trace.WriteLine("Feed    : " + F.Url);
				// Every feed needs both from and to; without either, this throws and Load stops.
				System.Diagnostics.Trace.WriteLine("From    : " + F.From.ToString());
				System.Diagnostics.Trace.WriteLine("To      : " + F.To.ToString());
				
				foreach(XmlNode FilterNode in FeedNode.SelectNodes("filter"))
				{
					if(FilterNode.Attributes["use"] != null)
					{
						string UseID = FilterNode.Attributes["use"].InnerText;
						
						// An unknown "use" id is skipped silently. The same FilterList object is
						// shared by every feed that uses it.
						if(Filters.ContainsKey(UseID))
						{
							F.ExtraFilters.Add(Filters[UseID]);
							
							System.Diagnostics.Trace.WriteLine("Filters : ID = " + UseID + " (Global)");
						}
					}
					else
					{
						System.Diagnostics.Trace.WriteLine("Loading Filters...");
						
						F.ExtraFilters.Add(LoadFilters(FilterNode));
					}
				}
				
				// For a repeated feed id, the first feed is kept.
				if(!Feeds.ContainsKey(F.ID))
				{
					Feeds.Add(F.ID, F);
				}
				else
				{
					Console.Error.WriteLine("Error : Duplicate ID : " + F.ID + "\n");
				}
				
				System.Diagnostics.Trace.WriteLine("----------------------------------------");
			}
		}
		
		/// <summary>
		/// The filter element must have a field attribute. A missing accept or expression attribute
		/// throws and is caught, which leaves the defaults. A keyword without a value is dropped,
		/// but its keywords group is still added, even when empty.
		/// </summary>
		public FilterList LoadFilters(XmlNode Node)
		{
			FilterList FL = new FilterList();
			
			FL.Field = Node.Attributes["field"].InnerText;
			
			foreach(XmlNode KeywordsNode in Node.SelectNodes("keywords"))
			{
				List<Filter> AndList = new List<Filter>();
				
				foreach(XmlNode KeywordNode in KeywordsNode.SelectNodes("keyword"))
				{
					Filter F = new Filter();
					
					try
					{
						if(string.Compare(KeywordNode.Attributes["accept"].InnerText, "false", true) == 0
							|| string.Compare(KeywordNode.Attributes["accept"].InnerText, "no", true) == 0)
							F.Accept = false;
					}
					catch
					{
					}
					
					try
					{
						if(string.Compare(KeywordNode.Attributes["expression"].InnerText, "true", true) == 0
							|| string.Compare(KeywordNode.Attributes["expression"].InnerText, "yes", true) == 0)
							F.Expression = true;
					}
					catch
					{
					}
					
					try
					{
						F.Name = KeywordNode.Attributes["name"].InnerText;
					}
					catch
					{
						F.Name = string.Empty;
					}
					
					try
					{
						F.Value = KeywordNode.Attributes["value"].InnerText;	
					}
					catch 
					{
						F.Value = null;
					}
					
					if(!string.IsNullOrEmpty(F.Value))
					{
						AndList.Add(F);	
					}
				}
				
				FL.Add(AndList);
				
				System.Diagnostics.Trace.WriteLine("  -------------------");
			}
			
			return FL;
		}
	}
}
