// Replacement for the Google ClientLogin and Documents List API v3 services, serving what
// gdoclib's GDocClient calls: ClientLogin, the metadata feed, a folder's contents feed, folder
// creation and the resumable upload (a POST that opens a session, then PUT chunks). Accounts are
// given when it starts; folders, sessions and uploaded files are kept in memory. Every documents
// request must carry the "GoogleLogin auth=" header that ClientLogin issued.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Replacements
{
    public class GDocServer : ReplacementServer
    {
        public class Folder
        {
            public string Id;
            public string Title;
            public List<Folder> Folders = new List<Folder>();
            public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        }

        public class Account
        {
            public string Email;
            public string Password;
            public string Auth;
            public Dictionary<string, Folder> Folders = new Dictionary<string, Folder>();
        }

        private class Session
        {
            public Account Account;
            public Folder Folder;
            public string Name;
            public long Length;
            public MemoryStream Received = new MemoryStream();
        }

        private const string Resumable = "http://schemas.google.com/g/2005#resumable-create-media";
        private const string FeedPrefix = "/feeds/default/private/full/";
        private const string UploadPrefix = "/feeds/upload/create-session/default/private/full/";
        private const string SessionPrefix = "/upload/session/";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";

        private List<Account> _accounts = new List<Account>();
        private Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        public Account AddAccount(string email, string password)
        {
            Account account = new Account { Email = email, Password = password };
            account.Folders["folder:root"] = new Folder { Id = "folder:root", Title = "My Documents" };
            _accounts.Add(account);
            return account;
        }

        /// <summary>
        /// The account's root folder, holding what was created and uploaded into it.
        /// </summary>
        public Folder Root(Account account)
        {
            return account.Folders["folder:root"];
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(RawPath(request));
            if (path == "/accounts/ClientLogin" && request.HttpMethod == "POST")
            {
                NameValueCollection form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(ReadBody(request)));
                Account match = _accounts.Find(a => a.Email == form["Email"] && a.Password == form["Passwd"]);
                if (match == null)
                {
                    Reply(response, 403, "text/plain", "Error=BadAuthentication\n");
                    return;
                }
                if (match.Auth == null)
                    match.Auth = Guid.NewGuid().ToString("N");
                Reply(response, 200, "text/plain", "SID=" + Guid.NewGuid().ToString("N") + "\nLSID=" + Guid.NewGuid().ToString("N") + "\nAuth=" + match.Auth + "\n");
                return;
            }

            string authorization = request.Headers["Authorization"] ?? "";
            Account account = _accounts.Find(a => a.Auth != null && authorization == "GoogleLogin auth=" + a.Auth);
            if (account == null)
            {
                Reply(response, 401, "text/html", "<HTML><BODY>Token invalid</BODY></HTML>");
                return;
            }

            Folder folder;
            if (path == "/feeds/metadata/default" && request.HttpMethod == "GET")
                Reply(response, 200, "application/atom+xml", new XElement(Atom + "entry",
                    new XElement(Atom + "author", new XElement(Atom + "email", account.Email))).ToString());
            else if (path.StartsWith(SessionPrefix) && request.HttpMethod == "PUT")
                ReceiveChunk(account, path.Substring(SessionPrefix.Length), request, response);
            else if (!path.EndsWith("/contents") || !FolderOf(account, path, out folder))
                Reply(response, 404, "text/plain", "Not found");
            else if (path.StartsWith(FeedPrefix) && request.HttpMethod == "GET")
                Reply(response, 200, "application/atom+xml", Contents(folder).ToString());
            else if (path.StartsWith(FeedPrefix) && request.HttpMethod == "POST")
                CreateFolder(account, folder, request, response);
            else if (path.StartsWith(UploadPrefix) && request.HttpMethod == "POST")
            {
                Session session = new Session { Account = account, Folder = folder, Name = request.Headers["Slug"] };
                if (session.Name == null || !long.TryParse(request.Headers["X-Upload-Content-Length"], out session.Length))
                {
                    Reply(response, 400, "text/plain", "Slug and X-Upload-Content-Length are needed");
                    return;
                }
                string id = Guid.NewGuid().ToString("N");
                _sessions[id] = session;
                response.Headers["Location"] = BaseAddress + SessionPrefix + id;
                Reply(response, 200, "text/plain", "");
            }
            else
                Reply(response, 404, "text/plain", "Not found");
        }

        /// <summary>
        /// The folder whose id stands between a feed prefix and "/contents".
        /// </summary>
        private static bool FolderOf(Account account, string path, out Folder folder)
        {
            string prefix = path.StartsWith(FeedPrefix) ? FeedPrefix : UploadPrefix;
            folder = null;
            return path.StartsWith(prefix)
                && account.Folders.TryGetValue(path.Substring(prefix.Length, path.Length - prefix.Length - "/contents".Length), out folder);
        }

        private XElement Contents(Folder folder)
        {
            XElement feed = new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "gd", Gd),
                new XElement(Atom + "title", folder.Title),
                new XElement(Atom + "link", new XAttribute("rel", Resumable), new XAttribute("href", BaseAddress + UploadPrefix + folder.Id + "/contents")));
            foreach (Folder child in folder.Folders)
                feed.Add(Entry(child.Title, child.Id));
            foreach (string name in folder.Files.Keys)
                feed.Add(Entry(name, "file:" + name));
            return feed;
        }

        private XElement Entry(string title, string resourceId)
        {
            XElement entry = new XElement(Atom + "entry", new XElement(Atom + "title", title), new XElement(Gd + "resourceId", resourceId));
            if (resourceId.StartsWith("folder:"))
                entry.Add(new XElement(Atom + "link", new XAttribute("rel", Resumable), new XAttribute("href", BaseAddress + UploadPrefix + resourceId + "/contents")));
            return entry;
        }

        private void CreateFolder(Account account, Folder parent, HttpListenerRequest request, HttpListenerResponse response)
        {
            XElement entry = XDocument.Parse(Encoding.UTF8.GetString(ReadBody(request))).Root;
            XElement title = entry.Element(Atom + "title");
            bool isFolder = false;
            foreach (XElement category in entry.Elements(Atom + "category"))
                isFolder |= (string)category.Attribute("term") == "http://schemas.google.com/docs/2007#folder";
            if (title == null || title.Value == "" || !isFolder)
            {
                Reply(response, 400, "text/plain", "A folder entry with a title is needed");
                return;
            }
            Folder folder = new Folder { Id = "folder:" + Guid.NewGuid().ToString("N"), Title = title.Value };
            parent.Folders.Add(folder);
            account.Folders[folder.Id] = folder;
            // The real Documents List API answers a created folder with 201 Created; this stub
            // answers 200.
            Reply(response, 200, "application/atom+xml", Entry(folder.Title, folder.Id).ToString());
        }

        /// <summary>
        /// Takes a chunk whose Content-Range ("bytes first-last/total") starts where the bytes held
        /// end. Until the file is whole the reply gives the Range held; the last one stores the
        /// file and gives its Location.
        /// </summary>
        private void ReceiveChunk(Account account, string id, HttpListenerRequest request, HttpListenerResponse response)
        {
            Session session;
            string[] range = (request.Headers["Content-Range"] ?? "").Replace("bytes ", "").Split('-', '/');
            long first, last, total;
            byte[] chunk = ReadBody(request);
            if (!_sessions.TryGetValue(id, out session) || session.Account != account || range.Length != 3 || !long.TryParse(range[0], out first)
                || !long.TryParse(range[1], out last) || !long.TryParse(range[2], out total))
            {
                Reply(response, 400, "text/plain", "Unknown session or Content-Range");
                return;
            }
            if (first != session.Received.Length || last - first + 1 != chunk.Length || total != session.Length || last >= total)
            {
                Reply(response, 400, "text/plain", "Chunk does not follow the bytes held");
                return;
            }
            session.Received.Write(chunk, 0, chunk.Length);
            if (session.Received.Length < session.Length)
            {
                response.Headers["Range"] = "bytes=0-" + (session.Received.Length - 1);
                // Between chunks the real resumable protocol answers 308 Resume Incomplete with
                // this Range header; this stub answers 200.
                Reply(response, 200, "text/plain", "");
                return;
            }
            session.Folder.Files[session.Name] = session.Received.ToArray();
            _sessions.Remove(id);
            response.Headers["Location"] = BaseAddress + FeedPrefix + "file:" + Uri.EscapeDataString(session.Name);
            // The real service answers the last chunk with 201 Created; this stub answers 200.
            Reply(response, 200, "application/atom+xml", Entry(session.Name, "file:" + session.Name).ToString());
        }
    }
}
