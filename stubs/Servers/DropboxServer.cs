// Replacement for the Dropbox API v0 service, serving the endpoints dropboxlib's DropBoxClient
// calls: token, account/info, metadata, fileops/create_folder and files (upload, which creates
// the missing folders on its path). Accounts are given when it starts; tokens, folders and
// uploaded files are kept in memory. Every request but token must carry a valid OAuth 1.0
// HMAC-SHA1 signature made with the consumer secret it was started with and the user's token
// secret.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Rest;

namespace Replacements
{
    public class DropboxServer : ReplacementServer
    {
        public class Account
        {
            public string Email;
            public string Password;
            public string DisplayName;
            public string Token;
            public string Secret;
            // Keyed by the lower-case path ("/" is the root); the value is null for a folder.
            public Dictionary<string, byte[]> Entries = new Dictionary<string, byte[]>();
            public Dictionary<string, string> Names = new Dictionary<string, string>();
        }

        private string _consumerKey;
        private string _consumerSecret;
        private List<Account> _accounts = new List<Account>();

        public DropboxServer(string consumerKey, string consumerSecret)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
        }

        public Account AddAccount(string email, string password, string displayName)
        {
            Account account = new Account { Email = email, Password = password, DisplayName = displayName };
            account.Entries["/"] = null;
            account.Names["/"] = "/";
            _accounts.Add(account);
            return account;
        }

        /// <summary>
        /// The bytes of a file stored under an account, or null.
        /// </summary>
        public byte[] GetFile(Account account, string path)
        {
            byte[] bytes;
            lock (this)
                return account.Entries.TryGetValue(path.ToLowerInvariant(), out bytes) ? bytes : null;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = RawPath(request);
            NameValueCollection query = request.QueryString;
            if (path == "/0/token")
            {
                Account match = _accounts.Find(a => a.Email == query["email"] && a.Password == query["password"]);
                if (query["oauth_consumer_key"] != _consumerKey || match == null)
                {
                    Reply(response, 401, "application/json", "{\"error\": \"Unauthorized\"}");
                    return;
                }
                if (match.Token == null)
                {
                    match.Token = Guid.NewGuid().ToString("N");
                    match.Secret = Guid.NewGuid().ToString("N");
                }
                Reply(response, 200, "application/json", "{\"token\": \"" + match.Token + "\", \"secret\": \"" + match.Secret + "\"}");
                return;
            }

            Account account = Authorize(request, path, query);
            if (account == null)
            {
                Reply(response, 401, "application/json", "{\"error\": \"Invalid signature.\"}");
                return;
            }

            // The real account/info reply also carries fields such as uid and quota_info; this
            // stub gives only display_name and email.
            if (path == "/0/account/info" && request.HttpMethod == "GET")
                Reply(response, 200, "application/json", "{\"display_name\": \"" + Json(account.DisplayName) + "\", \"email\": \"" + Json(account.Email) + "\"}");
            else if (path.StartsWith("/0/metadata/dropbox") && request.HttpMethod == "GET")
                Metadata(account, ItemPath(path.Substring("/0/metadata/dropbox".Length)), response);
            else if (path == "/0/fileops/create_folder" && request.HttpMethod == "GET")
                CreateFolder(account, ItemPath(query["path"]), response);
            else if (path.StartsWith("/0/files/dropbox") && request.HttpMethod == "POST")
                Upload(account, ItemPath(path.Substring("/0/files/dropbox".Length)), query["file"], request, response);
            else
                Reply(response, 404, "application/json", "{\"error\": \"Not found\"}");
        }

        private Account Authorize(HttpListenerRequest request, string path, NameValueCollection query)
        {
            Account account = _accounts.Find(a => a.Token != null && a.Token == query["oauth_token"]);
            if (account == null || query["oauth_consumer_key"] != _consumerKey || query["oauth_signature_method"] != "HMAC-SHA1")
                return null;
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            foreach (string name in query.AllKeys)
                parameters.Add(new KeyValuePair<string, string>(name, query[name]));
            string url = "http://" + request.UserHostName + path;
            string expected = OAuth.GetSignature(request.HttpMethod, url, parameters, _consumerSecret, account.Secret);
            return expected == query["oauth_signature"] ? account : null;
        }

        /// <summary>
        /// Unescapes a path and gives it one leading slash and no trailing one; "" is the root.
        /// </summary>
        private static string ItemPath(string escaped)
        {
            string path = Uri.UnescapeDataString(escaped ?? "").TrimEnd('/');
            return path.StartsWith("/") ? path : "/" + path;
        }

