/*
 * Gives the app's file-system abstraction over a remote document service through GDocClient:
 * login, account check, folder listing, folder creation, and document upload either as one PDF or
 * as one JPEG per page. Every operation is asynchronous. A public method stores the caller's
 * completion handler and request data in fields and starts a client call. The matching private
 * callback then either repeats that call or reports to the stored handler. Because the handlers,
 * the try counter and _uploadParameters are single fields, starting a second operation before the
 * first completes replaces the first one's state. Folder paths such as "/a/b" are mapped to
 * service ids learned from earlier listings, and unknown paths fall back to the root.
 */
using gdoclib;
using Rest;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows.Resources;

namespace PerfectScan
{
  public class GDocRequest : FileSystemAbstraction
  {
    // delegates
    public delegate void LoginCompletedHandler(bool result, string message);
    public delegate void AccountCompletedHandler(bool result, string message);    
    public delegate void UploadCompletedHandler(bool result, string message);

    // constants
    private const int _maxTryCount = 5;
    /// <summary>
    /// Settings key under which the auth token persists between runs; LogOut writes an empty string
    /// there.
    /// </summary>
    private const string _gdocAuthKey = "gdocAuthToken"; 

    private string                                    _authToken;
    private GDocClient                                _gdClient;
    /// <summary>
    /// Counts repeats of the current call. A repeat happens only while the count is below
    /// _maxTryCount, so one call runs at most six times: the first attempt plus five retries.
    /// </summary>
    private int                                       _currTryCount;
    /// <summary>
    /// Carries the current operation's inputs (credentials, path ids, upload stream and page index)
    /// so retry callbacks can reissue the identical call.
    /// </summary>
    private DropBoxUploadParameters                   _uploadParameters;
    /// <summary>
    /// Maps a slash path to its folder id for listing and creating. It is seeded with the root in
    /// the constructor and filled by OnDirContentsCompleted.
    /// </summary>
    private Dictionary<string, string>                _dictMap;
    /// <summary>
    /// Maps a slash path to the separate id used as an upload target. It is not seeded, so until
    /// "/" has been listed, uploads use "folder:root" here too.
    /// </summary>
    private Dictionary<string, string>                _uploadMap;
    private LoginCompletedHandler                     _loginCompletedHandler;
    private AccountCompletedHandler                   _accountCompletedHandler;
    private GetDirContentsCompletedHandler            _getDirContentsCompletedHandler;
    private CreateDirectoryCompletedHandler           _createDirectoryCompletedHandler;
    private UploadCompletedHandler                    _uploadCompletedHandler;
    /// <summary>
    /// Raised without a null check from LogIn, GetFolderContent, CreateFolder and the upload paths,
    /// so a subscriber must be attached before those are called.
    /// </summary>
    public event StatusUpdate                         _statusUpdate;

    public static GDocRequest CreateFromSettings()
    {
      IDictionary<string, object>       settings =
        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
      object                            savedTokenObj;
      GDocRequest                        request = new GDocRequest();

      request._authToken = "";
      request._gdClient = null;

      // Only a non-empty stored string restores a client, which makes LoggedIn true without
      // contacting the service. Anything else leaves the request logged out.
      if (settings.TryGetValue(GDocRequest._gdocAuthKey, out savedTokenObj) &&
        (savedTokenObj is string) && (savedTokenObj as string) != "")
      {
        request._authToken = (string)savedTokenObj;
        request._gdClient = new GDocClient(request._authToken);
      }
      else
        request._authToken = "";

      return request;
    }

    private GDocRequest()
    {
      _dictMap = new Dictionary<string, string>();
      _uploadMap = new Dictionary<string, string>();
      _dictMap.Add("/", "folder:root");
    }

    public bool LoggedIn
    {
      get
      {
        // Reflects only whether a client object exists, not whether the stored token is still
        // accepted by the service.
        return _gdClient != null;
      }
    }
    
