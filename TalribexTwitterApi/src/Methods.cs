/*
 * Wraps the XML endpoints of the Twitter REST API behind one object that holds a user ID and
 * password. Each public method builds an endpoint URL from the static URL fields. It adds optional
 * parameters to a NameValueCollection only when they differ from their null or zero defaults, then
 * sends the request through Utility.HttpGet or Utility.HttpPost with the stored credentials. The
 * XML text that comes back is turned into Status, User or DirectMessage objects, or returned as a
 * raw string for most create and destroy calls. Overloads funnel into one full-parameter method
 * per endpoint, so changes to parameters or URLs belong in that method.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Collections.Specialized;
using System.Web;

namespace Talribex.Twitter.Api
{
	public class Methods
	{
		/// <summary>
		/// Read once, when the class is first used: setting TWITTER_API_URL points every endpoint
		/// below at another host, and otherwise the default site is used. Every derived URL is
		/// built from this value during type initialization, so changing the variable later in the
		/// process has no effect.
		/// </summary>
		private static readonly string URL_root = Environment.GetEnvironmentVariable("TWITTER_API_URL") ?? "https://twitter.com";
		/// <summary>
		/// URL_blocks_ and URL_friendships_ end in a slash, so callers append the action name
		/// directly, while the other fields get "/" or ".xml" appended at each call.
		/// </summary>
		private static readonly string URL_blocks_ = URL_root + "/blocks/";
		private static readonly string URL_direct_messages = URL_root + "/direct_messages";
		private static readonly string URL_favorites = URL_root + "/favorites";
		private static readonly string URL_favourings = URL_root + "/favourings";
		private static readonly string URL_friendships_ = URL_root + "/friendships/";
		private static readonly string URL_statuses = URL_root + "/statuses";
		private static readonly string URL_statuses_featured_xml = URL_root + "/statuses/featured.xml";
		private static readonly string URL_statuses_followers = URL_root + "/statuses/followers";
		private static readonly string URL_statuses_friends = URL_root + "/statuses/friends";
		private static readonly string URL_users = URL_root + "/users";

		/// <summary>
		/// Both values are sent as a NetworkCredential with every request, including endpoints the
		/// summaries mark as not needing authentication. Each request reads them afresh, so they
		/// can be changed between calls.
		/// </summary>
		public string UserID { get; set; }
		public string UserPass { get; set; }

		/// <summary>
		/// No request is made here, so wrong credentials only surface as a WebException from the
		/// first call.
		/// </summary>
		public Methods(string userID, string password)
		{
			UserID = userID;
			UserPass = password;
		}

		/// <summary>
		/// 対象ユーザーをブロックする (認証必要)
		/// </summary>
		/// <param name="user">対象ユーザー</param>
		/// <returns>作成情報</returns>
		public string AddBlockUser(User user)
		{
			NameValueCollection nvCollection = new NameValueCollection();
			// Block creation is sent as a GET with no parameters, and the raw XML reply is
			// returned unparsed. user.Id supplies the path segment, so a null user throws before
			// any request is made.
			return Utility.HttpGet(
				String.Format(URL_blocks_ + "create/{0}.xml", user.Id),
				nvCollection,
				UserID,
				UserPass);
		}

		/// <summary>
		/// 対象ユーザーをアンブロックする (認証必要)
		/// </summary>
		/// <param name="user">対象ユーザー</param>
		/// <returns>作成情報</returns>
		public string RemoveBlockUser(User user)
		{
			NameValueCollection nvCollection = new NameValueCollection();
			// Mirrors AddBlockUser with the destroy path: also a GET, also returning the raw
			// reply.
			return Utility.HttpGet(
				String.Format(URL_blocks_ + "destroy/{0}.xml", user.Id),
				nvCollection,
				UserID,
				UserPass);
		}


		/// <summary>
		/// ユーザーに送信されたダイレクト・メッセージを最新のものから最大 20 件返す (認証必要)
		/// </summary>
		/// <returns>ダイレクトメッセージ</returns>
		public DirectMessage[] GetDirectMessages()
		{
			// Passing null, null and 0 means none of since, since_id or page is added, so the
			// server's default first page is requested.
			return GetDirectMessages(null, null, 0);
		}

		/// <summary>
		/// ユーザーに送信されたダイレクト・メッセージに、since 以降の新着があるかどうかを最大 20 件まで調べ、返す (認証必要)
		/// </summary>
		/// <param name="since">指定日時以降</param>
		/// <param name="sinceID">指定した id 以降</param>
		/// <param name="page">結果を格納したページ</param>
		/// <returns>ダイレクトメッセージ</returns>
		public DirectMessage[] GetDirectMessages(DateTime? since, DirectMessage sinceID, int page)
		{
			NameValueCollection nvCollection = new NameValueCollection();

			// Each optional filter is sent only when set. since is formatted by
			// Utility.ConvertDateTime as a UTC timestamp, since_id comes from the given message's
			// ID, and page 0 means no page parameter.
			if (since != null)
				nvCollection.Add("since", Utility.ConvertDateTime(since.Value));
			if (sinceID != null)
				nvCollection.Add("since_id", sinceID.ID.ToString());
			if (page != 0)
				nvCollection.Add("page", page.ToString());

			string message = Utility.HttpGet(URL_direct_messages + ".xml",
				nvCollection,
				UserID,
				UserPass);

			return DirectMessage.CreateDirectMessages(message);
		}

		/// <summary>
		/// ユーザーから送信されたダイレクト・メッセージを新しいものから最大 20 件返す (認証必要)
		/// </summary>
		/// <returns>ダイレクトメッセージ</returns>
		public DirectMessage[] GetSendDirectMessages()
		{
			return GetSendDirectMessages(null, null, 0);
		}

		/// <summary>
		/// ユーザーから送信されたダイレクト・メッセージを最大 20 件返す (認証必要)
		/// </summary>
		/// <param name="since">指定日時以降</param>
		/// <param name="sinceID">指定した id 以降</param>
		/// <param name="page">結果を格納したページ</param>
		/// <returns>ダイレクトメッセージ</returns>
		public DirectMessage[] GetSendDirectMessages(DateTime? since, DirectMessage sinceID, int page)
		{
			NameValueCollection nvCollection = new NameValueCollection();

			if (since != null)
				nvCollection.Add("since", Utility.ConvertDateTime(since.Value));
			if (sinceID != null)
				nvCollection.Add("since_id", sinceID.ID.ToString());
			if (page != 0)
				nvCollection.Add("page", page.ToString());

			// Same filters and rules as GetDirectMessages, sent to the sent-messages endpoint
			// instead.
			string message = Utility.HttpGet(URL_direct_messages + "/sent.xml",
				nvCollection,
				UserID,
				UserPass);

			return DirectMessage.CreateDirectMessages(message);
		}

		/// <summary>
		/// user で指定したユーザーにダイレクトを送信する。対象ユーザーがフォローされていないといけない (認証必要)
		/// </summary>
		/// <param name="user">対象ユーザー</param>
		/// <param name="text">送信文</param>
		/// <returns>作成情報</returns>
		public string SendDirectMessage(User user, string text)
		{
			NameValueCollection nvCollection = new NameValueCollection();
			// The recipient is identified by its numeric Id. HttpPost URL-encodes the text into
			// the query string, so the request body stays empty.
			nvCollection.Add("user", user.Id.ToString());
			nvCollection.Add("text", text);

			return Utility.HttpPost(URL_direct_messages + "/new.xml",
				nvCollection,
				UserID,
				UserPass);
		}

		/// <summary>
		/// 対象ダイレクトメッセージを削除する (認証必要)
		/// </summary>
		/// <param name="id">削除対象ダイレクトメッセージ</param>
		/// <returns>削除時の情報</returns>
		public string DeleteDirectMessage(DirectMessage id)
		{
			// Deletion is a GET to the destroy path with the message ID in the URL, and the
			// server's XML reply is returned as text.
			return Utility.HttpGet(URL_direct_messages + "/destroy/" + id.ID + ".xml",
				new NameValueCollection(),
				UserID,
				UserPass);
		}

		/// <summary>
		/// 認証ユーザー (もしくはユーザー指定) が気に入ったつぶやき (のうち最新 20 件) を返す
		/// </summary>
		public Status[] GetFavorites()
		{
			return GetFavorites(null, 0);
		}

		/// <summary>
		/// 指定したユーザー (もしくは認証ユーザー) が気に入ったつぶやき (のうち最新 20 件) を返す
		/// </summary>
		public Status[] GetFavorites(User user, int page)
		{
			NameValueCollection nvCollection = new NameValueCollection();
			string url = "";

			// A null user selects the authenticated user's favorites. Otherwise the user's Id
			// becomes a path segment, e.g. Id 12 gives /favorites/12.xml.
			if (user == null)
				url = URL_favorites + ".xml";
			else
				url = URL_favorites + "/" + user.Id + ".xml";

			if (page != 0)
				nvCollection.Add("page", page.ToString());

			string message = Utility.HttpGet(url,
				nvCollection,
				UserID,
				UserPass);

			return Status.CreateStatuses(message);
		}

		/// <summary>
		/// 指定したつぶやきを、認証ユーザーの favorites に登録する (認証必要)
		/// </summary>
		public Status AddFavorite(Status status)
		{
			// The reply XML describes the affected status and is parsed into a new Status; a
			// malformed reply makes XElement.Parse throw.
			string message = Utility.HttpPost(URL_favorites + "/create/" + status.Id + ".xml",
				new NameValueCollection(),
				UserID,
				UserPass);

			return new Status(message);
		}

		/// <summary>
		/// 指定したつぶやきを、認証ユーザーの favorites から削除する (認証必要)
		/// </summary>
		public Status RemoveFavorite(Status status)
		{
			string message = Utility.HttpPost(URL_favorites + "/destroy/" + status.Id + ".xml",
				new NameValueCollection(),
				UserID,
				UserPass);

			return new Status(message);
		}

		/// <summary>
		/// 指定したユーザーをフォローする (英語で言えば Following にする) (認証必要)
		/// </summary>
		public User AddFollowing(User user)
		{
			// HttpPost does not translate errors, so the raw WebException arrives here. When its
			// message contains 403, the method returns null instead of throwing; every other
			// failure is rethrown.
			try
			{
				string message = Utility.HttpPost(URL_friendships_ + "create/" + user.Id + ".xml",
					new NameValueCollection(),
					UserID,
					UserPass);

				return new User(message);
			}
			catch (WebException x)
			{
				if (x.Message.Contains("403"))
					return null;
				else
					throw x;
			}
		}

		/// <summary>
		/// 指定したユーザーをアンフォローする (認証必要)
		/// </summary>
		public User RemoveFollowing(User user)
		{
			// Same 403-to-null handling as AddFollowing, so callers must check for null.
			try
			{
				string message = Utility.HttpPost(URL_friendships_ + "destroy/" + user.Id + ".xml",
					new NameValueCollection(),
					UserID,
					UserPass);

				return new User(message);
			}
			catch (WebException x)
			{
				if (x.Message.Contains("403"))
					return null;
				else
					throw x;
			}
		}

		/// <summary>
		/// userA が userB をフォローしているかどうかを取得する
		/// </summary>
		public bool ExistsFollow(User userA, User userB)
		{
			NameValueCollection nvCollection = new NameValueCollection();

			nvCollection.Add("user_a", userA.Id.ToString());
			nvCollection.Add("user_b", userB.Id.ToString());

			string message = Utility.HttpGet(URL_friendships_ + "exists.xml",
				nvCollection,
				UserID,
				UserPass);

			// The reply is matched as plain text: any occurrence of "true" yields true, and
			// anything else, including an unexpected body, yields false.
			if (message.Contains("true"))
				return true;

			return false;
		}

		/// <summary>
		/// 認証ユーザー (もしくはユーザー指定) がフォローしている (英語で言えば Following) ユーザー情報を最新のもの 100 件を返す (認証必要な場合あり)
		/// </summary>
		public User[] GetFollowings()
		{
			// All GetFollowings overloads end in the four-argument version, with lite false and no
			// since filter unless these are given.
			return GetFollowings(null, 0, false, null);
		}
		public User[] GetFollowings(User user)
		{
			return GetFollowings(user, 0, false, null);
		}
		public User[] GetFollowings(int page)
		{
			return GetFollowings(null, page, false, null);
		}
		public User[] GetFollowings(User user, int page)
		{
			return GetFollowings(user, page, false, null);
		}
		public User[] GetFollowings(User user, int page, bool lite, DateTime? since)
		{
			NameValueCollection nvCollection = new NameValueCollection();
			string url = "";

			// A null user targets the authenticated user's followings, and a given user adds its
			// Id to the path. lite adds lite=true, and since is sent as a UTC date string.
			if (user == null)
				url = URL_statuses_friends + ".xml";
			else
				url = URL_statuses_friends + "/" + user.Id + ".xml";

			if (page != 0)
				nvCollection.Add("page", page.ToString());
			if (lite)
				nvCollection.Add("lite", "true");
			if (since != null)
				nvCollection.Add("since", Utility.ConvertDateTime(since.Value));

			string message = Utility.HttpGet(url,
				nvCollection,
				UserID,
				UserPass);

			return User.CreateUsers(message);
		}

		/// <summary>
		/// ユーザーをフォローしている (英語で言えば Follower になる) ユーザー情報を取得する (認証必要な場合あり)
		/// </summary>
		public User[] GetFollowers()
		{
			// The GetFollowers overloads mirror GetFollowings but have no since filter.
			return GetFollowers(null, 0, false);
		}
		public User[] GetFollowers(User user)
		{
			return GetFollowers(user, 0, false);
		}
		public User[] GetFollowers(int page)
		{
			return GetFollowers(null, page, false);
		}
		public User[] GetFollowers(User user, int page)
		{
			return GetFollowers(user, page, false);
		}
		public User[] GetFollowers(User user, int page, bool lite)
		{
			NameValueCollection nvCollection = new NameValueCollection();
			string url = "";

			// Same URL choice as GetFollowings: with no user the path has no Id segment, e.g.
			// /statuses/followers.xml.
			if (user == null)
				url = URL_statuses_followers + ".xml";
			else
				url = URL_statuses_followers + "/" + user.Id + ".xml";

			if (page != 0)
				nvCollection.Add("page", page.ToString());
			if (lite)
				nvCollection.Add("lite", "true");

			string message = Utility.HttpGet(url,
				nvCollection,
				UserID,
				UserPass);

			return User.CreateUsers(message);
		}

		/// <summary>
		/// 公開されている (protected ではない) 全ユーザーのつぶやきの最新 20 件を返す (認証必要)
		/// </summary>
		public Status[] GetPublicTimeline()
		{
			// No parameters are sent, but the stored credentials are still attached.
			string url = URL_statuses + "/public_timeline.xml";
			string message = Utility.HttpGet(url,
				new NameValueCollection(),
				UserID,
				UserPass);

			return Status.CreateStatuses(message);
		}

		/// <summary>
		/// FriendsTimeline を取得する (英語で言えば FriendsTimeline の method)
		/// </summary>
		public Status[] GetFriendsTimeline()
		{
			// Overloads pass null or 0 for whatever they omit. The private method treats null and
			// 0 as not set, so GetFriendsTimeline() sends an empty query.
			return GetFriendsTimeline(null, null, 0, 0);
		}
		public Status[] GetFriendsTimeline(int count, int page)
		{
			return GetFriendsTimeline(null, null, count, page);
		}
		public Status[] GetFriendsTimeline(DateTime since)
		{
			return GetFriendsTimeline(since, null, 0, 0);
		}
		public Status[] GetFriendsTimeline(DateTime since, int count, int page)
		{
			return GetFriendsTimeline(since, null, count, page);
		}
		public Status[] GetFriendsTimeline(Status since_status)
		{
			return GetFriendsTimeline(null, since_status, 0, 0);
		}
		public Status[] GetFriendsTimeline(Status since_status, int count, int page)
		{
			return GetFriendsTimeline(null, since_status, count, page);
		}
		/// <summary>
		/// The public overloads pass a date or a status but never both; count and page are sent
		/// only when non-zero.
		/// </summary>
		private Status[] GetFriendsTimeline(DateTime? dateTime, Status status, int count, int page)
		{
			NameValueCollection nvCollection = new NameValueCollection();

			if (dateTime != null)
				nvCollection.Add("since", Utility.ConvertDateTime(dateTime.Value));
			if (status != null)
				nvCollection.Add("since_id", status.Id.ToString());
			if (count != 0)
				nvCollection.Add("count", count.ToString());
			if (page != 0)
				nvCollection.Add("page", page.ToString());

			string url = URL_statuses + "/friends_timeline.xml";
			string message = Utility.HttpGet(url, nvCollection, UserID, UserPass);

			return Status.CreateStatuses(message);
		}

		/// <summary>
		/// 自分の UserTimeline を取得する (英語で言えば UserTimeline の method)
		/// </summary>
		public Status[] GetUserTimeline()
		{
			// This overload passes count 0, which the clamp in the five-argument version turns
			// into count=1.
			return GetUserTimeline(0, null, null, 0);
		}
		/// <summary>
		/// The public overloads take page before count, while the private ones take count first, so
		/// the arguments are reordered here.
		/// </summary>
		public Status[] GetUserTimeline(User user, int page, uint count)
		{
			return GetUserTimeline(user, count, null, null, page);
		}
		public Status[] GetUserTimeline(int page, uint count)
		{
			return GetUserTimeline(count, null, null, page);
		}
		public Status[] GetUserTimeline(DateTime since, uint count)
		{
			return GetUserTimeline(count, since, null, 0);
		}
		public Status[] GetUserTimeline(DateTime since, int page, uint count)
		{
			return GetUserTimeline(count, since, null, page);
		}
		public Status[] GetUserTimeline(Status sinceID, uint count)
		{
			return GetUserTimeline(count, null, sinceID, 0);
		}
		public Status[] GetUserTimeline(Status sinceID, int page, uint count)
		{
			return GetUserTimeline(count, null, sinceID, page);
		}

		public Status[] GetUserTimeline(User user, DateTime since, uint count)
		{
			return GetUserTimeline(user, count, since, null, 0);
		}
		public Status[] GetUserTimeline(User user, DateTime since, int page, uint count)
		{
			return GetUserTimeline(user, count, since, null, page);
		}
		public Status[] GetUserTimeline(User user, Status sinceID, uint count)
		{
			return GetUserTimeline(user, count, null, sinceID, 0);
		}
		public Status[] GetUserTimeline(User user, Status sinceID, int page, uint count)
		{
			return GetUserTimeline(user, count, null, sinceID, page);
		}
		/// <summary>
		/// This overload also passes count 0, so it requests a single status, as GetUserTimeline()
		/// does.
		/// </summary>
		public Status[] GetUserTimeline(User id)
		{
			return GetUserTimeline(id, 0, null, null, 0);
		}

		/// <summary>
		/// Routes the user-less overloads to the full version with a null user, which drops the
		/// user segment from the URL.
		/// </summary>
		private Status[] GetUserTimeline(uint count, DateTime? since, Status sinceID, int page)
		{
			return GetUserTimeline(null, count, since, sinceID, page);
		}

		private Status[] GetUserTimeline(User user, uint count, DateTime? since, Status sinceID, int page)
		{
			// A null user leaves the path as /statuses/user_timeline.xml; otherwise Id 42 gives
			// /statuses/user_timeline/42.xml.
			string url_user = (user == null) ? "" : "/" + user.Id;

			NameValueCollection nvCollection = new NameValueCollection();

			// count is always sent and held between 1 and 20: 0 becomes 1, 50 becomes 20, and 5
			// stays 5.
			nvCollection.Add("count", Math.Min(20, Math.Max(1, count)).ToString());
			if (since != null)
				nvCollection.Add("since", Utility.ConvertDateTime(since.Value));
			if (sinceID != null)
				nvCollection.Add("since_id", sinceID.Id.ToString());
			if (page != 0)
				nvCollection.Add("page", page.ToString());

			string message = Utility.HttpGet(
				URL_statuses + "/user_timeline" + url_user + ".xml",
				nvCollection,
				UserID,
				UserPass);

			return Status.CreateStatuses(message);
		}

		/// <summary>
		/// statusId で指定される Status の情報を取得する
		/// </summary>
		public Status GetStatus(long statusId)
		{
			// Parses the reply with XElement.Parse and hands the root element to Status, the same
			// path the string constructor takes.
			string message = Utility.HttpGet(URL_statuses + "/show/" + statusId.ToString() + ".xml",
				new NameValueCollection(),
				UserID,
				UserPass);

			XElement xElem = XElement.Parse(message);

			return new Status(xElem);
		}

		/// <summary>
		/// つぶやきを 140 文字以内でつぶやく (認証必要)
		/// </summary>
		public Status UpdateStatus(string text)
		{
			NameValueCollection nvCollection = new NameValueCollection();

			// The text is passed on as given; this method makes no length check.
			nvCollection.Add("status", text);

			string message = Utility.HttpPost(URL_statuses + "/update.xml",
				nvCollection,
				UserID,
				UserPass);

			return new Status(message);
		}

		/// <summary>
		/// @で認証ユーザーへのメンションが含まれた最新 20 件のつぶやきを返す
		/// </summary>
		public Status[] GetRepliesStatus()
		{
			return GetRepliesStatus(null, null, 0);
		}

		/// <summary>
		/// Same since, since_id and page rules as the timeline methods, applied to the replies
		/// endpoint.
		/// </summary>
		public Status[] GetRepliesStatus(DateTime? since, Status sinceID, int page)
		{
			NameValueCollection nvCollection = new NameValueCollection();

			if (since != null)
				nvCollection.Add("since", Utility.ConvertDateTime(since.Value));
			if (sinceID != null)
				nvCollection.Add("since_id", sinceID.Id.ToString());
			if (page != 0)
				nvCollection.Add("page", page.ToString());

			string message = Utility.HttpGet(URL_statuses + "/replies.xml",
				nvCollection,
				UserID,
				UserPass);

			return Status.CreateStatuses(message);
		}

		/// <summary>
		/// 指定したつぶやきを削除する (認証必要)
		/// </summary>
		public string DeleteStatus(Status id)
		{
			// Like the other destroy calls, this is a GET that returns the raw reply instead of a
			// Status.
			return Utility.HttpGet(URL_statuses + "/destroy/" + id.Id.ToString() + ".xml",
				new NameValueCollection(),
				UserID,
				UserPass);
		}

		public User[] GetOnlineUsers()
		{
			// Reads the featured endpoint and parses its reply as a list of user elements.
			string message = Utility.HttpGet(URL_statuses_featured_xml,
				new NameValueCollection(),
				UserID,
				UserPass);

			return User.CreateUsers(message);
		}

		/// <summary>
		/// 指定したユーザーの情報を取得する (認証必要な場合あり)
		/// </summary>
		public User GetUserFromUserID(string userID)
		{
			// userID is placed in the path as given, without the URL encoding that query values
			// get.
			string url = URL_users + "/show/" + userID + ".xml";
			string message = Utility.HttpGet(url,
				new NameValueCollection(),
				UserID,
				UserPass);

			XElement xElem = XElement.Parse(message);

			return new User(xElem);
		}

		/// <summary>
		/// 指定したユーザーの情報を取得する (認証必要な場合あり)
		/// </summary>
		public User GetUserFromEMail(string eMail)
		{
			string url = URL_users + "/show.xml";
			NameValueCollection nvCollection = new NameValueCollection();

			// The address goes in the query string, where HttpGet URL-encodes it; for example "@"
			// becomes %40.
			nvCollection.Add("email", eMail);

			string message = Utility.HttpGet(url,
				nvCollection,
				UserID,
				UserPass);

			XElement xElem = XElement.Parse(message);

			return new User(xElem);
		}
	}
}
