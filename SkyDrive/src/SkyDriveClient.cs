/*
 * Wraps the Live Connect client for sign-in, reading the root folder, listing a folder, creating a
 * folder and uploading a file, each as an asynchronous request whose outcome is reported through a
 * caller-supplied callback with an HTTP status. Authenticate must report OK first, because every
 * other operation uses the connection it creates. Each public method stores its callback in a
 * static field, attaches a private completion handler to the library's event and starts the
 * request. The handler detaches itself, turns the reply into plain values and invokes the stored
 * callback with OK or InternalServerError. The callback fields are static, so all instances share
 * them and a new call replaces the one stored for that operation.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Microsoft.Live;
using System.IO;

namespace SkyDrive
{
    /*
        Public class to manage SkyDrive related operations
     */
    public class SkyDriveClient
    {
        private static string _clientID = "YOUR_CLIENT_ID";
        private static string _redirectUri = "http://redirect.example/";
        /// <summary>
        /// Permissions requested at sign-in, passed unchanged to LoginAsync.
        /// </summary>
        private static string[] _scopes = new string[] { "wl.signin", "wl.skydrive_update", "wl.contacts_skydrive" };

        public delegate void AuthCompletedEventHandler(HttpStatusCode status);
        private static AuthCompletedEventHandler _authCompletedEventHandler;

        /// <summary>
        /// folderId is the value later passed to GetDirContents or CreateDirectory; folderUploadId
        /// carries the folder's upload_location.
        /// </summary>
        public delegate void GetRootDirEventHandler(String folderId, String folderUploadId, HttpStatusCode status);
        private static GetRootDirEventHandler _getRootDirEventHandler;

        /// <summary>
        /// The three subdirectory lists are parallel, so index i in each describes the same folder;
        /// on failure every list is null.
        /// </summary>
        public delegate void GetDirContentsEventHandler(String folderUploadId, List<string> subDirs, List<string> subDirsIds, List<string> subDirsUploadIds, List<string> files, HttpStatusCode status);
        private static GetDirContentsEventHandler _getDirContentsEventHandler;

        public delegate void CreateDirectoryEventHandler(HttpStatusCode status);
        private static CreateDirectoryEventHandler _createDirectoryEventHandler;

        public delegate void UploadFileEventHandler(HttpStatusCode status);
        private static UploadFileEventHandler _uploadFileEventHandler;

        private LiveAuthClient _authClient;
        /// <summary>
        /// Stays null until a connected session exists, which is what LoggedIn reports.
        /// </summary>
        private LiveConnectClient _client;

        public SkyDriveClient()
        {
            _authClient = new LiveAuthClient(_clientID, _redirectUri);
            _client = null;
        }

        public Boolean LoggedIn
        {
            get
            {
                return (_client != null);
            }
        }

        /// <summary>
        /// With an already connected session the callback runs synchronously, before this method
        /// returns; otherwise the result arrives later through SDLoginCompleted.
        /// </summary>
        public void Authenticate(AuthCompletedEventHandler authCompletedHandler)
        {
            _authCompletedEventHandler = authCompletedHandler;

            //Check if existing session is available already
            if (_authClient.Session != null && (_authClient.Session.Status == LiveConnectSessionStatus.Connected))
            {
                _client = new LiveConnectClient(_authClient.Session);

                _authCompletedEventHandler(HttpStatusCode.OK);
                return;
            }

            // SDLoginCompleted removes this subscription, so it runs once per login.
            _authClient.LoginCompleted += new EventHandler<LoginCompletedEventArgs>(SDLoginCompleted);
            _authClient.LoginAsync(_scopes);
        }

        public void GetRootDir(GetRootDirEventHandler getRootDirEventHandler)
        {
            _getRootDirEventHandler = getRootDirEventHandler;
            _client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(SDGetRootDirCompleted);
            // The "root" user state tags the reply so SDGetRootDirCompleted handles it and
            // SDGetDirContCompleted ignores it.
            _client.GetAsync("me/skydrive", "root");
        }

        public void GetDirContents(String dirId, GetDirContentsEventHandler getDirContentsEventHandler)
        {
            _getDirContentsEventHandler = getDirContentsEventHandler;
            _client.GetCompleted += new EventHandler<LiveOperationCompletedEventArgs>(SDGetDirContCompleted);
            // For a folder id X the request path is "X/files", and the "files" tag routes the
            // reply to SDGetDirContCompleted.
            _client.GetAsync(dirId + "/files", "files");
        }

        public void CreateDirectory(String parentDirId, String dirName, CreateDirectoryEventHandler createDirectoryEventHandler)
        {
            _createDirectoryEventHandler = createDirectoryEventHandler;
            _client.PostCompleted += new EventHandler<LiveOperationCompletedEventArgs>(SDCreateDirCompleted);
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("name", dirName);
            // Posting a body holding only the name to the parent's id creates the folder under it;
            // only the status reaches the callback.
            _client.PostAsync(parentDirId, dict);
        }

        public void UploadFile(string fileName, Stream fileStream, String destDirectoryId, String destDirectoryUploadId, UploadFileEventHandler uploadFileEventHandler)
        {
            _uploadFileEventHandler = uploadFileEventHandler;
            _client.UploadCompleted += new EventHandler<LiveOperationCompletedEventArgs>(SDUploadCompleted);
            // The stream is handed to the library; this class does not close it.
            _client.UploadAsync(destDirectoryId, fileName, fileStream);
        }

        private void SDLoginCompleted(object sender, LoginCompletedEventArgs e)
        {
            // Removing a newly built delegate works because delegates with the same target and
            // method compare equal.
            _authClient.LoginCompleted -= new EventHandler<LoginCompletedEventArgs>(SDLoginCompleted); //unsubscribe to unwanted events

            // Error is checked first, so Session is read only when the login reported no error.
            if (e.Error == null && e.Session.Status == LiveConnectSessionStatus.Connected)
            {
                _client = new LiveConnectClient(e.Session);

                _authCompletedEventHandler(HttpStatusCode.OK);
            }
            else
            {
                // Any failure, including a session that is not connected, is reported as
                // InternalServerError; the library's error detail is not passed on.
                _authCompletedEventHandler(HttpStatusCode.InternalServerError);
            }
        }

        private void SDGetRootDirCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            // A folder listing's reply, which shares the GetCompleted event, is left to its own handler.
            if (!"root".Equals(e.UserState))
                return;
            _client.GetCompleted -= new EventHandler<LiveOperationCompletedEventArgs>(SDGetRootDirCompleted); //unsubscribe to unwanted events

            if (e.Error == null)
            {
                String rootId, rootUploadLocation;
                try
                {
                    // A missing key or a value that is not a string throws, and the catch below
                    // turns that into a failure callback; the caller's own callback runs outside it.
                    IDictionary<string, object> result = e.Result;
                    rootId = (string)result["id"];
                    String rootName = (string)result["name"];
                    rootUploadLocation = (string)result["upload_location"];
                }
                catch (Exception)
                {
                    // Empty strings stand in for the id and upload location whenever the status is
                    // not OK.
                    _getRootDirEventHandler("", "", HttpStatusCode.InternalServerError);
                    return;
                }
                _getRootDirEventHandler(rootId, rootUploadLocation, HttpStatusCode.OK);
            }
            else
            {
                _getRootDirEventHandler("", "", HttpStatusCode.InternalServerError);
            }
        }

        private void SDGetDirContCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            // The root folder's reply, which shares the GetCompleted event, is left to its own handler.
            if (!"files".Equals(e.UserState))
                return;
            // Detaching here keeps a later GetRootDir result from also being handled as a folder
            // listing.
            _client.GetCompleted -= new EventHandler<LiveOperationCompletedEventArgs>(SDGetDirContCompleted); //unsubscribe to unwanted events

            if (e.Error == null)
            {
                List<String> files = new List<string>();
                List<String> subDirectories = new List<string>();
                List<String> subDirectoriesUploadIds = new List<String>();
                List<String> subDirectoriesIds = new List<String>();
                try
                {
                    IDictionary<string, object> result = e.Result;
                    // The reply must hold a list of dictionaries under "data"; any other shape
                    // throws an InvalidCastException or KeyNotFoundException, which the catch
                    // turns into a failure callback.
                    List<Object> dataArr = (List<Object>)result["data"];

                    for (int i = 0; i < dataArr.Count; i++)
                    {
                        Dictionary<String, Object> itemDictionary = (Dictionary<String, Object>)dataArr[i];
                        String type = (string)itemDictionary["type"];
                        // Folders and albums both count as subdirectories; e.g. items typed
                        // folder, photo, album give two subdirectories and one file.
                        if (type == "folder" || type == "album")
                        {
                            String subDirId = (string)itemDictionary["id"];
                            String subDirName = (string)itemDictionary["name"];
                            String subDirUploadLocation = (string)itemDictionary["upload_location"];
                            subDirectories.Add(subDirName);
                            subDirectoriesIds.Add(subDirId);
                            subDirectoriesUploadIds.Add(subDirUploadLocation);
                        }
                        else
                        {
                            String fileName = (string)itemDictionary["name"];
                            files.Add(fileName);
                        }
                    }
                }
                catch (Exception)
                {
                    // Lists are passed as null rather than partly filled, so a caller never sees a
                    // half-read listing.
                    _getDirContentsEventHandler("", null, null, null, null, HttpStatusCode.InternalServerError);
                    return;
                }

                _getDirContentsEventHandler("", subDirectories, subDirectoriesIds, subDirectoriesUploadIds, files, HttpStatusCode.OK);
            }
            else
            {
                _getDirContentsEventHandler("", null, null, null, null, HttpStatusCode.InternalServerError);
            }
        }

        private void SDCreateDirCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            // PostCompleted is used only by CreateDirectory, so no user-state check is needed
            // before handling the reply.
            _client.PostCompleted -= new EventHandler<LiveOperationCompletedEventArgs>(SDCreateDirCompleted); //unsubscribe to unwanted events

            if (e.Error == null)
            {
                _createDirectoryEventHandler(HttpStatusCode.OK);
            }
            else
            {
                _createDirectoryEventHandler(HttpStatusCode.InternalServerError);
            }
        }

        private void SDUploadCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            // Like PostCompleted, UploadCompleted has this as its only handler, so every reply is
            // treated as the upload's result.
            _client.UploadCompleted -= new EventHandler<LiveOperationCompletedEventArgs>(SDUploadCompleted); //unsubscribe to unwanted events

            if (e.Error == null)
            {
                _uploadFileEventHandler(HttpStatusCode.OK);
            }
            else
            {
                _uploadFileEventHandler(HttpStatusCode.InternalServerError);
            }
        }
    }
}
