// Stand-in for the microblogging service's old XML API: a small HttpListener server on 127.0.0.1 that
// answers the calls Talribex.Twitter.Api.Methods makes, keeping everything in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Talribex.Twitter.Stubs
{
	public class ApiServer
	{
		class Item { public long Id; public string Text; public DateTime Created; }
		class Post : Item { public int UserId; }
		class Message : Item { public int SenderId, RecipientId; }
		class Account
		{
			public int Id;
			public string Name, Password, Email;
			public Dictionary<int, DateTime> Follows = new Dictionary<int, DateTime>();
			public HashSet<int> Blocks = new HashSet<int>();
			public HashSet<long> Favorites = new HashSet<long>();
		}
		class Refusal : Exception { public int Code; public Refusal(int code) { Code = code; } }

		private const string DateFormat = "ddd MMM dd HH':'mm':'ss '+0000' yyyy";
		private readonly List<Account> accounts = new List<Account>();
		private readonly List<Post> posts = new List<Post>();
		private readonly List<Message> messages = new List<Message>();
		// Ids start past the 32-bit range, where the service's own had grown.
		private long lastPostId = int.MaxValue, lastMessageId = int.MaxValue;

		static void Main(string[] args)
		{
			new ApiServer(args[1]).Start(int.Parse(args[0]));
			Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Reads the accounts file: one account a line, screen name, password and e-mail; ids 1, 2, … in
		/// line order. Lines starting with # are comments.
		/// </summary>
		public ApiServer(string accountsFile)
		{
			foreach (var line in File.ReadAllLines(accountsFile).Where(l => l.Trim() != "" && !l.StartsWith("#")))
			{
				var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				accounts.Add(new Account { Id = accounts.Count + 1, Name = fields[0], Password = fields[1], Email = fields[2] });
			}
		}

		/// <summary>
		/// Listens on 127.0.0.1 at the port and answers one request at a time on a background thread.
		/// </summary>
		public void Start(int port)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
		}

		private void Serve(HttpListenerContext context)
		{
			var response = context.Response;
			string body;
			try
			{
				var path = context.Request.Url.AbsolutePath.Trim('/');
				if (!path.EndsWith(".xml"))
					throw new Refusal(404);
				var me = Caller(context.Request.Headers["Authorization"]);
				body = Handle(path.Substring(0, path.Length - 4), null, context.Request.QueryString, me).ToString();
			}
			catch (Refusal x)
			{
				response.StatusCode = x.Code;
				if (x.Code == 401)
					response.AddHeader("WWW-Authenticate", "Basic realm=\"ApiServer\"");
				body = "<hash><error>" + x.Code + "</error></hash>";
			}
			catch (Exception x)
			{
				response.StatusCode = 500;
				body = new XElement("hash", new XElement("error", x.Message)).ToString();
			}
			var bytes = Encoding.UTF8.GetBytes(body);
			response.ContentType = "text/xml; charset=utf-8";
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}

		/// <summary>
		/// The account named by Basic credentials; null when none are sent, 401 when they are wrong.
		/// </summary>
		private Account Caller(string authorization)
		{
			if (authorization == null)
				return null;
			var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length))).Split(new[] { ':' }, 2);
			return accounts.Find(a => a.Name == pair[0] && a.Password == pair[1]) ?? throw new Refusal(401);
		}

		/// <summary>
		/// Answers one call. A path that is not a call itself is tried again with its last segment as
		/// the call's id.
		/// </summary>
		private XElement Handle(string route, string arg, NameValueCollection q, Account me)
		{
			Account user;
			Post post;
			Message message;
			switch (route)
			{
				case "statuses/update":
					post = new Post { UserId = Me(me).Id, Id = ++lastPostId, Text = q["status"] ?? "", Created = Now() };
					posts.Add(post);
					return StatusXml(post, me, true);
				case "statuses/show":
					return StatusXml(FindPost(arg), me, true);
				case "statuses/destroy":
					post = FindPost(arg);
					if (post.UserId != Me(me).Id)
						throw new Refusal(403);
					posts.Remove(post);
					return StatusXml(post, me, true);
				case "statuses/public_timeline":
					Me(me);
					return Listing("statuses", posts, q, p => StatusXml(p, me, true));
				case "statuses/friends_timeline":
					Me(me);
					return Listing("statuses", posts.Where(p => p.UserId == me.Id || me.Follows.ContainsKey(p.UserId)), q, p => StatusXml(p, me, true));
				case "statuses/user_timeline":
					user = Target(arg, me);
					return Listing("statuses", posts.Where(p => p.UserId == user.Id), q, p => StatusXml(p, me, true));
				case "statuses/replies":
					var mention = new Regex("@" + Regex.Escape(Me(me).Name) + @"\b", RegexOptions.IgnoreCase);
					return Listing("statuses", posts.Where(p => mention.IsMatch(p.Text)), q, p => StatusXml(p, me, true));
				case "statuses/featured":
					return Users(accounts.Where(a => posts.Any(p => p.UserId == a.Id)).OrderByDescending(a => posts.Last(p => p.UserId == a.Id).Id), q, me);
				case "statuses/friends":
					user = Target(arg, me);
					var since = q["since"] == null ? DateTime.MinValue : ParseDate(q["since"]);
					return Users(user.Follows.Where(f => f.Value >= since).Select(f => accounts[f.Key - 1]), q, me);
				case "statuses/followers":
					user = Target(arg, me);
					return Users(accounts.Where(a => a.Follows.ContainsKey(user.Id)), q, me);
				case "friendships/create":
					user = FindUser(arg);
					if (Me(me).Follows.ContainsKey(user.Id) || user.Blocks.Contains(me.Id))
						throw new Refusal(403);
					me.Follows[user.Id] = Now();
					return UserXml(user, me, true);
				case "friendships/destroy":
					user = FindUser(arg);
					if (!Me(me).Follows.Remove(user.Id))
						throw new Refusal(403);
					return UserXml(user, me, true);
				case "friendships/exists":
					return new XElement("friends", FindUser(q["user_a"]).Follows.ContainsKey(FindUser(q["user_b"]).Id));
				case "favorites":
					user = Target(arg, me);
					return Listing("statuses", posts.Where(p => user.Favorites.Contains(p.Id)), q, p => StatusXml(p, me, true));
				case "favorites/create":
					post = FindPost(arg);
					Me(me).Favorites.Add(post.Id);
					return StatusXml(post, me, true);
				case "favorites/destroy":
					post = FindPost(arg);
					Me(me).Favorites.Remove(post.Id);
					return StatusXml(post, me, true);
				case "blocks/create":
					user = FindUser(arg);
					Me(me).Blocks.Add(user.Id);
					me.Follows.Remove(user.Id);
					user.Follows.Remove(me.Id);
					return UserXml(user, me, true);
				case "blocks/destroy":
					user = FindUser(arg);
					Me(me).Blocks.Remove(user.Id);
					return UserXml(user, me, true);
				case "direct_messages":
					Me(me);
					return Listing("direct-messages", messages.Where(m => m.RecipientId == me.Id), q, MessageXml);
				case "direct_messages/sent":
					Me(me);
					return Listing("direct-messages", messages.Where(m => m.SenderId == me.Id), q, MessageXml);
				case "direct_messages/new":
					user = FindUser(q["user"]);
					if (!Me(me).Follows.ContainsKey(user.Id))
						throw new Refusal(403);
					message = new Message { Id = ++lastMessageId, SenderId = me.Id, RecipientId = user.Id, Text = q["text"] ?? "", Created = Now() };
					messages.Add(message);
					return MessageXml(message);
				case "direct_messages/destroy":
					message = messages.Find(m => m.Id.ToString() == arg) ?? throw new Refusal(404);
					if (message.SenderId != Me(me).Id && message.RecipientId != me.Id)
						throw new Refusal(403);
					messages.Remove(message);
					return MessageXml(message);
				case "users/show":
					return UserXml(arg != null ? FindUser(arg) : accounts.Find(a => a.Email == q["email"]) ?? throw new Refusal(404), me, true);
				default:
					var slash = route.LastIndexOf('/');
					if (arg != null || slash < 0)
						throw new Refusal(404);
					return Handle(route.Substring(0, slash), route.Substring(slash + 1), q, me);
			}
		}

		private static Account Me(Account me) => me ?? throw new Refusal(401);

		/// <summary>
		/// The user named in the path, or the caller when none is.
		/// </summary>
		private Account Target(string arg, Account me) => arg == null ? Me(me) : FindUser(arg);

		private Account FindUser(string idOrName) =>
			accounts.Find(a => a.Id.ToString() == idOrName || a.Name == idOrName) ?? throw new Refusal(404);

		private Post FindPost(string id) => posts.Find(p => p.Id.ToString() == id) ?? throw new Refusal(404);

		/// <summary>
		/// Newest first, filtered by since (that time on) and since_id (that id on), count a page (20
		/// unless given, 200 at most).
		/// </summary>
		private static XElement Listing<T>(string root, IEnumerable<T> items, NameValueCollection q, Func<T, XElement> toXml) where T : Item
		{
			if (q["since"] != null)
				items = items.Where(i => i.Created >= ParseDate(q["since"]));
			if (q["since_id"] != null)
				items = items.Where(i => i.Id >= long.Parse(q["since_id"]));
			var size = Math.Min(int.Parse(q["count"] ?? "20"), 200);
			return new XElement(root, items.OrderByDescending(i => i.Id).Skip(Skipped(q, size)).Take(size).Select(toXml));
		}

		private XElement Users(IEnumerable<Account> users, NameValueCollection q, Account me) =>
			new XElement("users", users.Skip(Skipped(q, 100)).Take(100).Select(a => UserXml(a, me, q["lite"] != "true")));

		private static int Skipped(NameValueCollection q, int size) => (int.Parse(q["page"] ?? "1") - 1) * size;

		/// <summary>
		/// source is always web and truncated always false here, whereas the service reported the
		/// client a post came from and whether its text was cut.
		/// </summary>
		private XElement StatusXml(Post post, Account me, bool withUser) => new XElement("status",
			new XElement("created_at", post.Created.ToString(DateFormat, CultureInfo.InvariantCulture)),
			new XElement("id", post.Id),
			Encoded("text", post.Text),
			new XElement("source", "web"),
			new XElement("truncated", false),
			new XElement("favorited", me != null && me.Favorites.Contains(post.Id)),
			withUser ? UserXml(accounts[post.UserId - 1], me, false) : null);

		/// <summary>
		/// name repeats the screen name and protected is always false here, whereas the service
		/// gave each account its own display name and privacy setting.
		/// </summary>
		private XElement UserXml(Account user, Account me, bool withStatus)
		{
			var latest = withStatus ? posts.LastOrDefault(p => p.UserId == user.Id) : null;
			return new XElement("user",
				new XElement("id", user.Id),
				Encoded("name", user.Name),
				Encoded("screen_name", user.Name),
				new XElement("protected", false),
				new XElement("followers_count", accounts.Count(a => a.Follows.ContainsKey(user.Id))),
				latest == null ? null : StatusXml(latest, me, false));
		}

		private XElement MessageXml(Message message) => new XElement("direct_message",
			new XElement("id", message.Id),
			Encoded("text", message.Text),
			new XElement("sender_id", message.SenderId),
			new XElement("recipient_id", message.RecipientId),
			new XElement("created_at", message.Created.ToString(DateFormat, CultureInfo.InvariantCulture)),
			Encoded("sender_screen_name", accounts[message.SenderId - 1].Name),
			Encoded("recipient_screen_name", accounts[message.RecipientId - 1].Name));

		/// <summary>
		/// Text is HTML-encoded before it goes into the XML, as the service sends it.
		/// </summary>
		private static XElement Encoded(string name, string text) => new XElement(name, WebUtility.HtmlEncode(text));

		private static DateTime ParseDate(string text) =>
			DateTime.ParseExact(text, "ddd MMM d HH':'mm':'ss zzz yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

		/// <summary>
		/// UTC to the second, as the date form carries it.
		/// </summary>
		private static DateTime Now()
		{
			var now = DateTime.UtcNow;
			return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
		}
	}
}