        private static string Parent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash <= 0 ? "/" : path.Substring(0, slash);
        }

        private void Metadata(Account account, string path, HttpListenerResponse response)
        {
            string key = path.ToLowerInvariant();
            byte[] bytes;
            if (!account.Entries.TryGetValue(key, out bytes))
            {
                Reply(response, 404, "application/json", "{\"error\": \"Path not found\"}");
                return;
            }
            StringBuilder contents = new StringBuilder();
            if (bytes == null)
            {
                foreach (string child in account.Entries.Keys)
                {
                    if (child != "/" && child != key && Parent(child) == key)
                        contents.Append(contents.Length > 0 ? ", " : "").Append(Entry(account, child));
                }
            }
            string json = Entry(account, key);
            Reply(response, 200, "application/json", json.Substring(0, json.Length - 1) + (bytes == null ? ", \"contents\": [" + contents + "]}" : "}"));
        }

        private static string Entry(Account account, string key)
        {
            byte[] bytes = account.Entries[key];
            // Real Dropbox metadata entries also carry fields such as size and modified; this stub
            // gives only path, is_dir and bytes.
            return "{\"path\": \"" + Json(account.Names[key]) + "\", \"is_dir\": " + (bytes == null ? "true" : "false")
                + ", \"bytes\": " + (bytes == null ? 0 : bytes.Length) + "}";
        }

        private void CreateFolder(Account account, string path, HttpListenerResponse response)
        {
            string key = path.ToLowerInvariant();
            byte[] parent;
            if (account.Entries.ContainsKey(key))
                Reply(response, 403, "application/json", "{\"error\": \"A file or folder already exists at that path.\"}");
            else if (!account.Entries.TryGetValue(Parent(key), out parent) || parent != null)
                Reply(response, 404, "application/json", "{\"error\": \"Parent folder not found\"}");
            else
            {
                account.Entries[key] = null;
                account.Names[key] = path;
                Reply(response, 200, "application/json", Entry(account, key));
            }
        }

        private void Upload(Account account, string folder, string fileName, HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] file = FilePart(request);
            // Like the service, an upload creates its folder and the folder's missing parents.
            string existing = folder;
            while (!account.Entries.ContainsKey(existing.ToLowerInvariant()))
                existing = Parent(existing);
            if (account.Entries[existing.ToLowerInvariant()] != null)
                Reply(response, 403, "application/json", "{\"error\": \"A file exists on that path.\"}");
            else if (string.IsNullOrEmpty(fileName) || file == null)
                Reply(response, 400, "application/json", "{\"error\": \"No file\"}");
            else
            {
                for (string missing = folder; missing != existing; missing = Parent(missing))
                {
                    account.Entries[missing.ToLowerInvariant()] = null;
                    account.Names[missing.ToLowerInvariant()] = missing;
                }
                string path = (folder == "/" ? "" : folder) + "/" + fileName;
                account.Entries[path.ToLowerInvariant()] = file;
                account.Names[path.ToLowerInvariant()] = path;
                Reply(response, 200, "application/json", "{\"result\": \"winner!\"}");
            }
        }

        /// <summary>
        /// The bytes of the multipart/form-data part named "file", or null.
        /// </summary>
        private static byte[] FilePart(HttpListenerRequest request)
        {
            string contentType = request.ContentType ?? "";
            int at = contentType.IndexOf("boundary=");
            if (at < 0)
                return null;
            string boundary = "--" + contentType.Substring(at + "boundary=".Length).Trim('"');
            byte[] body = ReadBody(request);
            string text = Encoding.Latin1.GetString(body);
            int next = text.IndexOf(boundary);
            while (next >= 0)
            {
                int partStart = next + boundary.Length;
                next = text.IndexOf(boundary, partStart);
                if (next < 0)
                    break;
                int headerEnd = text.IndexOf("\r\n\r\n", partStart);
                if (headerEnd < 0 || headerEnd > next || text.Substring(partStart, headerEnd - partStart).IndexOf("name=\"file\"") < 0)
                    continue;
                // The part's bytes end before the CRLF that precedes the next boundary.
                byte[] bytes = new byte[next - 2 - (headerEnd + 4)];
                Array.Copy(body, headerEnd + 4, bytes, 0, bytes.Length);
                return bytes;
            }
            return null;
        }

        private static string Json(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
