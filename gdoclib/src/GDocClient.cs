/*
 * Wraps a documents web service's HTTP API: a static sign-in that yields an auth token, then
 * per-instance calls that read account metadata, list a folder, create a folder and upload a file.
 * Every request is sent asynchronously through RestRequest. Its completion method parses the reply
 * and reports to a caller-supplied handler, mostly with just an HTTP status. Uploads are
 * resumable: UploadFile asks for an upload session, then the returned location drives a loop of
 * PUTs, each sending the next chunk of an in-memory copy of the file, until the server stops
 * returning a Range header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Rest;

namespace gdoclib
{
    /// <summary>
    /// Each instance holds one auth token, which it sends in an Authorization header on every
    /// request it makes. Get the token from Authenticate before constructing an instance.
    /// </summary>
    public class GDocClient
    {
        /// <summary>
        /// The sign-in and documents servers' base addresses; another server can be set before a
        /// call.
        /// </summary>
        public static string AccountsServer = "https://www.google.com";
        public static string DocsServer = "https://docs.google.com";

        /// <summary>
        /// The endpoint URLs are rebuilt from the server fields on each read, so a server changed
        /// before a call is used by that call.
        /// </summary>
        private static string _gdAuthUrl { get { return AccountsServer + "/accounts/ClientLogin"; } }
        /// <summary>
        /// Folder calls append a folder id and "/contents" to this feed URL.
        /// </summary>
        private static string _gdUrl { get { return DocsServer + "/feeds/default/private/full/"; } }
        private static string _gdAccountUrl { get { return DocsServer + "/feeds/metadata/default"; } }
        /// <summary>
        /// If each PUT carries this many bytes, a 2,000,000-byte file takes four PUTs, and the last
        /// one carries 427,136 bytes.
        /// </summary>
        private static int _preferredChunkSize = 524288; //512KB

        /// <summary>
        /// authToken is empty unless status is OK. An OK reply with no Auth line reaches the
        /// handler as InternalServerError.
        /// </summary>
        public delegate void AuthCompletedEventHandler(string authToken, HttpStatusCode status);
        public delegate void AccountCompletedEventHandler(HttpStatusCode status);
        /// <summary>
        /// The three subDirs lists run in parallel, so index i of each describes the same folder.
        /// folderUploadId is the listed folder's own upload link, which UploadFile takes as
        /// destDirectoryUploadId.
        /// </summary>
        public delegate void GetDirContentsEventHandler(string folderUploadId, List<string> subDirs, List<string> subDirsIds, List<string> subDirsUploadIds, List<string> files, HttpStatusCode status);
        public delegate void CreateDirectoryEventHandler(HttpStatusCode status);
        public delegate void UploadFileEventHandler(HttpStatusCode status);

        /// <summary>
        /// Each request hands its own completion handler on to its completion method, so requests
        /// that overlap each report to their own caller. The upload's handler belongs to the
        /// instance, like the rest of the upload's state.
        /// </summary>
        private UploadFileEventHandler _uploadFileEventHandler;

        private string _authToken;
        /// <summary>
        /// Full copy of the file being uploaded. Each chunk request is built from it, starting
        /// after _lastByteSent.
        /// </summary>
        private byte[] _uploadBytes;
        private RestRequestDataPostMIME.MimeType _uploadMimeType;
        /// <summary>
        /// Index of the last byte the server has confirmed. It is -1 before the first chunk.
        /// </summary>
        private int _lastByteSent;
        /// <summary>
        /// Session URL taken from the upload request's location header; every chunk PUT is sent to
        /// it.
        /// </summary>
        private string _location;

        public GDocClient(string authToken)
        {
            // The token is the one Authenticate passes to its handler. It is sent unchanged after
            // "GoogleLogin auth=" in each request.
            _authToken = authToken;
        }

        /// <summary>
        /// Authenticate .
        /// </summary>
        public static void Authenticate(string email, string password, AuthCompletedEventHandler authCompletedHandler)
        {
            // Posts the credentials as form fields to the sign-in endpoint. GDUserAuthCompleted
            // parses the reply and hands the token to authCompletedHandler.
            var method = RestRequest.HttpMethod.Post;
            var data = new RestRequestDataPostUrl(_gdAuthUrl);
            data.AddPostParameter("accountType", "HOSTED_OR_GOOGLE");
            data.AddPostParameter("Email", email);
            data.AddPostParameter("Passwd", password);
            data.AddPostParameter("service", "writely");
            data.AddPostParameter("source", "examplecompany-perfectscan-1.2");

            var restRequest = new RestRequest();
            restRequest.SendAsyncRequest(data, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { GDUserAuthCompleted(response, headers, status, authCompletedHandler); });
        }

        /// <summary>
        /// Get Account info.
        /// </summary>
        public void GetAccountInfo(AccountCompletedEventHandler accountCompletedEventHandler)
        {
            // Only this request's status reaches the caller, because GdAccountInfoCompleted
            // ignores the body.
            var method = RestRequest.HttpMethod.Get;
            var data = new RestRequestDataGet(_gdAccountUrl);
            data.AddHeader("GData-Version", "3");
            data.AddHeader("Authorization", "GoogleLogin auth=" + _authToken);

            var restRequest = new RestRequest();
            restRequest.SendAsyncRequest(data, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { GdAccountInfoCompleted(response, headers, status, accountCompletedEventHandler); });
        }

        /// <summary>
        /// Get directory contents.
        /// </summary>
        public void GetDirContents(string dirId, GetDirContentsEventHandler getDirContentsEventHandler)
        {
            var method = RestRequest.HttpMethod.Get;
            // dirId goes into the path as given, with no escaping.
            var data = new RestRequestDataGet(_gdUrl + dirId + "/contents");
            data.AddGetParameter("showfolders", "true");
            data.AddHeader("GData-Version", "3");
            data.AddHeader("Authorization", "GoogleLogin auth=" + _authToken);

            var restRequest = new RestRequest();
            restRequest.SendAsyncRequest(data, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { GDGetDirContentsCompleted(response, headers, status, getDirContentsEventHandler); });
        }

        /// <summary>
        /// Create directory.
        /// </summary>
        public void CreateDirectory(string parentDirId, string dirName, CreateDirectoryEventHandler createDirectoryEventHandler)
        {
            var method = RestRequest.HttpMethod.Post;
            // The body is the folder description from GetNewFolderXml, attached through AddFile
            // with empty names. Only the reply's status reaches the caller.
            var data = new RestRequestDataPostMIME(_gdUrl + parentDirId + "/contents", RestRequestDataPostMIME.MimeType.Xml);
            data.AddHeader("GData-Version", "3");
            data.AddHeader("Authorization", "GoogleLogin auth=" + _authToken);
            var newFolderXml = GetNewFolderXml(dirName);
            data.AddFile("", "", "", newFolderXml);

            var restRequest = new RestRequest();
            restRequest.SendAsyncRequest(data, method, delegate(string response, WebHeaderCollection headers, HttpStatusCode status) { GDCreateFolderCompleted(response, headers, status, createDirectoryEventHandler); });
        }

        /// <summary>
        /// Upload file.
        /// </summary>
        public void UploadFile(string fileName, Stream fileStream, string destDirectoryId, string destDirectoryUploadId, UploadFileEventHandler uploadFileEventHandler, RestRequestDataPostMIME.MimeType mimeType)
        {
            // Every field set here is shared with the chunk loop that follows. Calling UploadFile
            // again on the same instance before the handler fires replaces the first upload's
            // bytes, progress and handler.
            _uploadFileEventHandler = uploadFileEventHandler;
            // The whole file is held in memory for the chunked upload; its length must fit an int
            // array size. A read may return fewer bytes than asked for.
            _uploadBytes = new byte[fileStream.Length];
            int readCount = 0, chunk;
            while (readCount < _uploadBytes.Length && (chunk = fileStream.Read(_uploadBytes, readCount, _uploadBytes.Length - readCount)) > 0)
                readCount += chunk;
            // Starting at -1 makes GDUploadFileChuck's first offset, _lastByteSent+1, equal to 0.
            _lastByteSent = -1;
            _uploadMimeType = mimeType;

            var method = RestRequest.HttpMethod.Post;
            // This first POST carries no file body: it announces type and length to the folder's
            // upload link rather than to the feed URL.
            var data = new RestRequestDataPostMIME(destDirectoryUploadId, mimeType);
            data.AddGetParameter("convert", "false");
            data.AddHeader("GData-Version", "3");
            data.AddHeader("Authorization", "GoogleLogin auth=" + _authToken);
            data.AddHeader("X-Upload-Content-Type", data.GetContentType());
            // The announced length comes from the stream's Length, not from readCount, so a stream
            // that ends early still announces its full Length.
            data.AddHeader("X-Upload-Content-Length", fileStream.Length.ToString());
            data.AddHeader("Slug", fileName);

            var restRequest = new RestRequest();
            // The completion method is a plain instance method rather than a capturing delegate,
            // because the upload's handler is already stored on the instance.
            restRequest.SendAsyncRequest(data, method, GDRequestUploadFileCompleted);
        }

        private static void GDUserAuthCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, AuthCompletedEventHandler authCompletedHandler)
        {
            // Splitting on an empty separator array splits on whitespace, so a reply such as "X=1
            // Auth=abc" yields one Key=Value pair per line. The Auth pair gives "abc".
            string authToken = "";
            if (status == HttpStatusCode.OK)
            {
                var whiteSpace = new char[0];
                var keyValueSeparator = new[] { '=' };
                foreach (var line in response.Split(whiteSpace))
                {
                    var tokens = line.Split(keyValueSeparator);
                    // A later Auth line overwrites an earlier one. Only the text between the first
                    // and second '=' is kept.
                    if (tokens[0] == "Auth")
                    {
                        authToken = tokens[1];
                    }
                }

                // An OK reply that holds no Auth value becomes InternalServerError, so the caller
                // never sees OK together with an empty token.
                if (authToken == "")
                {
                    status = HttpStatusCode.InternalServerError;
                }
            }

            // Non-OK statuses pass through unchanged with an empty token, and the body is
            // discarded.
            authCompletedHandler(authToken, status);
        }

        private void GdAccountInfoCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, AccountCompletedEventHandler accountCompletedEventHandler)
        {
            accountCompletedEventHandler(status);
        }

        private void GDGetDirContentsCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, GetDirContentsEventHandler getDirContentsEventHandler)
        {
            // All results start empty, so a failed request still hands the caller empty lists and
            // an empty upload link alongside its status.
            string folderUploadId = "";
            var subDirs = new List<string>();
            var subDirsIds = new List<string>();
            var subDirsUploadIds = new List<string>();
            var files = new List<string>();

            if (status == HttpStatusCode.OK)
            {
                try
                {
                    var root = XDocument.Parse(response).Root;
                    // Only direct children of the feed root are scanned. Entry elements describe
                    // items, and a root-level link with the resumable-create-media rel gives the
                    // listed folder's upload link.
                    foreach (var node in root.Nodes())
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            var element = node as XElement;
                            if (element != null && element.Name.LocalName == "entry")
                            {
                                var title = "";
                                var resourceId = "";
                                var resourceUploadDir = "";
                                var kind = "";

                                foreach (var item in element.Nodes())
                                {
                                    if (item.NodeType == XmlNodeType.Element)
                                    {
                                        var ele = item as XElement;
                                        if (ele != null && ele.Name.LocalName == "title")
                                        {
                                            title = ele.Value;
                                        }

                                        if (ele != null && ele.Name.LocalName == "link")
                                        {
                                            var rel = ele.Attribute(XName.Get("rel"));
                                            if (rel != null && rel.Value == "http://schemas.google.com/g/2005#resumable-create-media")
                                            {
                                                var href = ele.Attribute(XName.Get("href"));
                                                if (href != null)
                                                {
                                                    resourceUploadDir = href.Value;
                                                }
                                            }
                                        }
                                        else if (ele != null && ele.Name.LocalName == "resourceId")
                                        {
                                            resourceId = ele.Value;

                                            // The kind is the text before the first ':' in
                                            // resourceId, so "folder:abc" gives "folder". An id
                                            // without ':' gives the whole id as the kind.
                                            var separators = new[] { ':' };
                                            var tokens = resourceId.Split(separators);
                                            kind = tokens[0];
                                        }
                                    }
                                }

                                // An entry whose kind is not "folder", including one with no
                                // resourceId, is listed as a file by title alone. A folder adds to
                                // all three lists together, which keeps them index-aligned.
                                if (kind == "folder")
                                {
                                    subDirs.Add(title);
                                    subDirsIds.Add(resourceId);
                                    subDirsUploadIds.Add(resourceUploadDir);
                                }
                                else
                                {
                                    files.Add(title);
                                }

                                continue;
                            }

                            if (element != null && element.Name.LocalName == "link")
                            {
                                var rel = element.Attribute(XName.Get("rel"));
                                if (rel != null && rel.Value == "http://schemas.google.com/g/2005#resumable-create-media")
                                {
                                    var href = element.Attribute(XName.Get("href"));
                                    if (href != null)
                                    {
                                        folderUploadId = href.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A parse failure turns the status into InternalServerError, but entries added
                    // before the failure stay in the lists passed on.
                    status = HttpStatusCode.InternalServerError;
                }
            }

            getDirContentsEventHandler(folderUploadId, subDirs, subDirsIds, subDirsUploadIds, files, status);
        }

        private void GDCreateFolderCompleted(string response, WebHeaderCollection headers, HttpStatusCode status, CreateDirectoryEventHandler createDirectoryEventHandler)
        {
            var resourceId = "";
            if (status == HttpStatusCode.OK)
            {
                try
                {
                    var root = XDocument.Parse(response).Root;
                    foreach (var node in root.Nodes())
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            var element = node as XElement;
                            if (element != null && element.Name.LocalName == "title")
                            {
                                var title = element.Value;
                            }
                            else if (element != null && element.Name.LocalName == "resourceId")
                            {
                                resourceId = element.Value;
                                var separators = new[] { ':' };
                                var tokens = resourceId.Split(separators);
                                var kind = tokens[0];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // The caller gets only the status. A body that fails to parse is ignored and leaves
            // the status as it was.
            createDirectoryEventHandler(status);
        }

        /// <summary>
        /// An OK reply must carry the session URL in its location header; it is kept in _location
        /// and used for every chunk. OK without it is reported as InternalServerError, and any
        /// other status is passed on with the reply.
        /// </summary>
        private void GDRequestUploadFileCompleted(string response, WebHeaderCollection headers, HttpStatusCode status)
        {
            if (status == HttpStatusCode.OK)
            {
                _location = headers["location"];
                if (_location != null)
                {
                    GDUploadFileChuck(_location);
                    return;
                }
                GDUploadFileCompleted("", null, HttpStatusCode.InternalServerError);
                return;
            }
            GDUploadFileCompleted(response, headers, status);
        }

        private void GDUploadFileChuck(string location)
        {
            var method = RestRequest.HttpMethod.Put;
            // Each PUT is given the offset _lastByteSent+1 and the preferred chunk size. The
            // Content-Range header is then taken from the same data object.
            var data = new RestRequestDataPostMIMEChunked(location, _uploadMimeType, _lastByteSent+1, _preferredChunkSize);
            // The whole array is attached each time; the chunk's offset and size were set in the
            // constructor.
            data.AddFile("", "", "", _uploadBytes);
            data.AddHeader("GData-Version", "3");
            data.AddHeader("Authorization", "GoogleLogin auth=" + _authToken);
            data.AddHeader("Content-Range", data.FormatContentRange());

            var restRequest = new RestRequest();
            restRequest.SendAsyncRequest(data, method, GDUploadFileChuckCompleted);
        }

        private void GDUploadFileChuckCompleted(string response, WebHeaderCollection headers, HttpStatusCode status)
        {
            // A chunk reply counts as accepted on 200 or 201. Any other status ends the upload
            // with that status.
            if (status == HttpStatusCode.Created || status == HttpStatusCode.OK)
            {
                var location = headers["location"];
                var range = headers["Range"];

                // A Range header means the server is asking for more. For "bytes=0-524287",
                // splitting on '=' and '-' gives three tokens, uBound 524287 becomes
                // _lastByteSent, and the next PUT starts at 524288.
                if (range != null)
                {
                    var separators = new[] {'=', '-'};
                    var rangeTokens = range.Split(separators);
                    var lBound = 0;
                    var uBound = 0;
                    if (rangeTokens.Length == 3 &&
                        int.TryParse(rangeTokens[1], out lBound) &&
                        int.TryParse(rangeTokens[2], out uBound))
                    {
                        // A Range that does not move past _lastByteSent, or does not parse as two
                        // integers, ends the loop rather than resending the same chunk. The
                        // current status is reported with no body.
                        if (uBound > _lastByteSent)
                        {
                            _lastByteSent = uBound;
                            // The next chunk goes to the session URL stored from the first reply,
                            // not to this reply's location header.
                            GDUploadFileChuck(_location);
                            return;
                        }
                    }
                    GDUploadFileCompleted("", null, status);
                    return;
                }
                
                // Without a Range, a reply that has a location header is the finished upload, and
                // its body and headers are passed on.
                if (location != null)
                {
                    GDUploadFileCompleted(response, headers, status);
                    return;
                }

                GDUploadFileCompleted("", null, status);
                return;
            }
            GDUploadFileCompleted("", null, status);
        }

        /// <summary>
        /// Every end of an upload, failures included, comes here, so the stored handler fires once
        /// per upload with only a status. A body that is empty or fails to parse leaves that status
        /// unchanged.
        /// </summary>
        private void GDUploadFileCompleted(string response, WebHeaderCollection headers, HttpStatusCode status)
        {

            if (status == HttpStatusCode.OK)
            {
                try
                {
                    var root = XDocument.Parse(response).Root;
                    foreach (var node in root.Nodes())
                    {
                        if (node.NodeType == XmlNodeType.Element)
                        {
                            var element = node as XElement;
                            if (element != null && element.Name.LocalName == "title")
                            {
                                var title = element.Value;
                            }
                            else if (element != null && element.Name.LocalName == "resourceId")
                            {
                                var resourceId = element.Value;

                                var separators = new[] { ':' };
                                var tokens = resourceId.Split(separators);
                                var kind = tokens[0];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            _uploadFileEventHandler(status);
        }

        private static byte[] GetNewFolderXml(string folderName)
        {
            // XText.ToString escapes markup characters, so a name such as "A&B" becomes "A&amp;B"
            // inside the title. A null name concatenates as empty, giving an empty title.
            var escapedName = folderName == null ? null : new XText(folderName).ToString();
            var xmlString = "<?xml version='1.0' encoding='UTF-8'?>" +
                "<atom:entry xmlns:atom=\"http://www.w3.org/2005/Atom\">" +
                "<atom:category scheme=\"http://schemas.google.com/g/2005#kind\" term=\"http://schemas.google.com/docs/2007#folder\" label=\"folder\"/> <atom:title>" +
                escapedName + "</atom:title></atom:entry>";
            // The bytes are UTF-8 to match the encoding declared in the XML prolog.
            return System.Text.Encoding.UTF8.GetBytes(xmlString);
        }
    }
}
