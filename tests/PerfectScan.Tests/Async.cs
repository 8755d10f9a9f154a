using System;
using System.Threading.Tasks;
using Xunit;

namespace PerfectScan.Tests
{
    static class Async
    {
        // Starts a call whose result comes through a callback and waits for it.
        public static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(done.SetResult);
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "no callback");
            return done.Task.Result;
        }
    }
}
