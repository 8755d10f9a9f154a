// Replacement servers: the base of the local stand-ins for the Dropbox and Google Docs services
// that dropboxlib and gdoclib call. Each serves HTTP on 127.0.0.1 only, on a free port or a given
// one, in-process (tests) or as a program (Program.cs).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Replacements
{
    public abstract class ReplacementServer : IDisposable
    {
        private HttpListener _listener = new HttpListener();
        private int _port;

        /// <summary>
        /// Starts serving on 127.0.0.1 at the port, or at a free one when port is 0.
        /// </summary>
        public void Start(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _port = port;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// http://127.0.0.1:port, without a trailing slash.
        /// </summary>
        public string BaseAddress
        {
            get { return "http://127.0.0.1:" + _port; }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                lock (this)
                    Handle(context.Request, context.Response);
            }
            catch (Exception e)
            {
                Reply(context.Response, 500, "text/plain", e.Message);
            }
        }

        protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

        protected static void Reply(HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            return body.ToArray();
        }

        /// <summary>
        /// The path as the client sent it, still escaped, without the query.
        /// </summary>
        protected static string RawPath(HttpListenerRequest request)
        {
            string raw = request.RawUrl;
            int query = raw.IndexOf('?');
            return query < 0 ? raw : raw.Substring(0, query);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
