/*
 * Exposes a SkyDrive account through FileSystemAbstraction by turning slash-separated paths into
 * the folder ids and upload locations the client needs. Those are kept in _folderDict, which
 * GetRootFolder fills with "/" and each folder listing extends with child paths. The expected
 * order is LogIn, then GetRootFolder, then listing, folder creation or upload on paths already
 * recorded. Every operation stores its completion handler and inputs in shared fields, so a new
 * call replaces the previous one. Apart from login, a failed request is retried with the stored
 * inputs. Uploads go page by page for JPEGs or as one PDF, and their results are posted through
 * the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;

namespace PerfectScan
{
    /// <summary>
    /// Holds what the server returned for one folder. The id is used to list the folder and create
    /// folders in it, the name is for display, and the upload location is passed with file uploads.
    /// </summary>
    class SkyDriveFolder
    {
        public SkyDriveFolder(string id, string name, string uploadLocation)
        {
            _id = id;
            _name = name;
            _uploadLocation = uploadLocation;
        }

        public string _id;
        public string _name;
        public string _uploadLocation;
    }

    public class SkyDriveRequest : FileSystemAbstraction
    {
        public static SkyDriveRequest Create()
        {
            return new SkyDriveRequest();
        }

        /// <summary>
        /// Paths handled here are rooted at "/", the key under which GetRootDirCompleted records
        /// the root.
        /// </summary>
        public override string GetStartFolderPath()
        {
            return "/";
        }

        public delegate void LoginCompletedHandler(bool result, string message);
        /// <summary>
        /// Creates a new client and starts authentication. The root folder is not fetched here, so
        /// GetRootFolder must follow a successful login before any path can be resolved.
        /// </summary>
        public void LogIn(LoginCompletedHandler loginCompletedHandler)
        {
            _loginCompletedHandler = loginCompletedHandler;
            _currTryCount = 0;
            _uploadParameters = new DropBoxUploadParameters();
            _statusUpdate("Logging in");
            _sdClient = new SkyDrive.SkyDriveClient();
            _sdClient.Authenticate(OnSkyDriveAuthCompleted);
        }

        public void LogOut()
        {
            _sdClient = null;
            // The next login, maybe as another account, fetches its own root.
            _folderDict.Clear();
        }

        public delegate void GetRootFolderCompletedHandler(bool result, string message);
        /// <summary>
        /// Records the root folder's id and upload location under "/", retrying on failure.
        /// LoggedIn stays false until this has succeeded.
        /// </summary>
        public void GetRootFolder(GetRootFolderCompletedHandler getRootFolderCompletedHandler)
        {
            _getRootFolderCompletedHandler = getRootFolderCompletedHandler;
            _currTryCount = 0;
            _sdClient.GetRootDir(GetRootDirCompleted);
        }

        /// <summary>
        /// An empty path is treated as "/". The folder id comes only from _folderDict, so the path
        /// must be the root or one recorded by an earlier listing of its parent.
        /// </summary>
        public override void GetFolderContent(string path, GetDirContentsCompletedHandler getDirContentsCompletedHandler)
        {
            if (path == "")
                path = "/";
            SkyDriveFolder folder = null;
            if (_folderDict.ContainsKey(path))
                folder = _folderDict[path];

            _getDirContentsCompletedHandler = getDirContentsCompletedHandler;
            _currTryCount = 0;
            _uploadParameters = new DropBoxUploadParameters();
            _uploadParameters.DirContentsPath = path;
            _uploadParameters.DirContentsPathId = folder._id;
            _statusUpdate("Retreiving directory contents");
            _sdClient.GetDirContents(_uploadParameters.DirContentsPathId, OnSkyDriveDirContentsCompleted);
        }

        /// <summary>
        /// Unlike GetFolderContent, parentDirPath is looked up exactly as given, with no mapping of
        /// "" to "/". The new folder is not added to _folderDict here; it becomes addressable once
        /// its parent is listed again.
        /// </summary>
        public override void CreateFolder(string parentDirPath, string dirName, CreateDirectoryCompletedHandler createDirectoryCompletedHandler)
        {
            SkyDriveFolder parentFolder = null;
            if (_folderDict.ContainsKey(parentDirPath))
                parentFolder = _folderDict[parentDirPath];

            _createDirectoryCompletedHandler = createDirectoryCompletedHandler;
            _currTryCount = 0;
            _uploadParameters = new DropBoxUploadParameters();
            _uploadParameters.CreateDirName = dirName;
            _uploadParameters.CreateDirParentPath = parentDirPath;
            _uploadParameters.CreateDirParentPathId = parentFolder._id;
            _statusUpdate("Creating directory");
            _sdClient.CreateDirectory(_uploadParameters.CreateDirParentPathId,
                dirName, OnSkyDriveCreateDirectoryCompleted);
        }

        public delegate void UploadCompletedHandler(bool result, string message);
        /// <summary>
        /// Resolves the target directory's id and upload location from _folderDict, then starts
        /// either one PDF upload or a page-by-page JPEG upload. The pages and export options are
        /// read later from uploadParams and its DocManager.
        /// </summary>
        public void UploadDocument(DocumentManager docManager, DropBoxUploadParameters uploadParams, UploadCompletedHandler uploadCompletedHandler)
        {
            _uploadCompletedHandler = uploadCompletedHandler;
            _uploadParameters = uploadParams;

            SkyDriveFolder folder = null;
            if (_folderDict.ContainsKey(_uploadParameters.UploadDirectory))
                folder = _folderDict[_uploadParameters.UploadDirectory];
            _uploadParameters.UploadDirectoryId = folder._id;
            _uploadParameters.UploadDirectoryUploadId = folder._uploadLocation;

            if (uploadParams.ExportOptions.IsPdf == true)
            {
                UploadPdf();
            }
            else
            {
                UploadJpegs();
            }
        }

        public event PerfectScan.FileSystemAbstraction.StatusUpdate _statusUpdate;

        /// <summary>
        /// Counts retries after the first attempt. Each failure while _currTryCount is below 5
        /// increments it and tries again, so counts 0 to 4 retry, the failure seen at count 5 is
        /// reported, and one operation makes at most six attempts.
        /// </summary>
        private const int _maxTryCount = 5;
        /// <summary>
        /// True only after a client exists, reports itself logged in, and at least the root folder
        /// has been recorded.
        /// </summary>
        public bool LoggedIn
        {
            get { return _sdClient != null && _sdClient.LoggedIn && _folderDict.Count > 0; }
        }

        private SkyDriveRequest()
        {
            _sdClient = null;
            _folderDict = new Dictionary<string, SkyDriveFolder>();
        }

        // Login process.
        private void OnSkyDriveAuthCompleted(System.Net.HttpStatusCode status)
        {
            // Authentication is tried once; any status other than OK is reported along with its
            // text.
            if (status == HttpStatusCode.OK)
            {
                _loginCompletedHandler(true, "");
            }
            else
            {
                _loginCompletedHandler(false, "Sky Drive authentication failed.\nError: " + Utils.HttpStatusCode2String(status));
            }
        }
        private void GetRootDirCompleted(string folderId, string folderUploadId, HttpStatusCode status)
        {
            if (status == HttpStatusCode.OK)
            {
                // A root already recorded is kept, so a repeated call does not replace its id.
                if (!_folderDict.ContainsKey("/"))
                {
                    _folderDict.Add("/", new SkyDriveFolder(folderId,
                        "/", folderUploadId));
                }
                _getRootFolderCompletedHandler(true, "");
            }
            else if (_currTryCount < _maxTryCount)
            {
                _currTryCount++;
                _sdClient.GetRootDir(GetRootDirCompleted);
            }
            else
            {
                _getRootFolderCompletedHandler(false, "Sky drive auth failed.\nError: " + Utils.HttpStatusCode2String(status));
            }
        }

        // Get child list
        private void OnSkyDriveDirContentsCompleted(string folderUploadId, List<string> subDirs,
            List<string> subDirsIds, List<string> subDirUploadIds, List<string> files, HttpStatusCode status)
        {
            if (status == HttpStatusCode.OK)
            {
                // Builds child paths by joining with a single slash: listing "/" with child "Docs"
                // gives "/Docs", and listing "/Docs" with child "Scans" gives "/Docs/Scans". A
                // path seen before gets its entry replaced with the newly returned ids.
                for (int i = 0; i < subDirs.Count; ++i)
                {
                    string path = _uploadParameters.DirContentsPath;
                    if (!_uploadParameters.DirContentsPath.EndsWith("/"))
                        path += "/";
                    path += subDirs[i];

                    if (!_folderDict.ContainsKey(path))
                    {
                        _folderDict.Add(path, new SkyDriveFolder(subDirsIds[i], subDirs[i], subDirUploadIds[i]));
                    }
                    else
                    {
                        _folderDict[path] = new SkyDriveFolder(subDirsIds[i], subDirs[i], subDirUploadIds[i]);
                    }
                }
                // The handler receives the path as requested, not the one after "" was changed to
                // "/" or anything else.
                _getDirContentsCompletedHandler(_uploadParameters.DirContentsPath, subDirs, files, true, "");          
            }
            else if (_currTryCount < _maxTryCount)
            {
                _currTryCount++;
                _sdClient.GetDirContents(_uploadParameters.DirContentsPathId, OnSkyDriveDirContentsCompleted);
            }
            else
            {
                _getDirContentsCompletedHandler(_uploadParameters.DirContentsPath, subDirs, files, false, 
                    "Sky Drive get folder content failed.\nError: " + Utils.HttpStatusCode2String(status));
            }
        }

        // Create directory
        private void OnSkyDriveCreateDirectoryCompleted(HttpStatusCode status)
        {
            if (status == HttpStatusCode.OK)
            {
                _createDirectoryCompletedHandler(true, "");
            }
            else if (_currTryCount < _maxTryCount)
            {
                _currTryCount++;
                _sdClient.CreateDirectory(_uploadParameters.CreateDirParentPathId,
                    _uploadParameters.CreateDirName, OnSkyDriveCreateDirectoryCompleted);
            }
            else
            {
                _createDirectoryCompletedHandler(false, "Sky drive create folder failed.\nError: " + Utils.HttpStatusCode2String(status));
            }
        }

        // Upload PDF
        private void UploadPdf()
        {
            // try 5 times
            _currTryCount = 0;
            
            // The PDF is built once from all page images, and every retry sends this same stream.
            _uploadParameters.PdfStream = Utils.PrintPdfFromJpegs(_uploadParameters.DocManager.GetDocName(),
                _uploadParameters.DocManager.GetPageImages(), _uploadParameters.ExportOptions);

            _statusUpdate("Uploading document");
            TryUploadPdf();
        }

        private void TryUploadPdf()
        {
            // Rewinding before each attempt makes a retry send the whole file rather than only
            // what a failed attempt left unread.
            _uploadParameters.PdfStream.Seek(0, SeekOrigin.Begin);
            _sdClient.UploadFile(Utils.TransliterateInvalidFileNameCharacters(_uploadParameters.DocManager.GetDocName() + ".pdf"),
                _uploadParameters.PdfStream, _uploadParameters.UploadDirectoryId, _uploadParameters.UploadDirectoryUploadId,
                  UploadPdfFileCompleted);
        }
        
        // Upload Jpegs
        private void UploadJpegs()
        {
            // try 5 times
            _currTryCount = 0;
            // upload first page
            _uploadParameters.CurrentJpegIndex = 0;
            // first stream
            PrepareJpegStream();

            _statusUpdate("Uploading page " + (_uploadParameters.CurrentJpegIndex + 1) + " of " + _uploadParameters.DocManager.GetPageCount());
            TryUploadJpeg();
        }

        private void PrepareJpegStream()
        {
            System.IO.MemoryStream imgStream = _uploadParameters.DocManager.GetPageMemoryStream(_uploadParameters.CurrentJpegIndex);
            imgStream.Seek(0, SeekOrigin.Begin);
            Stream stream = imgStream;
            // Recompresses only when scaling or quality differ from 1.0 and 100. For example,
            // factor 0.5 with quality 100 is recompressed, while 1.0 with 100 uploads the stored
            // page stream as it is.
            if (_uploadParameters.ExportOptions.ImageScalingFactor != 1.0 || _uploadParameters.ExportOptions.JpegQuality != 100)
            {
                Utils.RecompressImage(imgStream, _uploadParameters.ExportOptions.ImageScalingFactor,
                    _uploadParameters.ExportOptions.JpegQuality, out stream);
            }
            _uploadParameters.CurrentJpegStream = stream;
        }
        private void TryUploadJpeg()
        {
            Stream jpegStream = _uploadParameters.CurrentJpegStream;
            jpegStream.Seek(0, SeekOrigin.Begin);
            // Names each file after the document plus a 1-based page number: a document "Receipt"
            // at index 0 gives "Receipt1.jpeg" before invalid characters are transliterated.
            _sdClient.UploadFile(Utils.TransliterateInvalidFileNameCharacters(_uploadParameters.DocManager.GetDocName() + (_uploadParameters.CurrentJpegIndex + 1) + ".jpeg"),
                jpegStream, _uploadParameters.UploadDirectoryId, _uploadParameters.UploadDirectoryUploadId,
                    UploadJpegFileCompleted);
        }

        private void UploadPdfFileCompleted(HttpStatusCode status)
        {
            // Retries while attempts remain. Otherwise this is the final outcome, success or
            // failure, and the operation ends.
            if (status != HttpStatusCode.OK && _currTryCount < _maxTryCount)
            {
                _currTryCount++;
                string statusStr = "Uploading document (retry " + _currTryCount + " of " + _maxTryCount + ")";
                // Status text and completion results are queued on the dispatcher, so the handlers
                // run later on its thread instead of inside this callback.
                Deployment.Current.Dispatcher.BeginInvoke(_statusUpdate, statusStr);
                TryUploadPdf();
            }
            else
            {
                // The operation's inputs are dropped once its outcome is known, so nothing is left
                // for a later retry to reuse.
                _uploadParameters = null;
                if (status != HttpStatusCode.OK)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(_uploadCompletedHandler, false,
                        "Sky Drive file upload failed.\nCheck your network connectivity and try again.\nError: " + Utils.HttpStatusCode2String(status));
                }
                else
                {                    
                    Deployment.Current.Dispatcher.BeginInvoke(_uploadCompletedHandler, true, "");
                }
            }
        }

        private void UploadJpegFileCompleted(HttpStatusCode status)
        {
            // A failed page retries with the same index. A successful page that is not the last
            // moves on with a fresh retry count. Anything else (the last page done, or retries
            // used up) ends the upload.
            if (status != HttpStatusCode.OK && _currTryCount < _maxTryCount)
            {
                _currTryCount++;
                string statusStr = "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1) + " of " + _uploadParameters.DocManager.GetPageCount() + " (retry " + _currTryCount + " of " + _maxTryCount + ")";
                Deployment.Current.Dispatcher.BeginInvoke(_statusUpdate, statusStr);
                TryUploadJpeg();
            }
            else if (status == HttpStatusCode.OK && _uploadParameters.CurrentJpegIndex < _uploadParameters.DocManager.GetPageCount() - 1)
            {
                _uploadParameters.CurrentJpegIndex++;
                // each page gets its own retries
                _currTryCount = 0;
                string postStatusStr = "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1) + " of " + _uploadParameters.DocManager.GetPageCount();
                Deployment.Current.Dispatcher.BeginInvoke(_statusUpdate, postStatusStr);
                PrepareJpegStream();
                TryUploadJpeg();
            }
            else
            {
                _uploadParameters = null;
                if (status != HttpStatusCode.OK)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(_uploadCompletedHandler, false,
                        "File upload failed.\nCheck your network connectivity and try again.\nError: " + Utils.HttpStatusCode2String(status));
                }
                else
                {
                 
                    Deployment.Current.Dispatcher.BeginInvoke(_uploadCompletedHandler, true, "");
                }
            }            
        }

        private SkyDrive.SkyDriveClient _sdClient;
        /// <summary>
        /// Shared by every operation: reset to 0 when an operation starts and when a JPEG upload
        /// moves to its next page.
        /// </summary>
        private int _currTryCount;
        /// <summary>
        /// Inputs of the operation in progress, which retries read again. Starting another
        /// operation replaces them.
        /// </summary>
        private DropBoxUploadParameters _uploadParameters;

        /// <summary>
        /// Maps slash-separated paths to server folders. It is filled by root and listing results
        /// and emptied on LogOut.
        /// </summary>
        private Dictionary<string, SkyDriveFolder> _folderDict;

        LoginCompletedHandler _loginCompletedHandler;
        private GetRootFolderCompletedHandler _getRootFolderCompletedHandler;
        private GetDirContentsCompletedHandler _getDirContentsCompletedHandler;
        private CreateDirectoryCompletedHandler _createDirectoryCompletedHandler;
        private UploadCompletedHandler _uploadCompletedHandler;

       }
}