    public override string GetStartFolderPath()
    {
      return "/";
    }

    public void LogIn(string       user,
                      string       pass,
                      LoginCompletedHandler loginCompletedHandler)
    {
      _loginCompletedHandler = loginCompletedHandler;
      _currTryCount = 0;

      // Credentials are kept in the parameter object so OnGDocAuthCompleted can re-authenticate
      // with them on each retry.
      _uploadParameters = new DropBoxUploadParameters();
      _uploadParameters.Username = user;
      _uploadParameters.Password = pass;

      String          statusMsg = "Logging in";

      _statusUpdate(statusMsg);

      GDocClient.Authenticate(user, pass, OnGDocAuthCompleted);
    }

    /// <summary>
    /// Clears the token in memory and writes the empty value to settings, so a later
    /// CreateFromSettings yields a logged-out request.
    /// </summary>
    public void LogOut()
    {
      ResetSettings();
      SaveSettings();
    }

    public void GetAccountInfo(AccountCompletedHandler accountCompletedHandler)
    {
      _accountCompletedHandler = accountCompletedHandler;
      _currTryCount = 0;

      // Requires a logged-in client; _gdClient is null otherwise. Unlike the other operations,
      // this one raises no status update.
      _gdClient.GetAccountInfo(OnGDocAccountGet);
    }

    public override void GetFolderContent(string     path,
                                         GetDirContentsCompletedHandler
                                         getDirContentsCompletedHandler)
    {
      string          id = "folder:root";
      
      // A path that has not appeared in a listing yet resolves to the root folder id.
      if (_dictMap.ContainsKey(path))
        id = _dictMap[path];

      _getDirContentsCompletedHandler = getDirContentsCompletedHandler;
      _currTryCount = 0;

      _uploadParameters = new DropBoxUploadParameters();
      _uploadParameters.DirContentsPath = path;
      _uploadParameters.DirContentsPathId = id;

      String          statusMsg = "Retreiving directory contents";

      _statusUpdate(statusMsg);

      // The resolved id is kept in _uploadParameters so OnDirContentsCompleted can repeat the
      // request for the same folder.
      _gdClient.GetDirContents(id, OnDirContentsCompleted);
    }

    public override void CreateFolder(string                    parentDirPath,
                                     string                    dirName,
                                     CreateDirectoryCompletedHandler
                                     createDirectoryCompletedHandler)
    {
      string          id = "folder:root";
      
      // As in GetFolderContent, an unlisted parent path targets the root.
      if (_dictMap.ContainsKey(parentDirPath))
        id = _dictMap[parentDirPath];

      _createDirectoryCompletedHandler = createDirectoryCompletedHandler;
      _currTryCount = 0;

      _uploadParameters = new DropBoxUploadParameters();
      _uploadParameters.CreateDirName = dirName;
      _uploadParameters.CreateDirParentPath = parentDirPath;
      _uploadParameters.CreateDirParentPathId = id;

      String          statusMsg = "Creating directory";

      _statusUpdate(statusMsg);

      _gdClient.CreateDirectory(_uploadParameters.CreateDirParentPathId,
                               dirName, OnCreateDirectoryCompleted);
    }

    /// <summary>
    /// Page data is read through uploadParams.DocManager. The stored upload handler is called once,
    /// with the final outcome.
    /// </summary>
    public void UploadDocument(DocumentManager                 docManager,
                              DropBoxUploadParameters         uploadParams,
                              UploadCompletedHandler          uploadCompletedHandler)
    {
      _uploadCompletedHandler = uploadCompletedHandler;
      _uploadParameters = uploadParams;
 
      // Two ids are resolved: the folder id from _dictMap and the upload target id from
      // _uploadMap. Each falls back to "folder:root" separately.
      _uploadParameters.UploadDirectoryId = "folder:root";
      if (_dictMap.ContainsKey(_uploadParameters.UploadDirectory))
        _uploadParameters.UploadDirectoryId =
          _dictMap[_uploadParameters.UploadDirectory];

      _uploadParameters.UploadDirectoryUploadId = "folder:root";
      if (_uploadMap.ContainsKey(_uploadParameters.UploadDirectory))
        _uploadParameters.UploadDirectoryUploadId =
          _uploadMap[_uploadParameters.UploadDirectory];

      if (uploadParams.ExportOptions.IsPdf == true)
        UploadPdf();
      else
        UploadJpegs();
    }

