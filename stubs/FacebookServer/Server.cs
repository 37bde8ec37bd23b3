// Stand-in for Facebook's servers, which can't be reached here: the sign-in and logout pages and the Graph API
// calls that FacebookUtil makes, all in memory. Run: mono FacebookServer.exe PREFIX USERNAME [GROUPNAME...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FacebookServer
{
	public class Post
	{
		public string Id, Where, Message, Privacy, FileName;
		public int Size;
	}

	public class Server
	{
		private static readonly Random random = new Random();

		public readonly string UserId = random.Next(100000, 999999).ToString();
		public readonly Dictionary<string, string> Groups = new Dictionary<string, string>();
		public readonly HashSet<string> Tokens = new HashSet<string>();
		public readonly List<Post> Posts = new List<Post>();
		private readonly HttpListener listener = new HttpListener();
		private string userName;

		public static void Main(string[] args)
		{
			Start(args[0], args[1], args.Skip(2).ToArray());
			Console.WriteLine("Listening on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public static Server Start(string prefix, string userName, params string[] groupNames)
		{
			var server = new Server { userName = userName };
			foreach (var name in groupNames)
			{
				server.Groups.Add(random.Next(100000, 999999).ToString(), name);
			}
			server.listener.Prefixes.Add(prefix);
			server.listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					server.Handle(server.listener.GetContext());
				}
			}) { IsBackground = true }.Start();
			return server;
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			var query = request.QueryString;
			var path = request.Url.AbsolutePath.Trim('/').Split('/');
			if (path[0] == "dialog")
			{
				// Any dialog request gets a fresh token at once, with none of the sign-in page,
				// consent step or client_id check that Facebook's OAuth dialog has.
				var token = Guid.NewGuid().ToString("N");
				Tokens.Add(token);
				response.Redirect(query["redirect_uri"] + "#access_token=" + token + "&expires_in=0");
				response.Close();
				return;
			}
			if (path[0] == "logout.php")
			{
				Tokens.Remove(query["access_token"]);
				response.Redirect(query["next"]);
				response.Close();
				return;
			}

			var form = new Dictionary<string, HttpContent>();
			if (request.HttpMethod == "POST")
			{
				var body = new StreamContent(request.InputStream);
				body.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
				foreach (var part in body.ReadAsMultipartAsync().Result.Contents)
				{
					form[part.Headers.ContentDisposition.Name.Trim('"')] = part;
				}
			}
			Func<string, string> value = name => form.ContainsKey(name) ? form[name].ReadAsStringAsync().Result : query[name];

			object answer = null;
			var error = "Unknown path or id: " + request.Url.AbsolutePath;
			var where = path[0] == "me" ? UserId : path[0];
			var kind = path.Length == 2 ? path[1] : "";
			// Tokens never expire here, despite expires_in; only logout.php removes one.
			if (!Tokens.Contains(value("access_token") ?? ""))
			{
				error = "Invalid OAuth access token.";
			}
			else if (request.HttpMethod == "GET" && path.Length == 1 && where == UserId)
			{
				answer = new { id = UserId, name = userName };
			}
			else if (request.HttpMethod == "GET" && where == UserId && kind == "groups")
			{
				answer = new { data = Groups.Select(group => new { id = group.Key, name = group.Value }) };
			}
			else if (request.HttpMethod == "POST" && (kind == "comments" ? Posts.Any(p => p.Id == where)
				: (where == UserId || Groups.ContainsKey(where)) && (kind == "feed" || kind == "photos")))
			{
				// Privacy is only recorded and never limits who can see the post.
				var post = new Post { Id = where + "_" + (Posts.Count + 1), Where = where, Message = value("message"), Privacy = value("privacy") };
				if (form.ContainsKey("source"))
				{
					post.FileName = form["source"].Headers.ContentDisposition.FileName.Trim('"');
					post.Size = form["source"].ReadAsByteArrayAsync().Result.Length;
				}
				Posts.Add(post);
				Console.WriteLine("Post " + post.Id + " to " + kind + " of " + where + " (" + post.Privacy + "): " + post.Message + " " + post.FileName + " " + post.Size);
				answer = kind == "photos" ? (object)new { id = Posts.Count.ToString(), post_id = post.Id } : new { id = post.Id };
			}

			if (answer == null)
			{
				response.StatusCode = 400;
				answer = new { error = new { message = error, type = "OAuthException" } };
			}
			var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
			response.ContentType = "application/json";
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}
	}
}
