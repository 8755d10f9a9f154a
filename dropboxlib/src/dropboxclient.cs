using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.Serialization.Json;
using Rest;

namespace dropboxlib
{
    /// <summary>
    /// Wraps the storage REST calls. Every request is signed with the consumer pair first and the
    /// user pair second, and each result is delivered through a callback.
    /// </summary>
    public class DropBoxClient
    {
        /// <summary>
        /// The API and content servers' base addresses; another server can be set before a call.
        /// </summary>
        public static string ApiServer = "https://api.dropbox.com";
        public static string ContentServer = "https://api-content.dropbox.com";

        private static string _dbAccountUrl { get { return ApiServer + "/0/account/info"; } }
        private static string _dbAuthUrl { get { return ApiServer + "/0/token"; } }
        private static string _dbMetadataUrl { get { return ApiServer + "/0/metadata/dropbox"; } }
        private static string _dbCreateDirUrl { get { return ApiServer + "/0/fileops/create_folder"; } }
        private static string _dbUploadFileUrl { get { return ContentServer + "/0/files/dropbox"; } }


        // account callback delegate and completed event handler
        public delegate void AccountCompletedEventHandler(string name, HttpStatusCode status);
        // Each request hands its own completion handler on to its completion method, so requests
        // that overlap each report to their own caller.

        // auth callback delegate and completed event handler
        public delegate void AuthCompletedEventHandler(string token, string secret, HttpStatusCode status);

        // get dir contents callback delegate and completed event handler
        public delegate void GetDirContentsEventHandler(string dir, List<string> subDirs, List<string> files, HttpStatusCode status);

        // create directory callback delegate and completed event handler
        public delegate void CreateDirectoryEventHandler(HttpStatusCode status);

        // upload file callback delegate and completed event handler
        public delegate void UploadFileEventHandler(HttpStatusCode status);

        private RestRequest _restRequest;
        private DropBoxAuthContext _consumerContext;
        private DropBoxAuthContext _userContext;




        /// <summary>
        /// The user token and secret normally come from AuthenticateUser. The consumer context
        /// identifies the app.
        /// </summary>
        public DropBoxClient(string userToken, string userSecret, DropBoxAuthContext consumerContext)
        {
            _restRequest = new RestRequest();
            _userContext = new DropBoxAuthContext(userToken, userSecret);
            _consumerContext = consumerContext;
        }


        /// <summary>
        /// Static because no user token exists yet. Only the consumer token is sent here, not its
        /// secret, and the request is not OAuth-signed.
        /// </summary>
        public static void AuthenticateUser(string email, string password, DropBoxAuthContext consumerContext, AuthCompletedEventHandler authCompletedHandler)
        {
            // define get data and method
            RestRequestDataGet restRequestDataGet = new RestRequestDataGet(_dbAuthUrl);
            RestRequest.HttpMethod method = RestRequest.HttpMethod.Get;


            // add get parameters
            restRequestDataGet.AddGetParameter("email", email);
            restRequestDataGet.AddGetParameter("password", password);
            restRequestDataGet.AddGetParameter("oauth_consumer_key", consumerContext.Token);

            // send request
            RestRequest restRequest = new RestRequest();
            // A fresh RestRequest is used here because no client instance exists for this call.
            restRequest.SendAsyncRequest(restRequestDataGet, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { DbUserAuthCompleted(response, headers, status, authCompletedHandler); });
        }


        public void GetAccountInfo(AccountCompletedEventHandler accountCompletedEventHandler)
        {

            RestRequestDataGet restRequestDataGet = new RestRequestDataGet(_dbAccountUrl);
            RestRequest.HttpMethod method = RestRequest.HttpMethod.Get;


            // append authentication to get request
            // note: in signature, consumerToken & consumerSecret first then user token & user secret
            OAuth.SignRestRequest(restRequestDataGet, method, _consumerContext.Token, _consumerContext.Secret, _userContext.Token, _userContext.Secret, OAuth.SignatureTypes.HMACSHA1);


            _restRequest.SendAsyncRequest(restRequestDataGet, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { DbAccountInfoCompleted(response, headers, status, accountCompletedEventHandler); });
        }