    private void ResetSettings()
    {
      _authToken = "";
      _gdClient = null;
    }

    private void SaveSettings()
    {
      System.IO.IsolatedStorage.IsolatedStorageSettings.
        ApplicationSettings[_gdocAuthKey] = _authToken;
    }

    private void UploadPdf()
    {
      _currTryCount = 0;

      // The whole PDF is built once before the first attempt, and every retry reuses that same
      // stream.
      _uploadParameters.PdfStream =
        Utils.PrintPdfFromJpegs(_uploadParameters.DocManager.GetDocName(),
                          _uploadParameters.DocManager.GetPageImages(),
                                 _uploadParameters.ExportOptions);

      String          statusMsg = "Uploading document";

      _statusUpdate(statusMsg);

      TryUploadPdf();
    }

    private void TryUploadPdf()
    {
      // Rewinds the stream because an earlier failed attempt may have read it partway.
      _uploadParameters.PdfStream.Seek(0, SeekOrigin.Begin);

      // Example: document "Invoice" uploads as "Invoice.pdf", after characters not allowed in file
      // names are transliterated.
      String        uploadFileName =
        Utils.TransliterateInvalidFileNameCharacters(_uploadParameters.DocManager.GetDocName() + ".pdf");

      _gdClient.UploadFile(uploadFileName, _uploadParameters.PdfStream,
                          _uploadParameters.UploadDirectoryId,
                          _uploadParameters.UploadDirectoryUploadId,
                          UploadPdfFileCompleted,
                          RestRequestDataPostMIME.MimeType.MIMEAPPLICATIONPDF);
    }

    private void UploadJpegs()
    {
      _currTryCount = 0;
      // Pages are uploaded one at a time, starting at index 0. UploadJpegFileCompleted advances
      // the index after each success.
      _uploadParameters.CurrentJpegIndex = 0;

      PrepareJpegStream();

      String        statusMsg =
        "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1).ToString() +
        " of " + _uploadParameters.DocManager.GetPageCount().ToString();

      _statusUpdate(statusMsg);

      TryUploadJpeg();
    }

    /// <summary>
    /// Prepares the current page's stream once per page; retries of that page reuse it through
    /// CurrentJpegStream.
    /// </summary>
    private void PrepareJpegStream()
    {
      MemoryStream    pageStream =
        _uploadParameters.DocManager.GetPageMemoryStream(_uploadParameters.CurrentJpegIndex);

      pageStream.Seek(0, SeekOrigin.Begin);

      Stream          uploadImageStream = pageStream;

      // Recompression happens only when the options change the image. For example, scale 0.5 with
      // quality 100 is recompressed, while scale 1.0 with quality 100 uploads the stored page
      // bytes unchanged.
      if (_uploadParameters.ExportOptions.ImageScalingFactor != 1.0d ||
        _uploadParameters.ExportOptions.JpegQuality != 100)
        Utils.RecompressImage(pageStream,
                              _uploadParameters.ExportOptions.ImageScalingFactor,
                              _uploadParameters.ExportOptions.JpegQuality,
                              out uploadImageStream);

      _uploadParameters.CurrentJpegStream = uploadImageStream;
    }
    
