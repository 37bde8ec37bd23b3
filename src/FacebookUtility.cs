/*
 * Wraps the Facebook Graph client for COM callers: an API key set through setAPIKey lets login
 * show a modal dialog, and a successful OAuth result stores the access token and resets the
 * privacy and group maps. getGroupList then adds the user's groups to those maps, and the group
 * posting methods resolve group names through them. Each posting method starts an asynchronous
 * request, and a PostCompleted handler writes the returned id and a status flag. The method spins
 * on that flag until the handler finishes, so the call blocks like a synchronous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Facebook;
using System.Dynamic;

namespace FacebookUtil
{
    /// <summary>
    /// AutoDual exposes the public members to COM clients through a dual interface, while
    /// browserNavigate opts out with its own ComVisible(false).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class FacebookUtility
    {
        /// <summary>
        /// These are positions in _postList, not codes: 0 selects the first entry added (EVERYONE),
        /// 1 ALL_FRIENDS, 2 SELF.
        /// </summary>
        public static int POST_ALL = 0;
        public static int POST_FRIEND = 1;
        public static int POST_ME = 2;

        /**
         * ---------------*
         * Private        *
         * ---------------*
         */
        private volatile int isTaskResult = TASK_FAILURE;
        private string _APIKey;
        private string _accessToken;

        /// <summary>
        /// Maps display labels to privacy values, and getGroupList appends group names with the
        /// value "GROUP" after the three visibility entries.
        /// </summary>
        private Dictionary<string,string> _postList;
        /// <summary>
        /// Maps group name to group id, and both getGroupName and postGroupImage read it.
        /// </summary>
        private Dictionary<string,string> _groupList;

        private static int TASK_NOTFINISH = 0;
        private static int TASK_SUCCESS = 1;
        private static int TASK_FAILURE = -1;

        public FacebookOAuthResult FacebookOAuthResult { get; private set; }

        public void setAPIKey(string APIKey)
        {
            _APIKey = APIKey;
        }

        /**
         * FacbookOAuthページへ
         */
        public void login()
        {
            // Without a key no dialog is shown and any existing token is left as it was.
            if (_APIKey == null)
            {
                return;
            }

            FacebookLoginDialog fbDialog = new FacebookLoginDialog(_APIKey);
            fbDialog.ShowDialog();

            // The dialog is modal, so its OAuth result can be read here, after it closes and
            // before Dispose.
            takeLoggedInAction(fbDialog);
            fbDialog.Dispose();
        }

        /**
         * ログイン中か確認する
         * @return
         */

        public bool isLoginStatus()
        {
            // Only the token matters: logout and AccountLogut make this false, and a successful
            // login makes it true.
            return (_accessToken != null);
        }

        /**
         * 所属グループリストを生成する
         * @return
         */
        public int getGroupList()
        {
            if (_accessToken == null)
            {
                // Before login the maps are also still null, so this early return comes before any
                // use of them.
                return -1;
            }

            try
            {
                var fb = new FacebookClient(_accessToken);
                var jsonGroup = (JsonObject)fb.Get("me/groups");
                var groupData = jsonGroup["data"] as JsonArray;

                for (var i=0; i<groupData.Count;i++)
                {
                    var groupItem = groupData [i] as JsonObject;
                    var name = groupItem ["name"] as String;
                    // A later group with a duplicate name overwrites the earlier one: two groups
                    // both named A leave a single entry.
                    _postList[name] = "GROUP";
                    _groupList[name] = groupItem ["id"] as String;
                }
                // The count includes entries from earlier calls, since the maps are reset only by
                // setAccessToken.
                return _groupList.Count;
            }
            catch (FacebookApiException e)
            {
                MessageBox.Show (e.Message);
                return -1;
            }

        }

        public String getGroupName(int index)
        {
            if (_groupList == null)
            {
                return null;
            }

            // Walks the keys in enumeration order, so index 0 gives the first key, and a negative
            // or too-large index returns null.
            int count = 0;
            foreach (string key in _groupList.Keys)
            {
                if (count == index)
                {
                    return key;
                }
                count++;
            }

            return null;
        }

        public bool logout()
        {
            // The maps are kept, and the next successful login replaces them.
            _accessToken = null;
            return true;
        }

        /**
         * アカウントのログインをクリアする
         * @return
         */

        public bool AccountLogut()
        {
            // The dialog gets both key and token, and the local token is cleared afterwards
            // whatever the dialog did, so this always returns true.
            FacebookLoginDialog fbDialog = new FacebookLoginDialog(_APIKey,_accessToken);
            fbDialog.ShowDialog();
            fbDialog.Dispose();
            logout();
            return true;
        }

        public String postWall(String postStr, int visibility, String postId)
        {
            // A null filePath means this posts either a comment, when postId is given, or a feed
            // entry.
            return postWallImage(postStr, null, visibility, postId);
        }

        /**
         * FBへの書き込み
         * @param postStr 書き込みテキスト
         * @return 書き込みID
         */
        public String postWallImage(String postStr,String filePath, int visibility, String postId)
        {
            // The empty string is returned when there is no token, the visibility is out of range,
            // or the request fails.
            String path = String.Empty;

            if (_accessToken == null)
            {
                return path;
            }

            if (visibility < POST_ALL || visibility > POST_ME)
            {
                return path;
            }

            FacebookClient fb = new FacebookClient(_accessToken);

            // Setting this before the request starts keeps the wait loop below from exiting until
            // the handler has run.
            isTaskResult = TASK_NOTFINISH;

            // The result id is worked out here from the endpoint used: the photo upload reads post_id,
            // and a comment or a feed post reads id.
            fb.PostCompleted += (o, e) =>
            {
                if (! e.Cancelled) 
                {
                    if (e.Error != null)
                    {
                        isTaskResult = TASK_FAILURE;
                        return;
                    }
                    else
                    {
                        if(postId != null) 
                        {
                            path = ((dynamic)e.GetResultData()).id;
                        }
                        else if(filePath != null && filePath != String.Empty) 
                        {
                            path = ((dynamic)e.GetResultData()).post_id;                           
                        }
                        else
                        {
                            path = ((dynamic)e.GetResultData()).id;
                        }
                    }

                }
                else
                {
                    isTaskResult = TASK_FAILURE;
                    return;
                }

                // Success is written only after path is assigned, so the wait loop returns the
                // filled-in id.
                isTaskResult = TASK_SUCCESS;
                return;
            };

            dynamic obj = new ExpandoObject();
            obj.message = postStr;

            // With visibility 1 this reads the second entry, ALL_FRIENDS, and sends it as privacy
            // { value = "ALL_FRIENDS" }.
            String key = _postList.ElementAt(visibility).Value;
            obj.privacy = new { value = key };

            // postId takes priority: with it, a comment is posted on that object and filePath is
            // ignored.
            if (postId != null) 
            {
                fb.PostAsync("/" + postId + "/comments", obj);
            }
            else if(filePath != null && filePath != String.Empty)
            {
                FacebookMediaObject fbmo = new FacebookMediaObject();

                // The content type is fixed as JPEG whatever the file's extension.
                fbmo.ContentType = "image/jpeg";
                fbmo.FileName = Path.GetFileName(filePath);

                // An exception from reading the file propagates out of the method before the wait
                // loop is reached.
                var imageData = File.ReadAllBytes(filePath);
                fbmo.SetValue(imageData);

                obj.source = fbmo;
                fb.PostAsync("me/photos", obj);
            }
            else
            {
                fb.PostAsync("me/feed",obj);
            }

            // Busy-waits on the calling thread until the handler sets success or failure.
            do
            {

            } while (isTaskResult == TASK_NOTFINISH);

            return path;
        }

        public String postGroup(String postStr, String groupName, String postId)
        {
            // Passes a null filePath, so this posts either a comment or a group feed entry.
            return postGroupImage(postStr,null,groupName,postId);
        }

        public String postGroupImage(String postStr, String filePath, String groupName, String postId)
        {
            String path = string.Empty;

            if (_accessToken == null)
            {
                return path;
            }

            FacebookClient fb = new FacebookClient(_accessToken);

            isTaskResult = TASK_NOTFINISH;

            fb.PostCompleted += (o, e) =>
            {
                if (! e.Cancelled) 
                {
                    if (e.Error != null)
                    {
                        isTaskResult = TASK_FAILURE;
                        return;
                    }
                    else
                    {
                        if(postId != null) 
                        {
                            path = ((dynamic)e.GetResultData()).id;
                        }
                        else if(filePath != null && filePath != String.Empty) 
                        {
                            path = ((dynamic)e.GetResultData()).post_id;                           
                        }
                        else
                        {
                            path = ((dynamic)e.GetResultData()).id;
                        }
                    }
                }
                else
                {
                    isTaskResult = TASK_FAILURE;
                    return;
                }

                isTaskResult = TASK_SUCCESS;
                return;
            };

            dynamic obj = new ExpandoObject();
            obj.message = postStr;

            String groupKey = "";
            // Group names resolve only after getGroupList has filled _groupList, and the lookup
            // here is by exact name.
            Boolean ret = _groupList.TryGetValue (groupName, out groupKey);

            if (ret)
            {
                if (postId != null)
                {
                    fb.PostAsync("/" + postId + "/comments",obj);
                }
                else if (filePath != null && filePath != String.Empty)
                {
                    FacebookMediaObject fbmo = new FacebookMediaObject();

                    fbmo.ContentType = "image/jpeg";
                    fbmo.FileName = Path.GetFileName(filePath);

                    var imageData = File.ReadAllBytes(filePath);
                    fbmo.SetValue(imageData);

                    obj.source = fbmo;
                    // groupKey holds the group id, so the request goes to that group's photos
                    // edge.
                    fb.PostAsync(groupKey + "/photos",obj);
                }
                else
                {
                    fb.PostAsync(groupKey + "/feed",obj);
                }
            }
            else
            {
                // With no request started the handler never runs, so setting failure here lets the
                // wait loop exit at once and return the empty path.
                isTaskResult = TASK_FAILURE;
            }

            do
            {
            } while (isTaskResult == TASK_NOTFINISH);

            return path;
        }

        private bool takeLoggedInAction(FacebookLoginDialog fbDialog)
        {
            var result = fbDialog.FacebookOAuthResult;
            // A null result means the dialog closed without producing an OAuth result, and the
            // token stays unchanged.
            if (result == null)
            {
                return false;
            }

            if (result.IsSuccess)
            {
                // Only a successful result stores the token, which also rebuilds the visibility
                // and group maps.
                setAccessToken(result.AccessToken);
                return true;
            }
            else
            {
                return false;
            }
        }

        /**
         * ビューのURLが、成功時のURLならリザルトを作成して返す
         * @param EventUri
         * @return
         */
        [ComVisible(false)]
        public FacebookOAuthResult browserNavigate(Uri EventUri)
        {
            FacebookOAuthResult result;
            // Returns a result only when the URI parses as an OAuth result, and null otherwise.
            if (FacebookOAuthResult.TryParse(EventUri, out result))
            {
                return result;
            }
            return null;
        }

        /**
         * アクセストークンを設定する
         * @param accessToken
         */

        private void setAccessToken(string accessToken)
        {
            _accessToken = accessToken;
            // Fresh maps on each login drop the groups of any earlier session, and the three
            // entries are added in the order that POST_ALL, POST_FRIEND and POST_ME index.
            _postList = new Dictionary<string,string>();
            _groupList = new Dictionary<string,string>();
            _postList.Add("全体公開", "EVERYONE");
            _postList.Add("すべての友達", "ALL_FRIENDS");
            _postList.Add("自分のみ", "SELF");
        }
        /**
         * アクセストークンを返す
         * @return
         */
        private string getAccessToken()
        {
            return _accessToken;
        }

        /**
         * ユーザー名を返す
         */
        public String getUserName()
        {
            FacebookClient fb = new FacebookClient(_accessToken);
            // Makes a synchronous /me request with the stored token and reads name from the
            // dynamic result.
            dynamic result = fb.Get("/me");

            return result.name;
        }
        /**
         * ユーザーIDを返す
         */
        public String getUserId()
        {
            FacebookClient fb = new FacebookClient(_accessToken);
            // Makes the same /me request as getUserName, but returns the id field.
            dynamic result = fb.Get("/me");

            return result.id;
        }
    }
}