        public void GetDirContents(string dirPath, GetDirContentsEventHandler getDirContentsEventHandler)
        {

            // build metadata url for dir
            string url = _dbMetadataUrl + OAuth.UrlEncodeNoPerc(Uri.EscapeDataString(dirPath));

            // The escaped path is appended straight onto the metadata URL, so dirPath should start
            // with "/" to form a separate path segment.
            RestRequestDataGet restRequestDataGet = new RestRequestDataGet(url);
            RestRequest.HttpMethod method = RestRequest.HttpMethod.Get;


            // append authentication to get request
            // note: in signature, consumerToken & consumerSecret first then user token & user secret
            OAuth.SignRestRequest(restRequestDataGet, method, _consumerContext.Token, _consumerContext.Secret, _userContext.Token, _userContext.Secret, OAuth.SignatureTypes.HMACSHA1);


            _restRequest.SendAsyncRequest(restRequestDataGet, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { DbGetDirContentsCompleted(response, headers, status, getDirContentsEventHandler); });
        }


        public void CreateDirectory(string parentDirPath, string dirName, CreateDirectoryEventHandler createDirectoryEventHandler)
        {

            // request data
            RestRequestDataGet restRequestDataGet = new RestRequestDataGet(_dbCreateDirUrl);
            restRequestDataGet.AddGetParameter("root", "dropbox");
            // A leading slash is forced on the result. For example, parent "" with name "Docs"
            // gives "/Docs", and parent "a" with name "b" gives "/a/b".
            string dirPath = parentDirPath + "/" + dirName;
            if (!dirPath.StartsWith("/"))
                dirPath = "/" + dirPath;
            // Parameters must be added before signing, because the OAuth signature covers them.
            restRequestDataGet.AddGetParameter("path", dirPath);

            RestRequest.HttpMethod method = RestRequest.HttpMethod.Get;


            // append authentication to get request
            // note: in signature, consumerToken & consumerSecret first then user token & user secret
            OAuth.SignRestRequest(restRequestDataGet, method, _consumerContext.Token, _consumerContext.Secret, _userContext.Token, _userContext.Secret, OAuth.SignatureTypes.HMACSHA1);


            _restRequest.SendAsyncRequest(restRequestDataGet, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { DbCreateFolderCompleted(response, headers, status, createDirectoryEventHandler); });
        }


        public void UploadFile(string fileName, Stream fileStream, string destDirectory, UploadFileEventHandler uploadFileEventHandler)
        {

            // build upload url
            string url = _dbUploadFileUrl + OAuth.UrlEncodeNoPerc(Uri.EscapeDataString(destDirectory));

            RestRequest.HttpMethod method = RestRequest.HttpMethod.Post;


            // assemble post with file
            RestRequestDataPostMPF restRequestDataPost = new RestRequestDataPostMPF(url);
            // The file name also goes in as a query parameter so that it is included in the signed
            // request.
            restRequestDataPost.AddGetParameter("file", fileName);


            // add file
            // read file stream
            byte[] readBuffer = new byte[fileStream.Length];
            // The whole stream is loaded into memory, sized by Length, so the stream must support
            // Length and be positioned at its start. A read may return fewer bytes than asked for.
            int readCount = 0, chunk;
            while (readCount < readBuffer.Length && (chunk = fileStream.Read(readBuffer, readCount, readBuffer.Length - readCount)) > 0)
                readCount += chunk;
            restRequestDataPost.AddFile("file", fileName, "application/octet-stream", readBuffer);


            // append authentication to get request
            // note: in signature, consumerToken & consumerSecret first then user token & user secret
            OAuth.SignRestRequest(restRequestDataPost, method, _consumerContext.Token, _consumerContext.Secret, _userContext.Token, _userContext.Secret, OAuth.SignatureTypes.HMACSHA1);


            // Signing happens after the file is attached. The request is sent only after it has
            // been fully assembled and signed.
            _restRequest.SendAsyncRequest(restRequestDataPost, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { DbOUploadFileCompleted(response, headers, status, uploadFileEventHandler); });
        }


