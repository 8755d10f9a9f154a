/*
 * Tests DropBoxClient against a DropboxServer that holds one account whose password is "right".
 * xUnit builds a new instance for each test, so every test gets its own server, started in the
 * constructor and stopped in Dispose. The client's API and content addresses are static, so the
 * constructor points both at this server before any request is sent. Authenticate, SignIn and List
 * use Async.Wait to turn the callback-style calls into return values. A test signs in with the
 * issued token and secret, then checks statuses, listings and, through GetFile, the bytes the
 * server stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using dropboxlib;
using Replacements;
using Xunit;

namespace PerfectScan.Tests
{
    public class DropBoxTests : IDisposable
    {
        /// <summary>
        /// The server and _consumer share the same key and secret; requests are signed with the
        /// consumer's pair and checked against the server's, which the last test relies on.
        /// </summary>
        readonly DropboxServer _server = new DropboxServer("appkey", "appsecret");
        /// <summary>
        /// Kept so a test can read an uploaded file straight from the server's store.
        /// </summary>
        readonly DropboxServer.Account _account;
        readonly DropBoxAuthContext _consumer = new DropBoxAuthContext("appkey", "appsecret");

        public DropBoxTests()
        {
            _account = _server.AddAccount("ann@example.com", "right", "Ann Example");
            _server.Start(0);
            // These fields are static and shared by every client, so each test's constructor
            // resets them to its own server.
            DropBoxClient.ApiServer = _server.BaseAddress;
            DropBoxClient.ContentServer = _server.BaseAddress;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Returns token, secret and status; a wrong password gives empty strings and Unauthorized,
        /// as the first test checks.
        /// </summary>
        Tuple<string, string, HttpStatusCode> Authenticate(string password)
        {
            return Async.Wait<Tuple<string, string, HttpStatusCode>>(done =>
                DropBoxClient.AuthenticateUser("ann@example.com", password, _consumer, (token, secret, status) => done(Tuple.Create(token, secret, status))));
        }

        DropBoxClient SignIn()
        {
            var auth = Authenticate("right");
            return new DropBoxClient(auth.Item1, auth.Item2, _consumer);
        }

        /// <summary>
        /// Keeps subdirectories as Item1, files as Item2 and the status as Item3, and drops the
        /// callback's dir argument.
        /// </summary>
        Tuple<List<string>, List<string>, HttpStatusCode> List(DropBoxClient client, string path)
        {
            return Async.Wait<Tuple<List<string>, List<string>, HttpStatusCode>>(done =>
                client.GetDirContents(path, (dir, subDirs, files, status) => done(Tuple.Create(subDirs, files, status))));
        }

        [Fact]
        public void AuthenticatesWithTheRightPasswordAndRefusesAWrongOne()
        {
            var right = Authenticate("right");
            Assert.Equal(HttpStatusCode.OK, right.Item3);
            Assert.NotEqual("", right.Item1);
            Assert.NotEqual("", right.Item2);

            var wrong = Authenticate("wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Item3);
            Assert.Equal("", wrong.Item1);
        }

        [Fact]
        public void GivesTheAccountsName()
        {
            var client = SignIn();
            var name = Async.Wait<Tuple<string, HttpStatusCode>>(done => client.GetAccountInfo((n, status) => done(Tuple.Create(n, status))));
            Assert.Equal(Tuple.Create("Ann Example", HttpStatusCode.OK), name);
        }

        [Fact]
        public void CreatesAFolderThatIsThenListed()
        {
            var client = SignIn();
            // An empty parent means the root, and listings give full paths: "Scans" made under ""
            // is listed under "/" as "/Scans".
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.CreateDirectory("", "Scans", s => done(s))));
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.CreateDirectory("/Scans", "May 2011", s => done(s))));

            Assert.Equal(new[] { "/Scans" }, List(client, "/").Item1);
            var scans = List(client, "/Scans");
            Assert.Equal(HttpStatusCode.OK, scans.Item3);
            Assert.Equal(new[] { "/Scans/May 2011" }, scans.Item1);
        }

        [Fact]
        public void UploadsAFileThatIsListedWithItsBytes()
        {
            var client = SignIn();
            Async.Wait<HttpStatusCode>(done => client.CreateDirectory("", "Scans", s => done(s)));
            // The JPEG's bytes only serve as content; the last assertion compares them with the
            // server's stored copy.
            byte[] pdf = File.ReadAllBytes(TestData.PathOf("colour.jpg"));

            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.UploadFile("Invoice 1.pdf", new MemoryStream(pdf), "/Scans", s => done(s))));

            Assert.Equal(new[] { "/Scans/Invoice 1.pdf" }, List(client, "/Scans").Item2);
            Assert.Equal(pdf, _server.GetFile(_account, "/Scans/Invoice 1.pdf"));
        }

        [Fact]
        public void UploadingIntoAMissingFolderCreatesIt()
        {
            var client = SignIn();
            Async.Wait<HttpStatusCode>(done => client.CreateDirectory("", "Scans", s => done(s)));
            byte[] page = File.ReadAllBytes(TestData.PathOf("colour.jpg"));

            // "/Scans/Scan" does not exist yet; the upload still reports OK, and the folder then
            // appears in the listing of /Scans.
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.UploadFile("Scan1.jpg", new MemoryStream(page), "/Scans/Scan", s => done(s))));

            Assert.Contains("/Scans/Scan", List(client, "/Scans").Item1);
            Assert.Equal(new[] { "/Scans/Scan/Scan1.jpg" }, List(client, "/Scans/Scan").Item2);
        }

        [Fact]
        public void OverlappingListingsEachReachTheirOwnCaller()
        {
            var client = SignIn();
            Async.Wait<HttpStatusCode>(done => client.CreateDirectory("", "Scans", s => done(s)));
            Async.Wait<HttpStatusCode>(done => client.CreateDirectory("/Scans", "May 2011", s => done(s)));
            // Each caller gets its own TaskCompletionSource, so a reply that reaches the wrong
            // callback shows up as the wrong list.
            var root = new TaskCompletionSource<List<string>>();
            var scans = new TaskCompletionSource<List<string>>();

            // Both requests are started before either reply arrives, so they overlap on the one
            // client.
            client.GetDirContents("/", (dir, subDirs, files, status) => root.TrySetResult(subDirs));
            client.GetDirContents("/Scans", (dir, subDirs, files, status) => scans.TrySetResult(subDirs));

            // The 10-second bound makes a callback that never runs fail the test rather than hang
            // it.
            Assert.True(Task.WaitAll(new Task[] { root.Task, scans.Task }, TimeSpan.FromSeconds(10)), "a caller got no result");
            Assert.Equal(new[] { "/Scans" }, root.Task.Result);
            Assert.Equal(new[] { "/Scans/May 2011" }, scans.Task.Result);
        }

        [Fact]
        public void ARequestSignedWithAnotherSecretIsRefused()
        {
            var auth = Authenticate("right");
            // The token and secret are valid, but the consumer secret differs from the server's
            // "appsecret", so the signature fails and the reply is an empty name with
            // Unauthorized.
            var client = new DropBoxClient(auth.Item1, auth.Item2, new DropBoxAuthContext("appkey", "not the secret"));
            var name = Async.Wait<Tuple<string, HttpStatusCode>>(done => client.GetAccountInfo((n, status) => done(Tuple.Create(n, status))));
            Assert.Equal(Tuple.Create("", HttpStatusCode.Unauthorized), name);
        }
    }
}