    private void TryUploadJpeg()
    {
      Stream        uploadImageStream = _uploadParameters.CurrentJpegStream;

      uploadImageStream.Seek(0, SeekOrigin.Begin);

      // The number is one-based: page index 0 of "Invoice" becomes "Invoice1.jpeg".
      String        uploadFileName =
        Utils.TransliterateInvalidFileNameCharacters(_uploadParameters.DocManager.GetDocName() +
                              (_uploadParameters.CurrentJpegIndex + 1).ToString() + ".jpeg");

      _gdClient.UploadFile(uploadFileName, uploadImageStream,
                          _uploadParameters.UploadDirectoryId,
                          _uploadParameters.UploadDirectoryUploadId,
                          UploadJpegFileCompleted,
                          RestRequestDataPostMIME.MimeType.MIMEIMAGEJPEG);
    }

    private void OnGDocAuthCompleted(string           authToken,
                                 HttpStatusCode     status)
    {
      // A successful token is stored in settings before the caller is notified, so
      // CreateFromSettings can restore the login on the next run.
      if (status == HttpStatusCode.OK)
      {
        _authToken = authToken;
        _gdClient = new GDocClient(_authToken);

        SaveSettings();

        _loginCompletedHandler(true, "");
      }
      else
      {
        // Failures re-authenticate with the credentials saved by LogIn until the counter reaches
        // five, and only then report failure.
        if (_currTryCount < _maxTryCount)
        {
          _currTryCount++;

          GDocClient.Authenticate(_uploadParameters.Username,
                                  _uploadParameters.Password,
                                  OnGDocAuthCompleted);
          return;
        }

        _loginCompletedHandler(false,
                              "Google documents authentication failed.\nError: " +
                              Utils.HttpStatusCode2String(status));
      }
    }

    private void OnGDocAccountGet(HttpStatusCode status)
    {
      if (status == HttpStatusCode.OK)
      {
        _accountCompletedHandler(true, "");
      }
      else
      {
        if (_currTryCount < _maxTryCount)
        {
          _currTryCount++;

          _gdClient.GetAccountInfo(OnGDocAccountGet);
          return;
        }

        _accountCompletedHandler(false,
                                 "Google documents account info get failed.\nError: " +
                                 Utils.HttpStatusCode2String(status));
      }
    }

    private void UploadPdfFileCompleted(HttpStatusCode status)
    {
      // On failure with retries left, the upload restarts from the beginning of the same PDF
      // stream; the return keeps the handler from being called early.
      if (status != HttpStatusCode.OK)
      {
        if (_currTryCount < _maxTryCount)
        {
          _currTryCount++;

          String          statusMsg =
            "Uploading document (retry " + _currTryCount.ToString() + " of " +
            _maxTryCount.ToString() + ")";

          _statusUpdate(statusMsg);

          TryUploadPdf();

          return;
        }
      }

      // State is cleared before the handler runs, so the handler may start a new operation without
      // it being overwritten afterwards.
      _uploadParameters = null;
      if (status != HttpStatusCode.OK)
        _uploadCompletedHandler(false,
                                "Google doc file upload failed.\nCheck your network connectivity and try again.\nError: " +
                                Utils.HttpStatusCode2String(status));
      else
        _uploadCompletedHandler(true, "");
    }

