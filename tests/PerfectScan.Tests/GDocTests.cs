/*
 * Tests GDocClient against a GDocServer that the constructor starts with one account and Dispose
 * stops; the static AccountsServer and DocsServer are pointed at it for each test. Folders are
 * addressed by ids such as "folder:root". A listing gives names with their ids and upload ids, and
 * an upload needs the target folder's upload id, taken from a listing. Helpers wrap the callback
 * calls with Async.Wait. Uploaded bytes are checked against the server's own copy through
 * Root(_account).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using gdoclib;
using Replacements;
using Rest;
using Xunit;

namespace PerfectScan.Tests
{
    public class GDocTests : IDisposable
    {
        readonly GDocServer _server = new GDocServer();
        readonly GDocServer.Account _account;

        public GDocTests()
        {
            _account = _server.AddAccount("ann@example.com", "right");
            _server.Start(0);
            GDocClient.AccountsServer = _server.BaseAddress;
            GDocClient.DocsServer = _server.BaseAddress;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Static, since GDocClient.Authenticate and the server addresses it uses are static.
        /// </summary>
        static Tuple<string, HttpStatusCode> Authenticate(string password)
        {
            return Async.Wait<Tuple<string, HttpStatusCode>>(done =>
                GDocClient.Authenticate("ann@example.com", password, (token, status) => done(Tuple.Create(token, status))));
        }

        /// <summary>
        /// Collects the listing callback's six arguments; the tests read names, ids and upload ids
        /// at the same index.
        /// </summary>
        class Listing
        {
            public string UploadId;
            public List<string> SubDirs, SubDirIds, SubDirUploadIds, Files;
            public HttpStatusCode Status;
        }

        static Listing List(GDocClient client, string id)
        {
            return Async.Wait<Listing>(done => client.GetDirContents(id, (uploadId, subDirs, ids, uploadIds, files, status) =>
                done(new Listing { UploadId = uploadId, SubDirs = subDirs, SubDirIds = ids, SubDirUploadIds = uploadIds, Files = files, Status = status })));
        }

        [Fact]
        public void AuthenticatesWithTheRightPasswordAndRefusesAWrongOne()
        {
            var right = Authenticate("right");
            Assert.Equal(HttpStatusCode.OK, right.Item2);
            Assert.NotEqual("", right.Item1);

            var wrong = Authenticate("wrong");
            // A wrong password gives Forbidden here, not Unauthorized, and an empty token.
            Assert.Equal(HttpStatusCode.Forbidden, wrong.Item2);
            Assert.Equal("", wrong.Item1);
        }

        [Fact]
        public void ChecksTheAccountWithTheIssuedTokenOnly()
        {
            var client = new GDocClient(Authenticate("right").Item1);
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.GetAccountInfo(s => done(s))));
            // A token the server never issued is refused with Unauthorized.
            var stranger = new GDocClient("made-up");
            Assert.Equal(HttpStatusCode.Unauthorized, Async.Wait<HttpStatusCode>(done => stranger.GetAccountInfo(s => done(s))));
        }

        [Fact]
        public void CreatesAFolderThatIsListedInItsParent()
        {
            var client = new GDocClient(Authenticate("right").Item1);
            // The ampersand must come back unchanged in the listing.
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.CreateDirectory("folder:root", "Scans & Co", s => done(s))));

            var root = List(client, "folder:root");
            Assert.Equal(HttpStatusCode.OK, root.Status);
            Assert.Equal(new[] { "Scans & Co" }, root.SubDirs);
            Assert.StartsWith("folder:", root.SubDirIds[0]);
            Assert.NotEqual("", root.UploadId);
            Assert.NotEqual("", root.SubDirUploadIds[0]);

            // The new folder's id, taken from the listing, becomes the parent of the next folder.
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.CreateDirectory(root.SubDirIds[0], "2011", s => done(s))));
            Assert.Equal(new[] { "2011" }, List(client, root.SubDirIds[0]).SubDirs);
        }

        [Theory]
        [InlineData(1000)]
        [InlineData(3 * 524288 + 1234)]
        public void UploadsAFileWholeInOneOrSeveralChunks(int size)
        {
            var client = new GDocClient(Authenticate("right").Item1);
            var root = List(client, "folder:root");
            var bytes = new byte[size];
            // Seeding with the size gives the same content on every run.
            new Random(size).NextBytes(bytes);

            var status = Async.Wait<HttpStatusCode>(done => client.UploadFile("Scan.pdf", new MemoryStream(bytes), "folder:root", root.UploadId,
                s => done(s), RestRequestDataPostMIME.MimeType.MIMEAPPLICATIONPDF));

            Assert.Equal(HttpStatusCode.OK, status);
            // The server's Files map, keyed by name, holds the bytes it received.
            Assert.Equal(bytes, _server.Root(_account).Files["Scan.pdf"]);
            Assert.Equal(new[] { "Scan.pdf" }, List(client, "folder:root").Files);
        }

        // Gives at most 1000 bytes a read, as a stream may.
        class ShortReadStream : MemoryStream
        {
            public ShortReadStream(byte[] bytes) : base(bytes) { }
            /// <summary>
            /// For 5000 bytes this forces at least five reads; an upload that took one Read as the
            /// whole stream would store only 1000 bytes.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1000)); }
        }

        [Fact]
        public void UploadsAllOfAStreamThatReadsInPieces()
        {
            var client = new GDocClient(Authenticate("right").Item1);
            var bytes = new byte[5000];
            new Random(1).NextBytes(bytes);

            // The upload id comes from a listing of the root, as the upload needs it.
            Async.Wait<HttpStatusCode>(done => client.UploadFile("Scan.pdf", new ShortReadStream(bytes), "folder:root", List(client, "folder:root").UploadId,
                s => done(s), RestRequestDataPostMIME.MimeType.MIMEAPPLICATIONPDF));

            Assert.Equal(bytes, _server.Root(_account).Files["Scan.pdf"]);
        }

        [Fact]
        public void OverlappingListingsEachReachTheirOwnCaller()
        {
            var client = new GDocClient(Authenticate("right").Item1);
            Async.Wait<HttpStatusCode>(done => client.CreateDirectory("folder:root", "Scans", s => done(s)));
            var scansId = List(client, "folder:root").SubDirIds[0];
            Async.Wait<HttpStatusCode>(done => client.CreateDirectory(scansId, "2011", s => done(s)));
            // Each listing completes its own task, so swapped replies show up as wrong lists; the
            // 10-second wait bounds a lost callback.
            var root = new TaskCompletionSource<List<string>>();
            var scans = new TaskCompletionSource<List<string>>();

            client.GetDirContents("folder:root", (uploadId, subDirs, ids, uploadIds, files, status) => root.TrySetResult(subDirs));
            client.GetDirContents(scansId, (uploadId, subDirs, ids, uploadIds, files, status) => scans.TrySetResult(subDirs));

            Assert.True(Task.WaitAll(new Task[] { root.Task, scans.Task }, TimeSpan.FromSeconds(10)), "a caller got no result");
            Assert.Equal(new[] { "Scans" }, root.Task.Result);
            Assert.Equal(new[] { "2011" }, scans.Task.Result);
        }
    }
}
