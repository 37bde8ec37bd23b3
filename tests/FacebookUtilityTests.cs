using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FacebookUtil;
using Xunit;

public class ServerFixture
{
	public readonly FacebookServer.Server Server;

	public ServerFixture()
	{
		// Binding port 0 lets the system pick a free loopback port. Stopping the listener frees it
		// so that HttpListener can take the same port.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		Server = FacebookServer.Server.Start(url + "/", "Taro", "Photo club", "Travel");
		// The variable is set only after the server is listening.
		Environment.SetEnvironmentVariable("FACEBOOK_URL", url);
	}
}

public class FacebookUtilityTests : IClassFixture<ServerFixture>
{
	private readonly FacebookServer.Server server;

	public FacebookUtilityTests(ServerFixture fixture)
	{
		server = fixture.Server;
	}

	private static FacebookUtility SignedIn()
	{
		var facebook = new FacebookUtility();
		facebook.setAPIKey("123456");
		// Disposing the timer after login() stops it from polling OpenForms during later tests.
		using (Browser.Start())
		{
			facebook.login();
		}
		return facebook;
	}

	private static string Photo()
	{
		var file = Path.GetTempFileName();
		// These 300 bytes are what the server records as Post.Size.
		File.WriteAllBytes(file, Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
		return file;
	}

	[Fact]
	public void SignInOutcomes()
	{
		var success = new FacebookUtility().browserNavigate(new Uri("https://www.facebook.com/connect/login_success.html#access_token=abc&expires_in=0"));
		Assert.True(success.IsSuccess);
		Assert.Equal("abc", success.AccessToken);
		Assert.False(new FacebookUtility().browserNavigate(new Uri("https://www.facebook.com/connect/login_success.html?error=access_denied&error_reason=user_denied")).IsSuccess);
		Assert.Null(new FacebookUtility().browserNavigate(new Uri("https://www.facebook.com/home.php")));
	}

	[Fact]
	public void LoginSignsInOnlyWithAKey()
	{
		var facebook = new FacebookUtility();
		facebook.login();
		Assert.False(facebook.isLoginStatus());
		Assert.True(SignedIn().isLoginStatus());
	}

	[Fact]
	public void UserNameAndId()
	{
		var facebook = SignedIn();
		Assert.Equal("Taro", facebook.getUserName());
		Assert.Equal(server.UserId, facebook.getUserId());
	}

	[Fact]
	public void Groups()
	{
		Assert.Equal(-1, new FacebookUtility().getGroupList());
		var facebook = SignedIn();
		Assert.Equal(2, facebook.getGroupList());
		// A second call must give the same count, not add the groups again.
		Assert.Equal(2, facebook.getGroupList());
		Assert.Equal("Photo club", facebook.getGroupName(0));
		Assert.Equal("Travel", facebook.getGroupName(1));
		Assert.Null(facebook.getGroupName(2));
	}

	[Fact]
	public void PostToWall()
	{
		var facebook = SignedIn();
		var id = facebook.postWall("Hello", FacebookUtility.POST_FRIEND, null);
		var post = server.Posts.Single(p => p.Id == id);
		Assert.Equal(server.UserId, post.Where);
		Assert.Equal("Hello", post.Message);
		Assert.Contains("ALL_FRIENDS", post.Privacy);

		var photo = Photo();
		id = facebook.postWallImage("Photo", photo, FacebookUtility.POST_ME, null);
		// The server answers a photo with both id and post_id. Finding the post by Post.Id shows
		// that the returned value is the post_id.
		post = server.Posts.Single(p => p.Id == id);
		Assert.Equal(300, post.Size);
		Assert.Equal(Path.GetFileName(photo), post.FileName);
		Assert.Contains("SELF", post.Privacy);

		var comment = facebook.postWall("Nice", FacebookUtility.POST_ALL, id);
		Assert.Equal(id, server.Posts.Single(p => p.Id == comment).Where);
		// A privacy value of 3 is expected to give an empty id instead of a post.
		Assert.Equal("", facebook.postWall("Hello", 3, null));
	}

	[Fact]
	public void PostToGroup()
	{
		var facebook = SignedIn();
		facebook.getGroupList();
		var group = server.Groups.First(g => g.Value == "Travel").Key;
		var id = facebook.postGroup("Hello", "Travel", null);
		Assert.Equal(group, server.Posts.Single(p => p.Id == id).Where);
		id = facebook.postGroupImage("Photo", Photo(), "Travel", null);
		var post = server.Posts.Single(p => p.Id == id);
		Assert.Equal(group, post.Where);
		Assert.Equal(300, post.Size);
		var comment = facebook.postGroup("Nice", "Travel", id);
		Assert.Equal(id, server.Posts.Single(p => p.Id == comment).Where);
		// Group names are expected to match case-sensitively, so "travel" finds no group.
		Assert.Equal("", facebook.postGroup("Hello", "travel", null));
	}

	[Fact]
	public void SignOut()
	{
		var facebook = SignedIn();
		Assert.True(facebook.logout());
		Assert.False(facebook.isLoginStatus());
		// logout() is checked only on the client side. The token count is taken after it, and only
		// AccountLogut, run with Browser like login, must remove the token on the server.
		var tokens = server.Tokens.Count;
		facebook = SignedIn();
		Assert.Equal(tokens + 1, server.Tokens.Count);
		using (Browser.Start())
		{
			facebook.AccountLogut();
		}
		Assert.Equal(tokens, server.Tokens.Count);
		Assert.False(facebook.isLoginStatus());
	}
}
