using Plugins;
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
		public string SMTP = "127.0.0.1";
		
		public string Store = "uids.xml";
		
		public bool Everything = false;
		
		public bool Debug = false;
		
		private Dictionary<string,FilterList> Filters = null;

		private Dictionary<string,List<GUID>> UIDs = null;
		
		public Dictionary<string,FeedList> Feeds = null;
		
		public int Minimum = 100;
		
		public int Days = 60;
		
		public Setup ()
		{
			UIDs = new Dictionary<string, List<GUID>>();
			
			Filters = new Dictionary<string, FilterList>();	
			
			Feeds = new Dictionary<string, FeedList>();
		}
		
		public bool Exists(string Url, string UID)
		{
			if(!UIDs.ContainsKey(Url)) return false;
			
			foreach(GUID U in UIDs[Url])
			{
				if(U.Value == UID) return true;
			}
			
			return false;
		}
		
		public void AddID(string Url, Feed.Item Item, bool Sent)
		{
			GUID U = new GUID();
			U.Value = Item.GUID;
			U.Title = Item.Title;
			U.Sent = Sent;
			
			AddID(Url, U);
		} 
		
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
									DateTime.TryParse(N.Attributes["date"].InnerText, out U.Date);	
								}
								
								if(N.Attributes["sent"] != null)
								{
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
			
			System.Xml.XmlNode N1 = XDoc.SelectSingleNode("/setup/debug");
			
			if(N1 != null && N1.Attributes["value"] != null)
			{
				if(N1.Attributes["value"].InnerText == "yes" || N1.Attributes["value"].InnerText == "true")
				{
					Debug = true;
				}
			}
			
			if((N1 = XDoc.SelectSingleNode("/setup/store")) != null)
			{
				if(N1.Attributes["file"] != null)
				{
					Store = N1.Attributes["file"].InnerText;
					
					System.Diagnostics.Trace.WriteLine("Store File : " + Store + " (Loaded)");
				}
				
				if(N1.Attributes["days"] != null)
				{
					int.TryParse(N1.Attributes["days"].InnerText, out Days);
				}
				
				if(N1.Attributes["minimum"] != null)
				{
					int.TryParse(N1.Attributes["minimum"].InnerText, out Minimum);
				}
			}
			
			LoadStore(Store);
			
			foreach(System.Xml.XmlNode N2 in XDoc.SelectNodes("/setup/filters/filter"))
			{
				if(N2.Attributes["id"] != null)
				{
					string ID = N2.Attributes["id"].InnerText;
				
					System.Diagnostics.Trace.WriteLine("Filter ID : " + ID);
					
					if(!Filters.ContainsKey(ID))
					{
						Filters.Add(ID, LoadFilters(N2));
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
			
			foreach(XmlNode N3 in XDoc.SelectNodes("/setup/feed"))
			{
				FeedList F = new FeedList();
				
				F.Enabled = true;
				
				if(N3.Attributes["enable"] != null)
				{
					if(string.Compare(N3.Attributes["enable"].InnerText,"false",true) == 0 || string.Compare(N3.Attributes["enable"].InnerText,"no",true) == 0)
					{
						F.Enabled = false;
						
						if(!Everything)
						{
							continue;	
						}
					}
				}
					
				if(N3.Attributes["category"] != null)
				{
					F.Category = N3.Attributes["category"].InnerText;
				}
					
				if(N3.Attributes["url"] != null)
				{	
					F.Url = N3.Attributes["url"].InnerText;
				}
				else
				{
					Console.Error.WriteLine("Error : Feed has no Url !\n" + N3.InnerXml + "\n");
					continue;
				}
					
				if(N3.Attributes["id"] != null)
				{
					F.ID = N3.Attributes["id"].InnerText;
				}
				else
				{
					Console.Error.WriteLine("Error : Feed '" + F.Url + "' has no ID !");
					continue;	
				}
					
				XmlNode N4 = N3.SelectSingleNode("plugin");
							
				if(N4 != null && N4.Attributes["name"] != null)
				{
					F.Plugin = N4.Attributes["name"].InnerText;
				}
					
				if((N4 = N3.SelectSingleNode("from")) != null)
				{
					string Name = string.Empty;
					string Email = string.Empty;
					
					if(N4.Attributes["name"] != null)
					{
						Name = N4.Attributes["name"].InnerText;
					}
						
					if(N4.Attributes["email"] != null)
					{
						Email = N4.Attributes["email"].InnerText;
					}
					
					F.From = new MailAddress(Email, Name); 	
				}
					
				if((N4 = N3.SelectSingleNode("to")) != null)
				{
					string Name = string.Empty;
					string Email = string.Empty;
						
					if(N4.Attributes["name"] != null)
					{
						Name = N4.Attributes["name"].InnerText;
					}
					
					if(N4.Attributes["email"] != null)
					{
						Email = N4.Attributes["email"].InnerText;
					}
						
					F.To = new MailAddress(Email, Name);	
				}
				
				System.Diagnostics.Trace.WriteLine("Feed    : " + F.Url);
				System.Diagnostics.Trace.WriteLine("From    : " + F.From.ToString());
				System.Diagnostics.Trace.WriteLine("To      : " + F.To.ToString());
				
				foreach(XmlNode N5 in N3.SelectNodes("filter"))
				{
					if(N5.Attributes["use"] != null)
					{
						string UseID = N5.Attributes["use"].InnerText;
						
						if(Filters.ContainsKey(UseID))
						{
							F.ExtraFilters.Add(Filters[UseID]);
							
							System.Diagnostics.Trace.WriteLine("Filters : ID = " + UseID + " (Global)");
						}
					}
					else
					{
						System.Diagnostics.Trace.WriteLine("Loading Filters...");
						
						F.ExtraFilters.Add(LoadFilters(N5));
					}
				}
				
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
		
		public FilterList LoadFilters(XmlNode Node)
		{
			FilterList FL = new FilterList();
			
			FL.Field = Node.Attributes["field"].InnerText;
			
			foreach(XmlNode N1 in Node.SelectNodes("keywords"))
			{
				List<Filter> FL1 = new List<Filter>();
				
				foreach(XmlNode N2 in N1.SelectNodes("keyword"))
				{
					Filter F = new Filter();
					
					try
					{
						if(string.Compare(N2.Attributes["accept"].InnerText, "false", true) == 0
							|| string.Compare(N2.Attributes["accept"].InnerText, "no", true) == 0)
							F.Accept = false;
					}
					catch
					{
					}
					
					try
					{
						if(string.Compare(N2.Attributes["expression"].InnerText, "true", true) == 0
							|| string.Compare(N2.Attributes["expression"].InnerText, "yes", true) == 0)
							F.Expression = true;
					}
					catch
					{
					}
					
					try
					{
						F.Name = N2.Attributes["name"].InnerText;
					}
					catch
					{
						F.Name = string.Empty;
					}
					
					try
					{
						F.Value = N2.Attributes["value"].InnerText;	
					}
					catch 
					{
						F.Value = null;
					}
					
					if(!string.IsNullOrEmpty(F.Value))
					{
						FL1.Add(F);	
					}
				}
				
				FL.Add(FL1);
				
				System.Diagnostics.Trace.WriteLine("  -------------------");
			}
			
			return FL;
		}
	}
}
