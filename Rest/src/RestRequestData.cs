using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Rest
{
    /// <summary>
    /// What a request sends: the URL, its query parameters and its headers. The kinds of body are
    /// the subclasses.
    /// </summary>
    public class RestRequestData
    {
        private string _url;
        private List<KeyValuePair<string, string>> _getParameters = new List<KeyValuePair<string, string>>();
        private List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public RestRequestData(string url)
        {
            _url = url;
        }

        public void AddGetParameter(string name, string value)
        {
            _getParameters.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// The URL without the query parameters.
        /// </summary>
        public string Url
        {
            get { return _url; }
        }

        public List<KeyValuePair<string, string>> GetParameters
        {
            get { return _getParameters; }
        }

        public List<KeyValuePair<string, string>> Headers
        {
            get { return _headers; }
        }

        /// <summary>
        /// The URL with the query parameters appended, each escaped.
        /// </summary>
        public string GetUrl()
        {
            if (_getParameters.Count == 0)
                return _url;
            return _url + (_url.Contains("?") ? "&" : "?") + FormatParameters(_getParameters);
        }

        public virtual string GetContentType()
        {
            return null;
        }

        public virtual byte[] GetBody()
        {
            return new byte[0];
        }

        protected static string FormatParameters(List<KeyValuePair<string, string>> parameters)
        {
            StringBuilder text = new StringBuilder();
            foreach (var parameter in parameters)
            {
                if (text.Length > 0)
                    text.Append('&');
                text.Append(OAuth.UrlEncode(parameter.Key)).Append('=').Append(OAuth.UrlEncode(parameter.Value));
            }
            return text.ToString();
        }
    }

    public class RestRequestDataGet : RestRequestData
    {
        public RestRequestDataGet(string url) : base(url)
        {
        }
    }

    /// <summary>
    /// A form sent as application/x-www-form-urlencoded.
    /// </summary>
    public class RestRequestDataPostUrl : RestRequestData
    {
        private List<KeyValuePair<string, string>> _postParameters = new List<KeyValuePair<string, string>>();

        public RestRequestDataPostUrl(string url) : base(url)
        {
        }

        public void AddPostParameter(string name, string value)
        {
            _postParameters.Add(new KeyValuePair<string, string>(name, value));
        }

        public override string GetContentType()
        {
            return "application/x-www-form-urlencoded";
        }

        public override byte[] GetBody()
        {
            return Encoding.UTF8.GetBytes(FormatParameters(_postParameters));
        }
    }

    /// <summary>
    /// A form with files sent as multipart/form-data.
    /// </summary>
    public class RestRequestDataPostMPF : RestRequestData
    {
        private class FilePart
        {
            public string field;
            public string fileName;
            public string contentType;
            public byte[] bytes;
        }

        private string _boundary = "----------" + Guid.NewGuid().ToString("N");
        private List<KeyValuePair<string, string>> _postParameters = new List<KeyValuePair<string, string>>();
        private List<FilePart> _files = new List<FilePart>();

        public RestRequestDataPostMPF(string url) : base(url)
        {
        }

        public void AddPostParameter(string name, string value)
        {
            _postParameters.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddFile(string field, string fileName, string contentType, byte[] bytes)
        {
            FilePart file = new FilePart();
            file.field = field;
            file.fileName = fileName;
            file.contentType = contentType;
            file.bytes = bytes;
            _files.Add(file);
        }

        public override string GetContentType()
        {
            return "multipart/form-data; boundary=" + _boundary;
        }

        public override byte[] GetBody()
        {
            MemoryStream body = new MemoryStream();
            foreach (var parameter in _postParameters)
                Write(body, "--" + _boundary + "\r\nContent-Disposition: form-data; name=\"" + parameter.Key + "\"\r\n\r\n" + parameter.Value + "\r\n");
            foreach (FilePart file in _files)
            {
                Write(body, "--" + _boundary + "\r\nContent-Disposition: form-data; name=\"" + file.field + "\"; filename=\"" + file.fileName
                    + "\"\r\nContent-Type: " + file.contentType + "\r\n\r\n");
                body.Write(file.bytes, 0, file.bytes.Length);
                Write(body, "\r\n");
            }
            Write(body, "--" + _boundary + "--\r\n");
            return body.ToArray();
        }

        private static void Write(MemoryStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// A raw body of one MIME type; AddFile sets the body, and the name arguments are not used.
    /// </summary>
    public class RestRequestDataPostMIME : RestRequestData
    {
        public enum MimeType
        {
            Xml,
            MIMETEXTPLAIN,
            MIMEIMAGEJPEG,
            MIMEAPPLICATIONPDF
        }

        private MimeType _mimeType;
        private byte[] _bytes = new byte[0];

        public RestRequestDataPostMIME(string url, MimeType mimeType) : base(url)
        {
            _mimeType = mimeType;
        }

        public void AddFile(string field, string fileName, string contentType, byte[] bytes)
        {
            _bytes = bytes;
        }

        protected byte[] Bytes
        {
            get { return _bytes; }
        }

        public override string GetContentType()
        {
            switch (_mimeType)
            {
                case MimeType.Xml: return "application/atom+xml";
                case MimeType.MIMEIMAGEJPEG: return "image/jpeg";
                case MimeType.MIMEAPPLICATIONPDF: return "application/pdf";
                default: return "text/plain";
            }
        }

        public override byte[] GetBody()
        {
            return _bytes;
        }
    }

    /// <summary>
    /// Sends only bytes firstByte .. firstByte + chunkSize - 1 of the file (fewer at its end).
    /// </summary>
    public class RestRequestDataPostMIMEChunked : RestRequestDataPostMIME
    {
        private int _firstByte;
        private int _chunkSize;

        public RestRequestDataPostMIMEChunked(string url, MimeType mimeType, int firstByte, int chunkSize) : base(url, mimeType)
        {
            _firstByte = firstByte;
            _chunkSize = chunkSize;
        }

        private int ChunkLength
        {
            get { return Math.Max(0, Math.Min(_chunkSize, Bytes.Length - _firstByte)); }
        }

        /// <summary>
        /// The Content-Range header's value, for example "bytes 0-524287/1048576".
        /// </summary>
        public string FormatContentRange()
        {
            return "bytes " + _firstByte + "-" + (_firstByte + ChunkLength - 1) + "/" + Bytes.Length;
        }

        public override byte[] GetBody()
        {
            byte[] chunk = new byte[ChunkLength];
            Array.Copy(Bytes, _firstByte, chunk, 0, chunk.Length);
            return chunk;
        }
    }
}
