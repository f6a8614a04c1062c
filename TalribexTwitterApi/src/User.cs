/*
 * Maps the XML user records returned by the API onto User objects. CreateUsers keeps only the
 * root's direct user children and builds each one through the XElement constructor. That
 * constructor fills properties by element local name and ignores the rest. A nested status element
 * becomes a Status, so a user record can carry a tweet.
 */
using System.Web;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;

namespace Talribex.Twitter.Api
{
	public class User
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Screen_name { get; set; }
		public string Description { get; set; }
		public string Location { get; set; }
		public string Profile_image_url { get; set; }
		public string Url { get; set; }
		public bool Protected { get; set; }
		public int Followers_count { get; set; }
		public Status Status { get; set; }

		public User() { }

		/// <summary>
		/// A reply with no user children gives an empty array, not null; malformed XML throws from
		/// XElement.Parse.
		/// </summary>
		internal static User[] CreateUsers(string xmlStr)
		{
			var users = new List<User>();

			XElement xElement = XElement.Parse(xmlStr);

			var userElems =
				from element in xElement.Elements()
				where element.Name == "user"
				select element;

			foreach (var userElem in userElems)
				users.Add(new User(userElem));

			return users.ToArray();
		}

		internal User(string xmlStr)
			: this(XElement.Parse(xmlStr))
		{ }

		internal User(XElement xElement)
		{
			foreach (var element in xElement.Elements())
			{
				var value = HttpUtility.HtmlDecode(element.Value);

				switch (element.Name.LocalName)
				{
					case "id":
						// An id that is missing, non-numeric or beyond the int range is stored as
						// 0.
						int id; int.TryParse(value, out id);
						this.Id = id;
						break;
					case "name":
						this.Name = value;
						break;
					case "screen_name":
						this.Screen_name = value;
						break;
					case "location":
						this.Location = value;
						break;
					case "description":
						this.Description = value;
						break;
					case "profile_image_url":
						this.Profile_image_url = value;
						break;
					case "url":
						this.Url = value;
						break;
					case "protected":
						// protected stays false unless its text parses as the boolean true.
						bool prot; bool.TryParse(value, out prot);
						this.Protected = prot;
						break;
					case "followers_count":
						int followersCount; int.TryParse(value, out followersCount);
						this.Followers_count = followersCount;
						break;
					case "status":
						this.Status = new Status(element);
						break;
				}
			}
		}
	}
}
