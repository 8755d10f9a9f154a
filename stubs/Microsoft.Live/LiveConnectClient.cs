// Stand-in for the Live SDK's LiveConnectClient (Microsoft.Live), with the members SkyDriveClient
// calls, over a small in-memory SkyDrive: "me/skydrive" is the root folder, "{id}/files" lists a
// folder's children, PostAsync creates a folder under the given one and UploadAsync stores a
// file's bytes in it. Results have the shapes of the Live SDK's parsed JSON: a dictionary, lists
// as List<object> of Dictionary<string, object>. An unknown id completes with an error.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Live
{
    public class LiveOperationCompletedEventArgs : EventArgs
    {
        private Exception _error;
        private IDictionary<string, object> _result;
        private object _userState;

        internal LiveOperationCompletedEventArgs(Exception error, IDictionary<string, object> result, object userState)
        {
            _error = error;
            _result = result;
            _userState = userState;
        }

        public Exception Error
        {
            get { return _error; }
        }

        public IDictionary<string, object> Result
        {
            get { return _result; }
        }

        // The object the operation was started with.
        public object UserState
        {
            get { return _userState; }
        }
    }

    public class LiveConnectClient
    {
        private class Item
        {
            public string id;
            public string name;
            public string parentId;
            public byte[] bytes;        // null for a folder
        }

        private static Dictionary<string, Item> _items = new Dictionary<string, Item>();
        private static int _lastId;

        /// <summary>
        /// The session is ignored and the store is static, so every client in the process shares
        /// the same folders and files, unlike the Live SDK, which works against the signed-in
        /// account.
        /// </summary>
        public LiveConnectClient(LiveConnectSession session)
        {
            lock (_items)
            {
                if (!_items.ContainsKey("folder.root"))
                    _items["folder.root"] = NewItem("folder.root", "SkyDrive", null, null);
            }
        }

        public event EventHandler<LiveOperationCompletedEventArgs> GetCompleted;
        public event EventHandler<LiveOperationCompletedEventArgs> PostCompleted;
        public event EventHandler<LiveOperationCompletedEventArgs> UploadCompleted;

        /// <summary>
        /// The bytes of the file of that name in a folder, or null.
        /// </summary>
        public static byte[] GetFileBytes(string folderId, string name)
        {
            lock (_items)
            {
                foreach (Item item in _items.Values)
                {
                    if (item.parentId == folderId && item.name == name && item.bytes != null)
                        return item.bytes;
                }
                return null;
            }
        }

        public void GetAsync(string path, object userState)
        {
            Exception error = null;
            IDictionary<string, object> result = null;
            lock (_items)
            {
                Item item;
                bool listing = path.EndsWith("/files");
                string id = path == "me/skydrive" ? "folder.root" : (listing ? path.Substring(0, path.Length - "/files".Length) : path);
                if (!_items.TryGetValue(id, out item) || (listing && item.bytes != null))
                    error = new Exception("resource_not_found: " + path);
                else if (!listing)
                    result = Describe(item);
                else
                {
                    List<object> data = new List<object>();
                    foreach (Item child in _items.Values)
                    {
                        if (child.parentId == id)
                            data.Add(Describe(child));
                    }
                    result = new Dictionary<string, object>();
                    result["data"] = data;
                }
            }
            // Completion is raised before GetAsync returns, unlike the Live SDK, which completes
            // later. Errors here are plain Exception rather than LiveConnectException.
            Raise(GetCompleted, error, result, userState);
        }

        public void PostAsync(string path, IDictionary<string, object> body)
        {
            Exception error = null;
            IDictionary<string, object> result = null;
            lock (_items)
            {
                Item parent;
                object name;
                if (!_items.TryGetValue(path, out parent) || parent.bytes != null)
                    error = new Exception("resource_not_found: " + path);
                else if (!body.TryGetValue("name", out name) || !(name is string) || (string)name == "")
                    error = new Exception("request_body_invalid: a folder needs a name");
                else if (Find(path, (string)name) != null)
                    error = new Exception("resource_already_exists: " + name);
                else
                    result = Describe(NewItem("folder." + (++_lastId), (string)name, path, null));
            }
            Raise(PostCompleted, error, result, null);
        }

        public void UploadAsync(string path, string fileName, Stream inputStream)
        {
            Exception error = null;
            IDictionary<string, object> result = null;
            lock (_items)
            {
                Item folder;
                if (!_items.TryGetValue(path, out folder) || folder.bytes != null)
                    error = new Exception("resource_not_found: " + path);
                else
                {
                    MemoryStream bytes = new MemoryStream();
                    inputStream.CopyTo(bytes);
                    Item file = Find(path, fileName);
                    if (file != null && file.bytes == null)
                        error = new Exception("resource_already_exists: " + fileName);
                    else
                    {
                        if (file == null)
                            file = NewItem("file." + (++_lastId), fileName, path, null);
                        file.bytes = bytes.ToArray();
                        result = new Dictionary<string, object>();
                        result["id"] = file.id;
                        result["name"] = file.name;
                    }
                }
            }
            Raise(UploadCompleted, error, result, null);
        }

        private static Item NewItem(string id, string name, string parentId, byte[] bytes)
        {
            Item item = new Item();
            item.id = id;
            item.name = name;
            item.parentId = parentId;
            item.bytes = bytes;
            _items[id] = item;
            return item;
        }

        private static Item Find(string parentId, string name)
        {
            foreach (Item item in _items.Values)
            {
                if (item.parentId == parentId && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        private static Dictionary<string, object> Describe(Item item)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["id"] = item.id;
            result["name"] = item.name;
            result["type"] = item.bytes == null ? "folder" : "file";
            if (item.bytes == null)
                result["upload_location"] = "https://apis.live.net/v5.0/" + item.id + "/files/";
            else
                result["size"] = item.bytes.Length;
            return result;
        }

        private void Raise(EventHandler<LiveOperationCompletedEventArgs> handler, Exception error, IDictionary<string, object> result, object userState)
        {
            if (handler != null)
                handler(this, new LiveOperationCompletedEventArgs(error, result, userState));
        }
    }
}
