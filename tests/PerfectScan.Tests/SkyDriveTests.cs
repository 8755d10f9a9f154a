/*
 * Tests SkyDriveClient through Microsoft.Live's LiveAuthClient and LiveConnectClient, whose static
 * members here can force sign-in failures and read stored file bytes. SignIn and Root assert
 * success before returning, so a later test starts from a logged-in client and the root's id.
 * Listings give folder names and ids at matching indexes, which is how a new folder's id is found
 * before uploading into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.Live;
using SkyDrive;
using Xunit;

namespace PerfectScan.Tests
{
    public class SkyDriveTests
    {
        static SkyDriveClient SignIn()
        {
            var client = new SkyDriveClient();
            // Sign-in must give OK and leave LoggedIn set.
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.Authenticate(s => done(s))));
            Assert.True(client.LoggedIn);
            return client;
        }

        static Tuple<string, string> Root(SkyDriveClient client)
        {
            // Returns the root's id and its upload location.
            var root = Async.Wait<Tuple<string, string, HttpStatusCode>>(done => client.GetRootDir((id, upload, s) => done(Tuple.Create(id, upload, s))));
            Assert.Equal(HttpStatusCode.OK, root.Item3);
            return Tuple.Create(root.Item1, root.Item2);
        }

        class Listing
        {
            public List<string> SubDirs, SubDirIds, Files;
            public HttpStatusCode Status;
        }

        static Listing List(SkyDriveClient client, string id)
        {
            // Keeps names, ids and files, and drops the upload ids.
            return Async.Wait<Listing>(done => client.GetDirContents(id, (upload, subDirs, ids, uploadIds, files, s) =>
                done(new Listing { SubDirs = subDirs, SubDirIds = ids, Files = files, Status = s })));
        }

        [Fact]
        public void AFailedSignInIsReportedAsAServerError()
        {
            // Every sign-in fails with this exception until it is cleared in finally, so later
            // tests can sign in again.
            LiveAuthClient.FailSignIns(new Exception("The user cancelled the sign-in."));
            try
            {
                var client = new SkyDriveClient();
                Assert.Equal(HttpStatusCode.InternalServerError, Async.Wait<HttpStatusCode>(done => client.Authenticate(s => done(s))));
                // A failed sign-in is reported as InternalServerError and leaves the client logged
                // out.
                Assert.False(client.LoggedIn);
            }
            finally
            {
                LiveAuthClient.FailSignIns(null);
            }
        }

        [Fact]
        public void GivesTheRootFolder()
        {
            var root = Root(SignIn());
            Assert.NotEqual("", root.Item1);
            Assert.NotEqual("", root.Item2);
        }

        [Fact]
        public void CreatesAFolderThatIsListedAndUploadsAFileIntoIt()
        {
            var client = SignIn();
            string rootId = Root(client).Item1;
            // A fresh GUID makes the name unique, so IndexOf finds the folder this test made.
            string name = "Scans " + Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done => client.CreateDirectory(rootId, name, s => done(s))));

            var root = List(client, rootId);
            Assert.Equal(HttpStatusCode.OK, root.Status);
            int at = root.SubDirs.IndexOf(name);
            Assert.True(at >= 0);
            string folderId = root.SubDirIds[at];

            byte[] bytes = File.ReadAllBytes(TestData.PathOf("grey.jpg"));
            Assert.Equal(HttpStatusCode.OK, Async.Wait<HttpStatusCode>(done =>
                client.UploadFile("Scan1.jpeg", new MemoryStream(bytes), folderId, "", s => done(s))));
            Assert.Equal(new[] { "Scan1.jpeg" }, List(client, folderId).Files);
            // Reads the stored bytes directly to compare them with what was sent.
            Assert.Equal(bytes, LiveConnectClient.GetFileBytes(folderId, "Scan1.jpeg"));
        }

        [Fact]
        public void ListingAnUnknownFolderFails()
        {
            var listing = List(SignIn(), "folder.unknown");
            // A failed listing reports InternalServerError and passes null lists.
            Assert.Equal(HttpStatusCode.InternalServerError, listing.Status);
            Assert.Null(listing.SubDirs);
        }
    }
}
