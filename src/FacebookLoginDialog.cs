/*
 * Shows a fixed-size window with an embedded browser that, on load, opens either an OAuth login
 * URL built from an app id or a logout URL carrying an access token. Each finished navigation is
 * passed to facebookUtil.browserNavigate. A non-null result sets DialogResult to OK on success or
 * Abort otherwise, and logout mode sets OK after any navigation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Facebook;

namespace FacebookUtil
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDispatch)]
	internal class FacebookLoginDialog : Form
	{
        private const string permissions = "publish_stream,user_photos,offline_access,user_groups";

        private const string redirectURI = "https://www.facebook.com/";

        private IContainer components;

        private WebBrowser webBrowser1;

        private Uri _loginUrl;

        private bool isLogoutMode;

	    public FacebookOAuthResult FacebookOAuthResult { get; private set; }

        private FacebookUtility facebookUtil = new FacebookUtility();

		public FacebookLoginDialog(string appId)
		{
            _loginUrl = getLoginURL(appId);

            InitializeComponent();
		}

        public FacebookLoginDialog(string appId, string token)
        {
            var url = String.Format("https://www.facebook.com/logout.php?next={0}&access_token={1}", redirectURI, token);
            _loginUrl = new Uri(url);
            isLogoutMode = true;

            InitializeComponent();
        } 

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.webBrowser1 = new WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 18);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(1018, 452);
            this.webBrowser1.TabIndex = 1;
            this.webBrowser1.Navigated += new WebBrowserNavigatedEventHandler(this.webBrowser1_Navigated);
            // 
            // FacebookLoginDialog
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1018, 452);
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1024, 480);
            this.MinimumSize = new System.Drawing.Size(1024, 480);
            this.Name = "FacebookLoginDialog";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ログイン";
            this.Load += new EventHandler(this.FacebookLoginDialog_Load);
            this.ResumeLayout(false);
        }

        private void FacebookLoginDialog_Load(object sender, EventArgs e)
        {
            webBrowser1.Navigate(_loginUrl);
        }

        private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // The result is replaced on every navigation, so it reflects the most recent page,
            // including null for pages that give no result.
            FacebookOAuthResult = facebookUtil.browserNavigate(e.Url);

            if (FacebookOAuthResult != null)
            {
                DialogResult = FacebookOAuthResult.IsSuccess ? DialogResult.OK : DialogResult.Abort;
            }

            // In logout mode this runs after the check above, so any Abort set there is overridden
            // with OK.
            if (isLogoutMode)
            {
                DialogResult = DialogResult.OK;
            }
        }

    	private Uri getLoginURL(string appId)
    	{
			// An empty app id is rejected too, with the same exception type.
			if (string.IsNullOrEmpty(appId))
			{
				throw new ArgumentNullException("appId");
			}

			var oauth = new FacebookOAuthClient { AppId = appId };
			// A response_type of token asks for the token to be returned in the redirect URL
			// rather than a code to exchange.
			IDictionary<string, object> parameters = new Dictionary<string, object> { { "response_type", "token" } };
			if (!String.IsNullOrEmpty(permissions))
			{
				parameters["scope"] = permissions;
			}
			// Writes the field as well as returning it; the constructor then assigns the same
			// value again.
			_loginUrl = oauth.GetLoginUrl(parameters);

			return _loginUrl;
			
    	}
	}
}
