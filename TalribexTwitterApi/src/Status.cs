/*
 * Turns the XML the API returns for tweets into Status objects. CreateStatuses parses a root
 * element and builds one Status per direct child named status. The constructors read each child
 * element by local name and fill the matching property, leaving unknown or absent fields at their
 * defaults. A nested user element becomes a User, whose constructor may in turn build that user's
 * Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Web;

namespace Talribex.Twitter.Api
{
	public class Status
	{
		public DateTime Created_at { get; set; }
		public long Id { get; set; }
		public string Text { get; set; }
		public string Source { get; set; }
		public string Truncated { get; set; }
		public long In_reply_to_status_id { get; set; }
		public int In_reply_to_user_id { get; set; }
		public bool Favorited { get; set; }
		public User User { get; set; }

		public Status() { }

		/// <summary>
		/// Non-status children of the root are skipped, so a root with none of them yields an empty
		/// array; malformed XML makes XElement.Parse throw.
		/// </summary>
		internal static Status[] CreateStatuses(string xmlStr)
		{
			var statuses = new List<Status>();

			XElement xElement = XElement.Parse(xmlStr);

			var statusElems =
				from element in xElement.Elements()
				where element.Name == "status"
				select element;

			foreach (var statusElem in statusElems)
				statuses.Add(new Status(statusElem));

			return statuses.ToArray();
		}

		internal Status(string xmlStr)
			: this(XElement.Parse(xmlStr))
		{ }

		internal Status(XElement xElement)
		{
			foreach (var element in xElement.Elements())
			{
				// Each element's text is HTML-decoded before use, so entities such as "&amp;"
				// arrive as plain characters.
				var value = HttpUtility.HtmlDecode(element.Value);

				// Elements are matched by local name, so namespaces do not affect the match, and
				// names not listed below are ignored.
				switch (element.Name.LocalName)
				{
					case "created_at":
						// created_at must match the exact pattern in Utility.ConvertDateTime;
						// otherwise ParseExact throws and the whole Status fails to build.
						this.Created_at = Utility.ConvertDateTime(value);
						break;
					case "id":
						// TryParse leaves 0 when the value is empty or not a number, so a missing
						// reply ID reads as 0.
						long id; long.TryParse(value, out id);
						this.Id = id;
						break;
					case "text":
						this.Text = value;
						break;
					case "source":
						this.Source = value;
						break;
					case "truncated":
						this.Truncated = value;
						break;
					case "in_reply_to_status_id":
						long inReplyToStatusID; long.TryParse(value, out inReplyToStatusID);
						this.In_reply_to_status_id = inReplyToStatusID;
						break;
					case "in_reply_to_user_id":
						// A user ID that is missing, non-numeric or beyond the int range is stored
						// as 0.
						int inReplyToUserID; int.TryParse(value, out inReplyToUserID);
						this.In_reply_to_user_id = inReplyToUserID;
						break;
					case "favorited":
						// bool.TryParse accepts true or false in any letter case and leaves false
						// for anything else.
						bool favorited; bool.TryParse(value, out favorited);
						this.Favorited = favorited;
						break;
					case "user":
						this.User = new User(element);
						break;
				}
			}
		}
	}
}