        private void DbAccountInfoCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, AccountCompletedEventHandler accountCompletedEventHandler)
        {
            // Stays empty on any non-OK status. The callback still fires with the server's status
            // so the caller can tell failure apart.
            string displayName = "";    // user's display name

            // only parse result if we get a 200 / OK status
            if (status == HttpStatusCode.OK)
            {
                // convert response data from response text to a stream suitable for .net json code
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(response));
                DataContractJsonSerializer accountObject = new DataContractJsonSerializer(typeof(DropBoxJsonAccount));
                // Deserialization throws if the response body is not valid JSON for this contract.
                DropBoxJsonAccount jsonAccount = (DropBoxJsonAccount)accountObject.ReadObject(memoryStream);
                memoryStream.Close();


                displayName = jsonAccount.display_name;
            }


            // call callback delegate with values to main app
            accountCompletedEventHandler(displayName, status);
        }


        private static void DbUserAuthCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, AuthCompletedEventHandler authCompletedHandler)
        {
            // Both values stay empty unless the status is OK, so callers should check the status
            // before storing them.
            string token = "";
            string secret = "";

            // only parse result if we get a 200 / OK status
            if (status == HttpStatusCode.OK)
            {
                // convert response data from response text to a stream suitable for .net json code
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(response));
                DataContractJsonSerializer authObject = new DataContractJsonSerializer(typeof(DropBoxJsonAuth));
                DropBoxJsonAuth jsonAuth = (DropBoxJsonAuth)authObject.ReadObject(memoryStream);
                memoryStream.Close();


                token = jsonAuth.token;
                secret = jsonAuth.secret;
            }


            // call callback delegate with values to main app
            authCompletedHandler(token, secret, status);
        }


        private void DbGetDirContentsCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, GetDirContentsEventHandler getDirContentsEventHandler)
        {
            // On a non-OK status, the callback receives an empty dir name and empty, non-null
            // lists.
            string dir = "";                                // directory being listed
            List<string> subDirs = new List<string>();      // sub directories within dir
            List<string> files = new List<string>();        // files within dir

            // only parse result if we get a 200 / OK status
            if (status == HttpStatusCode.OK)
            {
                // convert response data from response text to a stream suitable for .net json code
                MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(response));
                DataContractJsonSerializer dirObject = new DataContractJsonSerializer(typeof(DropBoxJsonDir));
                DropBoxJsonDir jsonDir = (DropBoxJsonDir)dirObject.ReadObject(memoryStream);
                memoryStream.Close();


                // populate path & dirs / files to native values
                dir = jsonDir.path;
                // Assumes the response includes a contents array, since contents is dereferenced
                // without a check.
                for (int i = 0; i < jsonDir.contents.Count; i++)
                {
                    // check for a listed value that has the required data
                    if (jsonDir.contents[i] != null)
                    {
                        // Full paths are reported, not bare names. For example, "/a/b.txt" goes to
                        // the files list when is_dir is false.
                        if (jsonDir.contents[i].is_dir)
                            subDirs.Add(jsonDir.contents[i].path);
                        else
                            files.Add(jsonDir.contents[i].path);
                    }
                }
            }

            // call callback delegate with values to main app
            getDirContentsEventHandler(dir, subDirs, files, status);
        }


        private void DbCreateFolderCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, CreateDirectoryEventHandler createDirectoryEventHandler)
        {
            // The response body is ignored, so the caller learns only the HTTP status.
            createDirectoryEventHandler(status);
        }

        private void DbOUploadFileCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, UploadFileEventHandler uploadFileEventHandler)
        {
            // The response body is ignored, so success or failure is judged solely by the status.
            uploadFileEventHandler(status);
        }
    }
}