    /// <summary>
    /// The try count is reset for each page, so every page gets up to five retries.
    /// </summary>
    private void UploadJpegFileCompleted(HttpStatusCode status)
    {
      if (status != HttpStatusCode.OK)
      {
        if (_currTryCount < _maxTryCount)
        {
          _currTryCount++;

          String        statusMsg =
            "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1).ToString() +
            " of " + _uploadParameters.DocManager.GetPageCount().ToString() +
            " (retry " + _currTryCount.ToString() + " of " + _maxTryCount.ToString() + ")";

          _statusUpdate(statusMsg);

          TryUploadJpeg();

          return;
        }
      }

      // Reached either on success or once a failed page has used up its retries; in the failure
      // case, the remaining pages are never sent.
      if (status == HttpStatusCode.OK)
      {
        // Example with 3 pages: successes at indexes 0 and 1 advance the upload. At index 2 the
        // test 2 < 2 fails, so control falls through and reports success.
        if (_uploadParameters.CurrentJpegIndex < _uploadParameters.DocManager.GetPageCount() - 1)
        {
          _uploadParameters.CurrentJpegIndex++;
          // each page gets its own retries
          _currTryCount = 0;

          String        statusMsg =
            "Uploading page " + (_uploadParameters.CurrentJpegIndex + 1).ToString() +
            " of " + _uploadParameters.DocManager.GetPageCount().ToString();

          _statusUpdate(statusMsg);

          PrepareJpegStream();
          TryUploadJpeg();

          return;
        }
      }

      _uploadParameters = null;
      if (status != HttpStatusCode.OK)
        _uploadCompletedHandler(false,
                                "File upload failed.\nCheck your network connectivity and try again.\nError: " +
                                Utils.HttpStatusCode2String(status));
      else
        _uploadCompletedHandler(true, "");
    }

    private void OnDirContentsCompleted(string                 folderUploadId,
                                       List<string>           subDirs,
                                       List<string>           subDirsIds,
                                       List<string>           subDirUploadIds,
                                       List<string>           files,
                                       HttpStatusCode         status)
    {
      if (status == HttpStatusCode.OK)
      {
        // The root's upload id is known only from a listing of "/", and it is recorded just once,
        // from the first successful root listing.
        if (_uploadParameters.DirContentsPath == "/" &&
          _uploadMap.ContainsKey(_uploadParameters.DirContentsPath) == false)
          _uploadMap.Add(_uploadParameters.DirContentsPath, folderUploadId);

        for (int i = 0; i < subDirs.Count; i++)
        {
          // Child paths are built from the listed path: "/" plus "a" gives "/a", and "/a" plus "b"
          // gives "/a/b".
          string      path = _uploadParameters.DirContentsPath;
          if (_uploadParameters.DirContentsPath.EndsWith("/") == false)
            path = path + "/";
          path = path + subDirs[i];
          // Ids are overwritten on every listing, so the maps follow the latest listing. The three
          // lists are read by the same index, so they must align.
          if (_dictMap.ContainsKey(path) == false)
            _dictMap.Add(path, subDirsIds[i]);
          else
            _dictMap[path] = subDirsIds[i];
          if (_uploadMap.ContainsKey(path) == false)
            _uploadMap.Add(path, subDirUploadIds[i]);
          else
            _uploadMap[path] = subDirUploadIds[i];
        }

        _getDirContentsCompletedHandler(_uploadParameters.DirContentsPath,
                                       subDirs, files, true, "");
      }
      else
      {
        if (_currTryCount < _maxTryCount)
        {
          _currTryCount++;

          _gdClient.GetDirContents(_uploadParameters.DirContentsPathId, OnDirContentsCompleted);
          return;
        }

        // After the retries are used up, the handler gets whatever lists the last failed callback
        // supplied, together with a failure flag.
        _getDirContentsCompletedHandler(_uploadParameters.DirContentsPath,
                                 subDirs, files, false,
                                       "Google doc get folder content failed.\nError: " +
                                       Utils.HttpStatusCode2String(status));
      }
    }

    private void OnCreateDirectoryCompleted(HttpStatusCode status)
    {
      if (status == HttpStatusCode.OK)
      {
        // The maps are not updated here, so the new folder's id is known only after its parent is
        // listed again.
        _createDirectoryCompletedHandler(true, "");
      }
      else
      {
        if (_currTryCount < _maxTryCount)
        {
          _currTryCount++;

          _gdClient.CreateDirectory(_uploadParameters.CreateDirParentPathId,
                                   _uploadParameters.CreateDirName,
                                   OnCreateDirectoryCompleted);
          return;
        }

        _createDirectoryCompletedHandler(false,
                                        "Google doc create folder failed.\nError: " +
                                        Utils.HttpStatusCode2String(status));
      }
    }
  }
}
