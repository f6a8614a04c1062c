/*
 * Drives the Methods client against the in-memory ApiServer, which the static constructor starts
 * once per run on a free loopback port before pointing TWITTER_API_URL at it. Three Methods
 * instances, alice, bob and carol, act as the callers. Posts, follows, favorites and blocks
 * persist from one test to the next, so assertions look for particular ids or texts rather than
 * whole lists. Tests that add follows remove them again so that later tests see none.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Talribex.Twitter.Api;
using Talribex.Twitter.Stubs;
using Xunit;

namespace Talribex.Twitter.Tests
{
	/// <summary>
	/// Each job through Methods against the stand-in in stubs/ApiServer, started here on a free
	/// loopback port; one class, so the tests run one at a time on its shared state.
	/// </summary>
	public class MethodsTests
	{
		/// <summary>
		/// The field initializer runs before the static constructor body, so the port is chosen
		/// before the server is started on it.
		/// </summary>
		private static readonly string standIn = "http://127.0.0.1:" + FreePort();

		static MethodsTests()
		{
			new ApiServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt")).Start(new Uri(standIn).Port);
			// Set here, before any Methods instance exists, because Methods reads the variable
			// only once per domain.
			Environment.SetEnvironmentVariable("TWITTER_API_URL", standIn);
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick a free port; LocalEndpoint shows which one after Start,
			// and Stop frees it for the server.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private readonly Methods alice = new Methods("alice", "alice-pass");
		private readonly Methods bob = new Methods("bob", "bob-pass");
		private readonly Methods carol = new Methods("carol", "carol-pass");

		/// <summary>
		/// The stub's FindUser matches either an id or a screen name, so a name works here; alice
		/// is only the caller.
		/// </summary>
		private User UserOf(string name) => alice.GetUserFromUserID(name);

		[Fact]
		public void RepliesAsTwitterRSReadsThem()
		{
			var posted = bob.UpdateStatus("@alice lunch?");
			carol.UpdateStatus("no mention of anyone");

			// Single with the post's id, because posts from other tests that mention alice may
			// also be listed.
			var reply = alice.GetRepliesStatus(null, null, 1).Single(s => s.Id == posted.Id);

			Assert.Equal("@alice lunch?", reply.Text);
			Assert.Equal("bob", reply.User.Screen_name);
			// The server sends UTC marked +0000, so this holds only if Methods gives local time or
			// the machine runs on UTC.
			Assert.InRange(reply.Created_at, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
			Assert.DoesNotContain(alice.GetRepliesStatus(null, null, 1), s => s.User.Screen_name == "carol" && s.Text == "no mention of anyone");
		}

		[Fact]
		public void OnlineUsersAsTestReadsThem()
		{
			carol.UpdateStatus("older");
			carol.UpdateStatus("latest of carol");

			// statuses/featured needs no account, but any credentials that are sent must match a
			// line of accounts.txt, or the stub answers 401.
			var users = new Methods("sample_user", "YOUR_PASSWORD").GetOnlineUsers();

			// Each featured user carries its newest post, so the later of carol's two posts must
			// appear.
			Assert.Equal("latest of carol", users.Single(u => u.Screen_name == "carol").Status.Text);
		}

		[Fact]
		public void FriendsTimelinePolledAsTwitterFTDoes()
		{
			alice.UpdateStatus("before the poll");
			var first = alice.GetFriendsTimeline((Status)null, 200, 0);
			// The stub keeps ids at or above since_id. "before the poll" is then the newest post,
			// so max + 1 excludes every post already seen and is exactly the id the next post
			// receives.
			var last = new Status { Id = first.Max(s => s.Id) + 1 };
			var posted = alice.UpdateStatus("after the poll");

			var second = alice.GetFriendsTimeline(last, 200, 0);

			Assert.Contains(first, s => s.Text == "before the poll");
			Assert.Equal(new[] { posted.Id }, second.Select(s => s.Id));
			Assert.Empty(alice.GetFriendsTimeline(new Status { Id = posted.Id + 1 }, 200, 0));
		}

		[Fact]
		public void PostingAsTwitterUploaderDoes()
		{
			var output = new StringWriter();
			Console.SetOut(output);
			// A single empty line on stdin lets any line the uploader reads return at once instead
			// of blocking.
			Console.SetIn(new StringReader("\n"));
			try
			{
				// Main is static and non-public, so it is found by reflection. The words are
				// expected to be joined with spaces, and & and < check that the stub's HTML
				// encoding is undone.
				Assembly.Load("TwitterUploader").GetType("TwitterUploader.Program")
					.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
					.Invoke(null, new object[] { new[] { "bob", "bob-pass", "fish", "&", "<chips>", "日本語" } });
			}
			finally
			{
				Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
			}

			// The first line starts with the new post's id before a tab, and the second holds the
			// text as posted.
			var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
			Assert.Equal("fish & <chips> 日本語", lines[1]);
			Assert.Equal("fish & <chips> 日本語", bob.GetStatus(long.Parse(lines[0].Split('\t')[0])).Text);
		}

		[Fact]
		public void StatusShownListedAndDeleted()
		{
			var posted = bob.UpdateStatus("to be deleted");

			Assert.Equal("to be deleted", carol.GetStatus(posted.Id).Text);
			Assert.Contains(carol.GetUserTimeline(UserOf("bob")), s => s.Id == posted.Id);
			Assert.Contains(bob.GetUserTimeline(), s => s.Id == posted.Id);
			Assert.Contains(carol.GetPublicTimeline(), s => s.Id == posted.Id);

			bob.DeleteStatus(posted);

			Assert.DoesNotContain(bob.GetUserTimeline(), s => s.Id == posted.Id);
			// A deleted post gives 404 from statuses/show, which reaches the caller as a
			// WebException.
			Assert.Throws<WebException>(() => carol.GetStatus(posted.Id));
		}

		[Fact]
		public void DirectMessagesSentReceivedAndDeleted()
		{
			// The stub refuses a direct message unless the sender follows the recipient.
			alice.AddFollowing(UserOf("bob"));
			alice.SendDirectMessage(UserOf("bob"), "a <secret> & more");

			// Listings come newest first, so First is the message just sent.
			var received = bob.GetDirectMessages().First();
			Assert.Equal("a <secret> & more", received.Text);
			Assert.Equal("alice", received.SenderScreenName);
			Assert.Equal(received.ID, alice.GetSendDirectMessages().First().ID);

			bob.DeleteDirectMessage(received);

			Assert.DoesNotContain(bob.GetDirectMessages(), m => m.ID == received.ID);
			alice.RemoveFollowing(UserOf("bob"));
		}

		[Fact]
		public void FavoritesAddedListedAndRemoved()
		{
			var posted = carol.UpdateStatus("worth keeping");

			Assert.True(alice.AddFavorite(posted).Favorited);
			Assert.Contains(alice.GetFavorites(), s => s.Id == posted.Id);
			Assert.Contains(bob.GetFavorites(UserOf("alice"), 0), s => s.Id == posted.Id);

			Assert.False(alice.RemoveFavorite(posted).Favorited);
			Assert.DoesNotContain(alice.GetFavorites(), s => s.Id == posted.Id);
		}

		[Fact]
		public void FollowAndUnfollow()
		{
			Assert.Equal("carol", alice.AddFollowing(UserOf("carol")).Screen_name);
			// The stub answers a repeated follow with 403, which Methods turns into null rather
			// than an exception.
			Assert.Null(alice.AddFollowing(UserOf("carol")));

			Assert.True(bob.ExistsFollow(UserOf("alice"), UserOf("carol")));
			Assert.False(bob.ExistsFollow(UserOf("carol"), UserOf("alice")));
			Assert.Contains(alice.GetFollowings(), u => u.Screen_name == "carol");
			Assert.Contains(bob.GetFollowers(UserOf("carol")), u => u.Screen_name == "alice");

			alice.RemoveFollowing(UserOf("carol"));
			Assert.Null(alice.RemoveFollowing(UserOf("carol")));

			Assert.False(bob.ExistsFollow(UserOf("alice"), UserOf("carol")));
			Assert.DoesNotContain(alice.GetFollowings(), u => u.Screen_name == "carol");
		}

		[Fact]
		public void BlockEndsFollowingUntilUnblocked()
		{
			carol.AddFollowing(UserOf("bob"));

			// Blocking removes follows in both directions and makes the stub refuse carol's follow
			// with 403, hence the null.
			bob.AddBlockUser(UserOf("carol"));

			Assert.False(alice.ExistsFollow(UserOf("carol"), UserOf("bob")));
			Assert.Null(carol.AddFollowing(UserOf("bob")));

			bob.RemoveBlockUser(UserOf("carol"));

			carol.AddFollowing(UserOf("bob"));
			Assert.True(alice.ExistsFollow(UserOf("carol"), UserOf("bob")));
			carol.RemoveFollowing(UserOf("bob"));
		}

		[Fact]
		public void UserByIdAndByEMail()
		{
			Assert.Equal("bob", alice.GetUserFromUserID("2").Screen_name);
			Assert.Equal(3, alice.GetUserFromEMail("carol@example.com").Id);
		}

		[Fact]
		public void ErrorsOfTheService()
		{
			var wrongPassword = Assert.Throws<WebException>(() => new Methods("alice", "wrong").GetRepliesStatus());
			// A 401 from the stub must surface as a WebException carrying exactly this message.
			Assert.Equal("パスワード、またはIDが間違ってるかも。", wrongPassword.Message);

			var unknownUser = Assert.Throws<WebException>(() => alice.GetUserFromUserID("nobody"));
			// An unknown name gives 404 from FindUser.
			Assert.StartsWith("存在しない API", unknownUser.Message);

			// carol does not follow alice, so the stub answers 403, and the status code must
			// appear in the message.
			var refused = Assert.Throws<WebException>(() => carol.SendDirectMessage(UserOf("alice"), "not followed"));
			Assert.Contains("403", refused.Message);

			// Methods reads TWITTER_API_URL once a domain, so the unreachable service is asked from another.
			var unreachable = AppDomain.CreateDomain("unreachable", null, AppDomain.CurrentDomain.SetupInformation);
			// Nothing listens on a freshly freed port, so the connection fails. The variable is
			// process-wide, and the new domain reads it on first use.
			Environment.SetEnvironmentVariable("TWITTER_API_URL", "http://127.0.0.1:" + FreePort());
			try
			{
				// DoCallBack runs the call inside the new domain, where Methods has not yet read
				// the variable.
				Assert.Throws<WebException>(() => unreachable.DoCallBack(() => new Methods("alice", "alice-pass").GetRepliesStatus()));
			}
			finally
			{
				// The variable is restored and the domain unloaded even when the assertion fails.
				Environment.SetEnvironmentVariable("TWITTER_API_URL", standIn);
				AppDomain.Unload(unreachable);
			}
		}
	}
}
