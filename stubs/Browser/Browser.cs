// Stand-in for the browser's part on Mono, whose WebBrowser has no page engine: while a FacebookLoginDialog is
// open, it requests the address the dialog navigates to (Facebook's host replaced by FACEBOOK_URL) without
// following the redirect, and raises the dialog's Navigated event with the address it was sent on to.
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

public static class Browser
{
	private static readonly HashSet<Form> seen = new HashSet<Form>();

	// Start it on the thread that then calls login() or AccountLogut(); its ticks run in the dialog's loop.
	public static Timer Start()
	{
		var timer = new Timer { Interval = 50 };
		timer.Tick += (sender, e) =>
		{
			foreach (Form form in Application.OpenForms)
			{
				// A dialog once shown stays in OpenForms after it closes, so each is followed once, when it shows.
				if (form.GetType().Name != "FacebookLoginDialog" || !form.Visible || !seen.Add(form))
				{
					continue;
				}
				var url = Field(form, "_loginUrl").ToString();
				var server = Environment.GetEnvironmentVariable("FACEBOOK_URL");
				if (server != null && url.StartsWith("https://www.facebook.com"))
				{
					url = server.TrimEnd('/') + url.Substring("https://www.facebook.com".Length);
				}
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.AllowAutoRedirect = false;
				string location;
				using (var response = request.GetResponse())
				{
					location = response.Headers["Location"];
				}
				typeof(WebBrowser).GetMethod("OnNavigated", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(Field(form, "webBrowser1"), new object[] { new WebBrowserNavigatedEventArgs(new Uri(location)) });
				return;
			}
		};
		timer.Start();
		return timer;
	}

	private static object Field(Form form, string name)
	{
		return form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}
}
