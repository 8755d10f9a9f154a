// Stand-in for the Live SDK's sign-in (Microsoft.Live: LiveAuthClient, LiveConnectSession,
// LoginCompletedEventArgs), with the members SkyDriveClient calls. Sign-in is a plain stand-in: it
// connects at once, unless a test's own call to FailSignIns has set an error.
using System;
using System.Collections.Generic;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus
    {
        Unknown,
        Connected,
        NotConnected
    }

    public class LiveConnectSession
    {
        private LiveConnectSessionStatus _status;

        internal LiveConnectSession(LiveConnectSessionStatus status)
        {
            _status = status;
        }

        public LiveConnectSessionStatus Status
        {
            get { return _status; }
        }
    }

    public class LoginCompletedEventArgs : EventArgs
    {
        private Exception _error;
        private LiveConnectSession _session;

        internal LoginCompletedEventArgs(Exception error, LiveConnectSession session)
        {
            _error = error;
            _session = session;
        }

        public Exception Error
        {
            get { return _error; }
        }

        public LiveConnectSession Session
        {
            get { return _session; }
        }
    }

    public class LiveAuthClient
    {
        private static Exception _signInError;
        private LiveConnectSession _session;

        public LiveAuthClient(string clientId, string redirectUri)
        {
        }

        public event EventHandler<LoginCompletedEventArgs> LoginCompleted;

        /// <summary>
        /// Makes every later sign-in fail with this error; null lets them connect again.
        /// </summary>
        public static void FailSignIns(Exception error)
        {
            _signInError = error;
        }

        public LiveConnectSession Session
        {
            get { return _session; }
        }

        public void LoginAsync(IEnumerable<string> scopes)
        {
            _session = new LiveConnectSession(_signInError == null ? LiveConnectSessionStatus.Connected : LiveConnectSessionStatus.NotConnected);
            if (LoginCompleted != null)
                LoginCompleted(this, new LoginCompletedEventArgs(_signInError, _session));
        }
    }
}
