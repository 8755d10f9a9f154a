/*
 * Checks that RestRequest posts its reply callback to the SynchronizationContext that was current
 * when the request was sent.
 */
using System;
using System.Net;
using System.Threading;
using Replacements;
using Rest;
using Xunit;

namespace PerfectScan.Tests
{
    public class RestTests
    {
        /// <summary>
        /// Counts posts and then hands each one to the base class, which queues it to the thread
        /// pool, so the callback still runs.
        /// </summary>
        class RecordingContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback callback, object state)
            {
                Interlocked.Increment(ref Posts);
                base.Post(callback, state);
            }
        }

        [Fact]
        public void TheCallbackRunsOnTheContextTheRequestWasSentFrom()
        {
            using (var server = new DropboxServer("appkey", "appsecret"))
            {
                server.Start(0);
                var context = new RecordingContext();
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    var reply = Async.Wait<Tuple<string, HttpStatusCode>>(done =>
                        new RestRequest().SendAsyncRequest(new RestRequestDataGet(server.BaseAddress + "/0/nothing"), RestRequest.HttpMethod.Get,
                            (response, headers, status) => done(Tuple.Create(response, status))));
                    Assert.Equal(HttpStatusCode.Unauthorized, reply.Item2);
                    Assert.Contains("error", reply.Item1);
                    // Exactly one post: the callback went through the context once.
                    Assert.Equal(1, context.Posts);
                }
                finally
                {
                    // Restores the earlier context so other code on this thread is not left with
                    // the recording one.
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }
    }
}
