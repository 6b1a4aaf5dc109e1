/*
 * Decides whether a feed item passes a feed's configured filters and records which keywords
 * matched. Each FilterList is an OR of AND-groups applied to one field, and ExtraFilter requires
 * every FilterList to pass. Matches is shared state: each title check rewrites it, and callers
 * read it after filtering.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Feeds
{
	/// <summary>
	/// Each inner list is one AND-group; Field names the item field, "category" or "title", matched
	/// ignoring case.
	/// </summary>
	public class FilterList : List<List<Filter>>
	{
		public string Field = string.Empty;

		public FilterList() : base()
		{
		}
	}

	public class FeedList
	{
		public string ID;
		public string Url;
		public string Category;
		public bool Enabled;
		public MailAddress From;
		public MailAddress To;
		public List<FilterList> ExtraFilters;
		public string Plugin;
		public List<string> Matches;

		public FeedList()
		{
			ExtraFilters = new List<FilterList>();
			Matches = new List<string>();

			Enabled = true;
			Category = null;
		}

		/// <summary>
		/// Regex filters match ignoring case. If a pattern fails to build, the error is printed and
		/// the plain test is used instead: a substring search for the lowercased filter value.
		/// </summary>
		private bool Compare(Filter filter, string val)
		{
			try
			{
				if (filter.Expression)
				{
					Regex Expression = new Regex(filter.Value, RegexOptions.IgnoreCase | RegexOptions.Singleline);
					Match Match = Expression.Match(val);

					return Match.Success;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Regular Expression Error : " + e.Message);
			}

			return (val.Contains(filter.Value.ToLower()));
		}

		/// <summary>
		/// Clears Matches, then tries each non-empty group in order: accept filters must match,
		/// reject filters must not, and the first failure ends the group. Entries from groups that
		/// failed part way stay in Matches. Example: with groups [xml] and [rss, -beta] on "RSS
		/// beta", the first group fails; in the second, "+rss" is recorded and then beta matches,
		/// so the result is false while Matches holds "+rss".
		/// </summary>
		private bool Keys(string val, FilterList keywords)
		{
			Matches.Clear();

			val = val.ToLower();

			foreach (List<Filter> AndList in keywords)
			{
				if (AndList.Count > 0)
				{
					int I = 0;
					bool Ok = true;

					while (Ok && I < AndList.Count)
					{
						if (!AndList[I].Accept)
						{
							if (Compare(AndList[I], val))
							{
							    Ok = false;
							}
							else
							{
								Matches.Add("-" + AndList[I].GetName());
							}
						}
						else
						if (!Compare(AndList[I], val))
						{
							Ok = false;
						}
						else
						{
							Matches.Add("+" + AndList[I].GetName());
						}

						I++;
					}
					
					if (Ok)
						return true;
				}
			}

			return false;
		}

		private bool HasCategory(List<string> Categories, string Value)
		{ 
			foreach (string Val in Categories)
			{
				if (string.Compare(Value, Val, true) == 0)
					return true;
			}

			return false;
		}

		public bool ExtraFilter(Feed.Item Item)
		{
			foreach (FilterList List in ExtraFilters)
			{
				if (!SimpleFilter(Item, List))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Passes when the list is empty, when Field is empty, or when Field is unknown.
		/// </summary>
		private bool SimpleFilter(Feed.Item Item, FilterList Filters)
		{
			if (Filters.Count > 0)
			{
				if (!string.IsNullOrEmpty(Filters.Field))
				{
					switch (Filters.Field.ToLower())
					{
						case "category":
						{
							foreach (List<Filter> AndList in Filters)
							{
								// An empty AND-group passes here, whereas Keys skips empty groups.
								bool Ok = true;

								foreach (Filter Val in AndList)
								{
									if (Val.Accept)
									{
										if (HasCategory(Item.Categories, Val.Value))
											continue;

										Ok = false;
									}
									else
									{
										if (HasCategory(Item.Categories, Val.Value))
											Ok = false;
									}
								}

								if (Ok)
									return true;
							}

							return false;
						}

						case "title":
						{
							return Keys(Item.Title, Filters);
						}

					}

					Console.WriteLine("Unknown filter field : " + Filters.Field);
				}
			}

			return true;
		}
	}

	public class Filter
	{
		public string Value;
		public string Name;
		public bool Expression;
		public bool Accept;

		public Filter()
		{
			Value = string.Empty;
			Name = string.Empty;
			Expression = false;
			Accept = true;
		}

		public string GetName()
		{
			if (string.IsNullOrEmpty(Name))
				return Value;

			return Name;
		}
	}

	/// <summary>
	/// Holds an item's id, title, date and whether it was mailed; Date defaults to the current
	/// time.
	/// </summary>
	public class GUID
	{
		public string Value;
		public string Title;
		public DateTime Date;
		public bool Sent;

		public GUID()
		{
			Value = string.Empty;
			Title = string.Empty;
			Date = DateTime.Now;
			Sent = false;
		}
	}
}
