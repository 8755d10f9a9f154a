using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Rest
{
    /// <summary>
    /// Sends one HTTP request asynchronously and reports its reply through a callback. HTTP errors
    /// come back as their status, never as an exception; a request that gets no reply at all is
    /// reported as ServiceUnavailable. The callback runs on the SynchronizationContext that was
    /// current when the request was sent (the UI thread), else on the thread that completed it.
    /// </summary>
    public class RestRequest
    {
        public enum HttpMethod
        {
            Get,
            Post,
            Put
        }

        public delegate void RequestCompletedEventHandler(string response, WebHeaderCollection headers, HttpStatusCode status);

        public void SendAsyncRequest(RestRequestData data, HttpMethod method, RequestCompletedEventHandler requestCompletedHandler)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(data.GetUrl());
                request.Method = MethodName(method);
                foreach (var header in data.Headers)
                    request.Headers[header.Key] = header.Value;

                if (method == HttpMethod.Get)
                {
                    request.BeginGetResponse(delegate(IAsyncResult result) { ResponseReceived(request, result, context, requestCompletedHandler); }, null);
                    return;
                }

                request.ContentType = data.GetContentType();
                byte[] body = data.GetBody();
                request.BeginGetRequestStream(delegate(IAsyncResult streamResult)
                {
                    try
                    {
                        using (Stream requestStream = request.EndGetRequestStream(streamResult))
                            requestStream.Write(body, 0, body.Length);
                        request.BeginGetResponse(delegate(IAsyncResult result) { ResponseReceived(request, result, context, requestCompletedHandler); }, null);
                    }
                    catch (WebException e)
                    {
                        Complete(context, requestCompletedHandler, e.Response as HttpWebResponse);
                    }
                }, null);
            }
            catch (WebException e)
            {
                Complete(context, requestCompletedHandler, e.Response as HttpWebResponse);
            }
        }

        /// <summary>
        /// The HTTP name of a method: "GET", "POST" or "PUT".
        /// </summary>
        public static string MethodName(HttpMethod method)
        {
            return method == HttpMethod.Get ? "GET" : (method == HttpMethod.Post ? "POST" : "PUT");
        }

        private static void ResponseReceived(HttpWebRequest request, IAsyncResult result, SynchronizationContext context, RequestCompletedEventHandler requestCompletedHandler)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.EndGetResponse(result);
            }
            catch (WebException e)
            {
                // An HTTP error status arrives here with the server's reply attached.
                response = e.Response as HttpWebResponse;
            }
            Complete(context, requestCompletedHandler, response);
        }

        private static void Complete(SynchronizationContext context, RequestCompletedEventHandler requestCompletedHandler, HttpWebResponse response)
        {
            string body = "";
            WebHeaderCollection headers = new WebHeaderCollection();
            HttpStatusCode status = HttpStatusCode.ServiceUnavailable;
            if (response != null)
            {
                status = response.StatusCode;
                headers = response.Headers;
                try
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        body = reader.ReadToEnd();
                }
                catch (IOException)
                {
                    status = HttpStatusCode.ServiceUnavailable;
                }
                catch (WebException)
                {
                    status = HttpStatusCode.ServiceUnavailable;
                }
            }

            if (context != null)
                context.Post(delegate(object state) { requestCompletedHandler(body, headers, status); }, null);
            else
                requestCompletedHandler(body, headers, status);
        }
    }
}
