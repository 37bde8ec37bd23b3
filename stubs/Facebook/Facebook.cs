// Stand-in for the Facebook C# SDK, which no registry here serves: only the members that FacebookUtil calls,
// talking HTTP to Facebook's addresses or, when FACEBOOK_URL is set (as http://127.0.0.1:8080), to that address.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace Facebook
{
	public class FacebookOAuthClient
	{
		public string AppId { get; set; }

		public Uri GetLoginUrl(IDictionary<string, object> parameters)
		{
			var www = FacebookClient.Address("https://www.facebook.com");
			var url = www + "/dialog/oauth?client_id=" + Uri.EscapeDataString(AppId)
				+ "&redirect_uri=" + Uri.EscapeDataString(www + "/connect/login_success.html");
			foreach (var parameter in parameters)
			{
				url += "&" + Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(parameter.Value.ToString());
			}
			return new Uri(url);
		}
	}

	public class FacebookOAuthResult
	{
		public bool IsSuccess { get; private set; }

		public string AccessToken { get; private set; }

		// A sign-in outcome carries access_token or error in the redirect's fragment or query.
		public static bool TryParse(Uri uri, out FacebookOAuthResult result)
		{
			var values = HttpUtility.ParseQueryString(uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#'));
			var token = values["access_token"];
			result = token != null || values["error"] != null ? new FacebookOAuthResult { AccessToken = token, IsSuccess = token != null } : null;
			return result != null;
		}
	}

	public class FacebookApiException : Exception
	{
		public FacebookApiException(string message) : base(message)
		{
		}
	}

	public class FacebookMediaObject
	{
		internal byte[] Value;

		public string ContentType { get; set; }

		public string FileName { get; set; }

		public void SetValue(byte[] value)
		{
			Value = value;
		}
	}

	public class FacebookApiEventArgs : AsyncCompletedEventArgs
	{
		private readonly object _result;

		public FacebookApiEventArgs(Exception error, object result) : base(error, false, null)
		{
			_result = result;
		}

		public object GetResultData()
		{
			return _result;
		}
	}

	public class JsonObject : DynamicObject
	{
		private readonly IDictionary<string, object> _values;

		public JsonObject(IDictionary<string, object> values)
		{
			_values = values;
		}

		/// <summary>
		/// A missing key gives null from this indexer, unlike the SDK's JsonObject, which throws
		/// KeyNotFoundException.
		/// </summary>
		public object this[string key]
		{
			get
			{
				object value;
				_values.TryGetValue(key, out value);
				return value;
			}
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			result = this[binder.Name];
			return true;
		}
	}

	public class JsonArray : List<object>
	{
		public JsonArray(IEnumerable<object> items) : base(items)
		{
		}
	}

	public class FacebookClient
	{
		private static readonly HttpClient http = new HttpClient();

		private readonly string _accessToken;

		public event EventHandler<FacebookApiEventArgs> PostCompleted;

		public FacebookClient(string accessToken)
		{
			_accessToken = accessToken;
		}

		internal static string Address(string facebook)
		{
			return (Environment.GetEnvironmentVariable("FACEBOOK_URL") ?? facebook).TrimEnd('/');
		}

		public object Get(string path)
		{
			return Send(HttpMethod.Get, path + (path.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(_accessToken ?? ""), null);
		}

		// Sends the parameters as multipart/form-data and raises PostCompleted on a thread-pool thread, since the
		// caller may be spinning on its own thread until the handler has run.
		public void PostAsync(string path, object parameters)
		{
			var content = new MultipartFormDataContent();
			var values = new Dictionary<string, object>((IDictionary<string, object>)parameters) { { "access_token", _accessToken } };
			foreach (var parameter in values)
			{
				var media = parameter.Value as FacebookMediaObject;
				if (media != null)
				{
					var file = new ByteArrayContent(media.Value);
					file.Headers.ContentType = new MediaTypeHeaderValue(media.ContentType);
					content.Add(file, parameter.Key, media.FileName);
				}
				else
				{
					content.Add(new StringContent(parameter.Value as string ?? new JavaScriptSerializer().Serialize(parameter.Value)), parameter.Key);
				}
			}

			Task.Run(() =>
			{
				object result = null;
				Exception error = null;
				try
				{
					result = Send(HttpMethod.Post, path, content);
				}
				catch (Exception e)
				{
					error = e;
				}
				PostCompleted?.Invoke(this, new FacebookApiEventArgs(error, result));
			});
		}

		private static object Send(HttpMethod method, string path, HttpContent content)
		{
			var request = new HttpRequestMessage(method, Address("https://graph.facebook.com") + "/" + path.TrimStart('/')) { Content = content };
			var text = Task.Run(async () => await (await http.SendAsync(request)).Content.ReadAsStringAsync()).GetAwaiter().GetResult();
			var result = ToJson(new JavaScriptSerializer().DeserializeObject(text));
			var error = (result as JsonObject)?["error"] as JsonObject;
			if (error != null)
			{
				// Every error object becomes a plain FacebookApiException here, whatever its type;
				// the SDK throws its FacebookOAuthException subclass for OAuthException errors.
				throw new FacebookApiException(error["message"] as string);
			}
			return result;
		}

		private static object ToJson(object value)
		{
			var values = value as IDictionary<string, object>;
			var items = value as object[];
			return values != null ? new JsonObject(values.ToDictionary(pair => pair.Key, pair => ToJson(pair.Value)))
				: items != null ? new JsonArray(items.Select(ToJson)) : value;
		}
	}
}
