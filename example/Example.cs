// Calls FacebookUtil as a desktop program would: example.exe APPID PHOTOFILE
using System;
using FacebookUtil;

public static class Example
{
	/// <summary>
	/// WinForms' WebBrowser, which the sign-in dialog hosts, needs a single-threaded apartment.
	/// </summary>
	[STAThread]
	public static void Main(string[] args)
	{
		// Only Mono defines the Mono.Runtime type. There, Browser's timer must be running on this
		// thread before login() so that it can answer the sign-in dialog.
		if (Type.GetType("Mono.Runtime") != null)
		{
			Browser.Start();
		}
		var facebook = new FacebookUtility();
		facebook.setAPIKey(args[0]);
		facebook.login();
		if (!facebook.isLoginStatus())
		{
			Console.WriteLine("Not signed in.");
			return;
		}
		Console.WriteLine("User: " + facebook.getUserName() + " (" + facebook.getUserId() + ")");
		var count = facebook.getGroupList();
		for (var i = 0; i < count; i++)
		{
			Console.WriteLine("Group: " + facebook.getGroupName(i));
		}
		var postId = facebook.postWall("Hello, friends", FacebookUtility.POST_FRIEND, null);
		Console.WriteLine("Wall post: " + postId);
		Console.WriteLine("Wall photo: " + facebook.postWallImage("A photo", args[1], FacebookUtility.POST_FRIEND, null));
		// Passing the wall post's id as the last argument makes this a comment on that post rather
		// than a new post.
		Console.WriteLine("Comment: " + facebook.postWall("A comment", FacebookUtility.POST_FRIEND, postId));
		if (count > 0)
		{
			// Groups are addressed by name, here the first one listed.
			Console.WriteLine("Group post: " + facebook.postGroup("Hello, group", facebook.getGroupName(0), null));
			Console.WriteLine("Group photo: " + facebook.postGroupImage("A photo", args[1], facebook.getGroupName(0), null));
		}
		facebook.AccountLogut();
		Console.WriteLine("Signed out: " + !facebook.isLoginStatus());
	}
}
