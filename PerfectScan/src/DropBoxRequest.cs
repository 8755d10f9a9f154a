/*
 * Wraps a Dropbox client behind the FileSystemAbstraction calls: logging in, reading account info,
 * listing and creating folders, and uploading a document as one PDF or as one JPEG per page. Every
 * operation is asynchronous. A public method stores the caller's completion handler and the
 * request data in fields, resets the shared try counter and starts the client call. The matching
 * private callback repeats the same call on a non-OK status until retries run out, then reports to
 * the stored handler. Because handler, counter and _uploadParameters are single fields, starting a
 * second operation before the first reports replaces its state. Token, secret and the last upload
 * folder persist in isolated storage settings, and CreateFromSettings rebuilds a client from them.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;

using dropboxlib;

namespace PerfectScan
{
	public class  DropBoxRequest: FileSystemAbstraction
	{
		/// <summary>
		/// Number of retries after the first failed attempt: callbacks retry while _currTryCount
		/// &lt; 5, so one operation makes at most six attempts before its handler is told of
		/// failure.
		/// </summary>
		private const int _maxTryCount = 5;

		/// <summary>
		/// Shared by every instance: it is passed to each DropBoxClient that is built and to the
		/// static AuthenticateUser call, and GetConsumerContext exposes it.
		/// </summary>
		private static DropBoxAuthContext _consumerContext = new DropBoxAuthContext("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET");

		/// <summary>
		/// Keys under which SaveSettings stores, and CreateFromSettings reads, the token, secret
		/// and upload folder in IsolatedStorageSettings.ApplicationSettings.
		/// </summary>
		private const string _dropBoxTokenKey = "dropBoxToken";
		private const string _dropBoxSecretKey = "dropBoxSecret";
        private const string _dropBoxUploadPathKey = "dropBoxUploadPath";

		private string _dropBoxToken;			// we need to separate in-memory and permanently stored logins
		private string _dropBoxSecret;
        private string _dropBoxUploadPath;
        /// <summary>
        /// Non-null only once a token pair is known. LoggedIn tests it, and every folder, account
        /// and upload call goes through it, so those calls need a prior login or a restored
        /// session.
        /// </summary>
        private DropBoxClient _dbClient;

        /// <summary>
        /// Retry counter shared by all operations. Each entry point sets it to 0, and each callback
        /// increments it before repeating the request.
        /// </summary>
        private int _currTryCount;

        /// <summary>
        /// Holds what is needed to repeat the current request (credentials, folder path, new folder
        /// name and parent, or upload progress), because the retry callbacks receive only a status.
        /// </summary>
        private DropBoxUploadParameters _uploadParameters;

        /// <summary>
        /// Completion handlers of the operation in progress; starting that operation again replaces
        /// its handler.
        /// </summary>
        private LoginCompletedHandler _loginCompletedHandler;
        private AccountCompletedHandler _accountCompletedHandler;
        private GetDirContentsCompletedHandler _getDirContentsCompletedHandler;
        private CreateDirectoryCompletedHandler _createDirectoryCompletedHandler;
        private UploadCompletedHandler _uploadCompletedHandler;

        public event StatusUpdate _statusUpdate;

        public delegate void LoginCompletedHandler(bool result, string message);
        public delegate void AccountCompletedHandler(string name, bool result, string message);
        public delegate void UploadCompletedHandler(bool result, string message);

		/// <summary>
		/// Builds a logged-out instance with upload folder "/". Only when a stored token exists
		/// does it also read the secret and upload folder and create the client, so LoggedIn is
		/// true right away.
		/// </summary>
		public static DropBoxRequest CreateFromSettings()
		{
			IDictionary<string, Object> settings = IsolatedStorageSettings.ApplicationSettings;
			
			DropBoxRequest req = new DropBoxRequest();
			req._dropBoxToken = "";
			req._dropBoxSecret = "";
            req._dropBoxUploadPath = "/";
            req._dbClient = null;

			Object savedTokenObj;
			Object savedSecretObj;
			Object savedUploadPathObj;
			
			// An absent, non-string or empty token leaves the instance logged out, whatever secret
			// or path is stored.
			if (settings.TryGetValue(_dropBoxTokenKey, out savedTokenObj) && 
				savedTokenObj is string && (savedTokenObj as string) != ""
				)
			{
				if (!settings.TryGetValue(_dropBoxSecretKey, out savedSecretObj))
				{
					req._dropBoxSecret = "";
				}
                if (!settings.TryGetValue(_dropBoxUploadPathKey, out savedUploadPathObj))
                {
                    req._dropBoxUploadPath = "";
                }

				req._dropBoxToken = (String)savedTokenObj;
				req._dropBoxSecret = (String)savedSecretObj;
                req._dropBoxUploadPath = (String)savedUploadPathObj;

				req._dbClient = new DropBoxClient(req._dropBoxToken, req._dropBoxSecret, _consumerContext);
			}

			return req;
		}

        /// <summary>
        /// Private, so instances come only from CreateFromSettings, which fills every field.
        /// </summary>
        private DropBoxRequest()
        {
        }

        /// <summary>
        /// Clears only the in-memory login and leaves storage untouched; LogOut follows it with
        /// SaveSettings to persist the empty values.
        /// </summary>
        private void ResetSettings()
        {
            _dropBoxToken = "";
            _dropBoxSecret = "";
            _dropBoxUploadPath = "";
            _dbClient = null;
        }

        /// <summary>
        /// Writes the current in-memory values. It runs after a successful login, on logout and
        /// before each upload, so the chosen folder is remembered.
        /// </summary>
        private void SaveSettings()
        {
            IDictionary<string, Object> settings = IsolatedStorageSettings.ApplicationSettings;
            settings[_dropBoxTokenKey] = _dropBoxToken;
            settings[_dropBoxSecretKey] = _dropBoxSecret;
            settings[_dropBoxUploadPathKey] = _dropBoxUploadPath;
        }

        /// <summary>
        /// Folder a browser should open first: "/" right after login, otherwise the folder of the
        /// last upload.
        /// </summary>
        public override string GetStartFolderPath()
        {
            return _dropBoxUploadPath;
        }

        public static DropBoxAuthContext GetConsumerContext()
		{
			return _consumerContext;
		}
		
		/// <summary>
		/// Keeps user and password in a fresh parameter object because OnDropboxAuthCompleted
		/// resubmits them on each retry.
		/// </summary>
		public void LogIn(string user, string pass, LoginCompletedHandler loginCompletedHandler)
		{
            _loginCompletedHandler = loginCompletedHandler;
            _currTryCount = 0;
            _uploadParameters = new DropBoxUploadParameters();
			_uploadParameters.Username = user;
			_uploadParameters.Password = pass;

            string statusMsg = "Logging in";
            _statusUpdate(statusMsg);

            DropBoxClient.AuthenticateUser(user, pass, _consumerContext, OnDropboxAuthCompleted);
		}

        public void LogOut()
        {
            ResetSettings();
            SaveSettings();
        }

		/// <summary>
		/// Needs a logged-in client. The name and result arrive through OnDropboxAccountGet.
		/// </summary>
		public void GetAccountInfo(AccountCompletedHandler accountCompletedHandler)
		{
            _accountCompletedHandler = accountCompletedHandler;
            _currTryCount = 0;
            _dbClient.GetAccountInfo(OnDropboxAccountGet);
		}

		/// <summary>
		/// The path is stored so OnDirContentsCompleted can request the same folder again after a
		/// failure.
		/// </summary>
		public override void GetFolderContent(string path, GetDirContentsCompletedHandler getDirContentsCompletedHandler)
		{
            _getDirContentsCompletedHandler = getDirContentsCompletedHandler;
            _currTryCount = 0;
            _uploadParameters = new DropBoxUploadParameters();
            _uploadParameters.DirContentsPath = path;

            string statusMsg = "Retreiving directory contents";
            _statusUpdate(statusMsg);

			_dbClient.GetDirContents(path, OnDirContentsCompleted);
		}

		/// <summary>
		/// Parent path and name are stored so OnCreateDirectoryCompleted can repeat the same create
		/// request.
		/// </summary>
		public override void CreateFolder(string parentDirPath, string dirName, CreateDirectoryCompletedHandler createDirectoryCompletedHandler)
		{
            _createDirectoryCompletedHandler = createDirectoryCompletedHandler;
            _currTryCount = 0;
            _uploadParameters = new DropBoxUploadParameters();
            _uploadParameters.CreateDirName = dirName;
            _uploadParameters.CreateDirParentPath = parentDirPath;

            string statusMsg = "Creating directory";
            _statusUpdate(statusMsg);

            _dbClient.CreateDirectory(parentDirPath, dirName, OnCreateDirectoryCompleted);
		}

		/// <summary>
		/// Page source, target folder and export options all come from uploadParams. The folder is
		/// saved as the start folder before anything is sent, so it is remembered even if the
		/// upload fails. ExportOptions.IsPdf chooses one PDF file or one JPEG per page.
		/// </summary>
		public void UploadDocument(DocumentManager docManager, DropBoxUploadParameters uploadParams,
            UploadCompletedHandler uploadCompletedHandler)
		{
            _uploadCompletedHandler = uploadCompletedHandler;

            _uploadParameters = uploadParams;
            _dropBoxUploadPath = uploadParams.UploadDirectory;
            SaveSettings();

            if (uploadParams.ExportOptions.IsPdf)
            {
                UploadPdf();
            }
            else
            {
                UploadJpegs();
            }
		}

		public bool LoggedIn
		{
			get { return _dbClient != null; }
		}

        /// <summary>
        /// Renders all page images into a single PDF stream once; retries reuse this stream instead
        /// of rebuilding it.
        /// </summary>
        private void UploadPdf()
        {
            _currTryCount = 0;
            _uploadParameters.PdfStream = Utils.PrintPdfFromJpegs(_uploadParameters.DocManager.GetDocName(),
                _uploadParameters.DocManager.GetPageImages(), _uploadParameters.ExportOptions);

            string statusMsg = "Uploading document";
            _statusUpdate(statusMsg);

            TryUploadPdf();
        }

        private void TryUploadPdf()
        {
            // Rewinds the stream because a previous attempt may have read it to the end.
            _uploadParameters.PdfStream.Seek(0, SeekOrigin.Begin);                
            // The file is named after the document plus ".pdf", passed through
            // TransliterateInvalidFileNameCharacters, and goes directly into UploadDirectory.
            string fileName = Utils.TransliterateInvalidFileNameCharacters(_uploadParameters.DocManager.GetDocName() + ".pdf");
            _dbClient.UploadFile(fileName, 
                _uploadParameters.PdfStream, _uploadParameters.UploadDirectory, UploadPdfFileCompleted);
        }

        /// <summary>
        /// Starts at page index 0. UploadJpegFileCompleted advances the index after each successful
        /// page, so pages are sent strictly one after another.
        /// </summary>
        private void UploadJpegs()
        {
            _currTryCount = 0;

            _uploadParameters.CurrentJpegIndex = 0;
            PrepareJpegStream();

            string statusMsg = "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1).ToString() + 
                               " of " + _uploadParameters.DocManager.GetPageCount().ToString();
            _statusUpdate(statusMsg);

            TryUploadJpeg();
        }

        /// <summary>
        /// Builds the stream for the page at CurrentJpegIndex once per page, so retries of that
        /// page reuse it.
        /// </summary>
        private void PrepareJpegStream()
        {
            MemoryStream memStream = _uploadParameters.DocManager.GetPageMemoryStream
                (_uploadParameters.CurrentJpegIndex);
            memStream.Seek(0, SeekOrigin.Begin);

            Stream outStream = memStream;

            // Recompression runs only when scaling or quality differs from 1 and 100; otherwise
            // the page's stored bytes are sent unchanged. For example, scaling 0.5 with quality
            // 100 still recompresses.
            if (_uploadParameters.ExportOptions.ImageScalingFactor != 1 || 
                _uploadParameters.ExportOptions.JpegQuality != 100)
            {
                Utils.RecompressImage(memStream,
                    _uploadParameters.ExportOptions.ImageScalingFactor,
                    _uploadParameters.ExportOptions.JpegQuality,
                    out outStream);
            }

            _uploadParameters.CurrentJpegStream = outStream;
        }

        private void TryUploadJpeg()
        {
            Stream memStream = _uploadParameters.CurrentJpegStream;
            memStream.Seek(0, SeekOrigin.Begin);

            // Pages are numbered from 1 in the name: index 0 of document "Doc" gives "Doc1.jpg".
            string fileName = Utils.TransliterateInvalidFileNameCharacters(
                _uploadParameters.DocManager.GetDocName() + (_uploadParameters.CurrentJpegIndex + 1).ToString() + ".jpg");
            // Pages go into a subfolder named after the document: upload directory "/Scans"
            // becomes "/Scans/Doc", and "/" becomes "/Doc".
            string directory = _uploadParameters.UploadDirectory;
            if (!directory.EndsWith("/"))
            {
                directory += "/";
            }
            directory += _uploadParameters.DocManager.GetDocName();
            
            _dbClient.UploadFile(fileName, memStream, directory, 
                UploadJpegFileCompleted);
        }

        private void UploadPdfFileCompleted(HttpStatusCode status)
        {
            // A failure with retries left resends the rewound stream and returns early. On OK, or
            // once the count reaches five, control falls through to the final report.
            if (status != HttpStatusCode.OK)
            {
                if (_currTryCount < _maxTryCount)
                {
                    _currTryCount++;
                    string statusMsg = "Uploading document (retry " + _currTryCount.ToString() +
                                        " of " + _maxTryCount.ToString() + ")";                    
                    _statusUpdate(statusMsg);

                    TryUploadPdf();
                    return;
                }
            }

            // Cleared before notifying. The status is checked again because both success and
            // exhausted retries reach this point.
            _uploadParameters = null;

            if (status != HttpStatusCode.OK)
            {
                _uploadCompletedHandler(false, "Upload failed. Check you network connectivity and try again.\nError: "
                    + Utils.HttpStatusCode2String(status));
            }
            else
            {
                _uploadCompletedHandler(true, "");
            }
        }

        /// <summary>
        /// The retry count is reset for each page, so every page gets up to five retries.
        /// </summary>
        private void UploadJpegFileCompleted(HttpStatusCode status)
        {
            // A failed page is retried with its already prepared stream, up to five times.
            if (status != HttpStatusCode.OK)
            {
                if (_currTryCount < _maxTryCount)
                {
                    _currTryCount++;
                    string statusMsg = "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1).ToString() + " of "
                                        + _uploadParameters.DocManager.GetPageCount().ToString() + " (retry " + _currTryCount.ToString() + " of " + _maxTryCount.ToString() + ")";                    
                    _statusUpdate(statusMsg);

                    TryUploadJpeg();
                    return;
                }
            }
            else if (_uploadParameters.CurrentJpegIndex < _uploadParameters.DocManager.GetPageCount() - 1)
            {
                // After an OK page that is not the last, the index moves forward, that page's
                // stream is prepared and sent. With 3 pages, indices 0 and 1 continue, and an OK
                // for index 2 falls through to the final report.
                _uploadParameters.CurrentJpegIndex = _uploadParameters.CurrentJpegIndex + 1;
                // each page gets its own retries
                _currTryCount = 0;
                string statusMsg = "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1).ToString() 
                                   + " of " + _uploadParameters.DocManager.GetPageCount().ToString();
                _statusUpdate(statusMsg);

                PrepareJpegStream();
                TryUploadJpeg();
                return;
            }

            // Reached on success of the last page or when one page has used up its retries; the
            // remaining pages are then not sent.
            _uploadParameters = null;

            if (status != HttpStatusCode.OK)
            {
                _uploadCompletedHandler(false, "Upload failed. Check you network connectivity and try again.\nError: "
                    + Utils.HttpStatusCode2String(status));
            }
            else
            {
                _uploadCompletedHandler(true, "");
            }
        }

		/// <summary>
		/// On OK it stores the new token pair, resets the start folder to "/" and persists both
		/// before creating the client, so a later CreateFromSettings restores this login.
		/// </summary>
		private void OnDropboxAuthCompleted(string token, string secret, HttpStatusCode status)
		{
            if (status == HttpStatusCode.OK)
			{
				_dropBoxToken = token;
				_dropBoxSecret = secret;
                _dropBoxUploadPath = "/";
                SaveSettings();
				_dbClient = new DropBoxClient(_dropBoxToken, _dropBoxSecret, _consumerContext);
                _loginCompletedHandler(true, "");
			}
            else 
            {
                // Retries re-authenticate with the credentials kept in _uploadParameters. The
                // caller's handler hears nothing until success or the sixth failure.
                if (_currTryCount < _maxTryCount)
                {
                    _currTryCount++;
                    DropBoxClient.AuthenticateUser(_uploadParameters.Username, _uploadParameters.Password,
                        _consumerContext, OnDropboxAuthCompleted);
                }
                else
                {
                    _loginCompletedHandler(false, "Dropbox login failed.\nError: " + 
                        Utils.HttpStatusCode2String(status));
                }
			}
		}

		/// <summary>
		/// Same retry pattern as login, repeating GetAccountInfo on the existing client. After the
		/// last failure the handler gets an empty name.
		/// </summary>
		private void OnDropboxAccountGet(string name, HttpStatusCode status)
		{
            if (status == HttpStatusCode.OK)
			{
                _accountCompletedHandler(name, true, "");
			}
			else
			{
                if (_currTryCount < _maxTryCount)
                {
                    _currTryCount++;
                    _dbClient.GetAccountInfo(OnDropboxAccountGet);
                }
                else
                {
                    _accountCompletedHandler("", false, "Dropbox get account info failed.\nError: " +
                        Utils.HttpStatusCode2String(status));
                }
            }
		}

		/// <summary>
		/// After the last failure, the directory and lists from the final response are passed on
		/// with result false, so the handler should not rely on them.
		/// </summary>
		private void OnDirContentsCompleted(string dir, List<string> subDirs, List<string> files, HttpStatusCode status)
		{
            if (status == HttpStatusCode.OK)
			{
                _getDirContentsCompletedHandler(dir, subDirs, files, true, "");
			}
			else
			{
                if (_currTryCount < _maxTryCount)
                {
                    _currTryCount++;
                    _dbClient.GetDirContents(_uploadParameters.DirContentsPath, OnDirContentsCompleted);
                }
                else
                {
                    string errorMessage = "Dropbox get folder content failed.\nError: " +
                        Utils.HttpStatusCode2String(status);
                    _getDirContentsCompletedHandler(dir, subDirs, files, false, errorMessage);
                }
			}
		}

		/// <summary>
		/// Repeats the create call with the parent path and name saved by CreateFolder.
		/// </summary>
		private void OnCreateDirectoryCompleted(HttpStatusCode status)
		{
            if (status == HttpStatusCode.OK)
            {
                _createDirectoryCompletedHandler(true, "");
            }
            else
            {
                if (_currTryCount < _maxTryCount)
                {
                    _currTryCount++;
                    _dbClient.CreateDirectory(_uploadParameters.CreateDirParentPath, _uploadParameters.CreateDirName,
                        OnCreateDirectoryCompleted);
                }
                else
                {
                    string errorMessage = "Dropbox create folder failed.\nError: " +
                        Utils.HttpStatusCode2String(status);
                    _createDirectoryCompletedHandler(false, errorMessage);
                }
            }
		}
	}
}
