/*
 * Mails new feed items. It reads a setup file, loads optional plugins and fetches each configured
 * feed, then mails each item that is not yet stored and passes the feed's filters. Items are
 * recorded per feed URL and GUID, as sent or filtered, and the store is saved once at the end;
 * items whose mail failed stay unrecorded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;

namespace Feeds
{
	class Program
	{
		static Plugins.Manager Manager = null;

		/// <summary>
		/// Hands the item to each loaded plugin whose Name equals the feed's Plugin setting,
		/// ignoring case; does nothing when no plugins were loaded.
		/// </summary>
		static void CallPlugin(FeedList FeedInfo, Feed.Item Item)
		{
			if (Manager != null)
			{
				foreach (Plugins.Plugin P in Manager.Plugins)
				{
					Trace.WriteLine("Searching plugin : " + FeedInfo.Plugin + " (" + P.Name + ")");

					if (string.Compare(FeedInfo.Plugin, P.Name, true) == 0)
					{
						Trace.WriteLine("Calling plugin : " + P.Title);
						P.Update(Item);
					}
				}
			}
		}

		/// <summary>
		/// The setup path is the first argument, "Setup.xml" by default, and 5 is returned when
		/// that file does not exist. A second argument of -debug or /debug turns on trace output to
		/// the console.
		/// </summary>
		static int Main(string[] args)
		{
			string SetupFile = "Setup.xml";

			if (args.Length > 0)
				SetupFile = args[0];

			if (!File.Exists(SetupFile))
			{
				Console.Error.WriteLine("Usage : Feeds [setup.xml]");
				Console.Error.WriteLine();
				Console.Error.WriteLine();
				Console.Error.WriteLine("Failed to open setup file : '" + SetupFile + "'");
				Console.Error.WriteLine();

				return 5;
			}

			Setup Setup = new Setup();

			Setup.Load(SetupFile);

			if (args.Length > 1)
			{
				if (string.Compare(args[1], "-debug") == 0 || string.Compare(args[1], "/debug") == 0)
				{
					Setup.Debug = true;
				}
			}

			if (Setup.Debug)
			{
				Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
				Trace.AutoFlush = true;
			}

			// Load Plugins
			string Path;

			// Plugins come from a Plugins folder beside the executable, as *.dll files; any error
			// here disables plugins for the whole run.
			try
			{
				Path = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + System.IO.Path.DirectorySeparatorChar + "Plugins";

				if (Directory.Exists(Path))
				{
					Manager = new Plugins.Manager();
					Manager.Path = Path;
					Manager.Pattern = "*.dll";
					Manager.LoadPlugins();
					Manager.Initialize(Setup);
				}
			}
			catch (Exception e)
			{
				Manager = null;
				Console.WriteLine("Plugin.Manager Exception : " + e.Message);
			}

			// ---

			foreach (string FeedID in Setup.Feeds.Keys)
			{
				FeedList FeedInfo = Setup.Feeds[FeedID];

				try
				{
					Feed Feed = new Feed();

					Trace.WriteLine("Loading Feed ID : " + FeedID);

					Feed.LoadURL(FeedInfo.Url);

					Trace.WriteLine("Title : " + Feed.Title);
					Trace.WriteLine("Items : " + Feed.Count);

					foreach (var Item in Feed)
					{
						Trace.WriteLine("Parsing Item : " + Item.GUID);

						// Items already stored, whether sent or filtered, are skipped.
						if (!Setup.Exists(FeedInfo.Url, Item.GUID))
						{
							Trace.WriteLine(Item.Title + " (" + string.Join(", ", Item.Categories.ToArray()) + ")");

							if (FeedInfo.ExtraFilter(Item))
							{
								// Plugins run before ToMail, so any change they make to the item,
								// such as setting PluginData, goes into the mail.
								CallPlugin(FeedInfo, Item);

								try
								{
									SmtpClient Smtp = new SmtpClient(Setup.SMTP);

									MailMessage Post = Item.ToMail(FeedInfo.From, FeedInfo.To);

									if (!string.IsNullOrEmpty(FeedInfo.Category))
										Post.Headers.Add("RSS-Category", FeedInfo.Category);

									// Matches holds the keywords from the last title check made in
									// ExtraFilter, so this must come after that call.
									if (FeedInfo.Matches.Count > 0)
										Post.Headers.Add("RSS-Match", string.Join(", ", FeedInfo.Matches.ToArray()));

									if (! string.IsNullOrEmpty(FeedInfo.ID))
										Post.Headers.Add("RSS-ID", FeedInfo.ID);
	
									Smtp.Send(Post);

									// Recorded only after a successful send; a failed send leaves
									// the item unrecorded.
									Setup.AddID(FeedInfo.Url, Item, true);

									Trace.WriteLine("  - Sent");
								}
								catch (Exception e)
								{
									Trace.WriteLine("  - Failed to send mail : " + e.Message);
								}
							}
							else
							{
								Trace.WriteLine("  - Not sent (Filter)");
								// Filtered items are recorded as not sent so they are not checked
								// again.
								Setup.AddID(FeedInfo.Url, Item, false);
							}
						}
						else
						{
							Trace.WriteLine("  - GUID exists");
						}
					}

					Trace.WriteLine("----------------------------------------\n\n");
				}
				catch (Exception e)
				{
					// An error on one feed, such as a failed download or parse, skips that feed's
					// remaining items and moves on to the next feed.
					Console.WriteLine("Feed '" + FeedID + "' Exception (" + FeedInfo.Url + ") : " + e.Message);
				}
			}

			Setup.SaveStore(Setup.Store);

			if (Manager != null)
				Manager.Uninitialize();

			return 0;
		}
	}
}
