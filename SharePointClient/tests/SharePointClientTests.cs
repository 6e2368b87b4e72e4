/*
 * Drives WSLists and WSCopy over HTTP against a SiteServer and checks both what they return and
 * what the server wrote to disk. The constructor copies the "site" folder beside the test assembly
 * into a temporary directory, finds a free port and starts the server there. Dispose stops the
 * server and deletes the directory, so no test sees another's uploads or check-outs. Lists() and
 * Copy() build clients for alice, and their password argument lets a test be refused.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SharePointClient;
using SharePointServer;
using Xunit;

// Globals is process-wide and WSLists.Initialize clears g_spDataMap: no test may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePointClient.Tests
{
    /// <summary>
    /// Each test starts the SharePoint server stand-in on a free loopback port over a fresh copy of
    /// the sample site, with the user alice and the password secret.
    /// </summary>
    public class SharePointClientTests : IDisposable
    {
        /// <summary>
        /// A random name keeps each test's copy of the site apart; Dispose deletes it with
        /// everything written into it, including upload.txt.
        /// </summary>
        readonly string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string url;
        readonly SiteServer server;

        public SharePointClientTests()
        {
            string sample = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "site");
            // Directories are made first so each File.Copy below has its target folder; Replace
            // maps each sample path onto the same path under site.
            foreach (string dir in Directory.GetDirectories(sample, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(sample, site));
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
                System.IO.File.Copy(file, file.Replace(sample, site));
            // Port 0 lets the system pick a free port; the probe stops again so the server can
            // bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server gets the url with a trailing slash, the clients the same url without it.
            server = new SiteServer(site, url + "/", "alice", "secret");
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(site, true);
        }

        WSLists Lists(string password = "secret")
        {
            WSLists lists = new WSLists();
            lists.Initialize("", 0, "", "", "alice", password, "", url);
            return lists;
        }

        WSCopy Copy(string password = "secret")
        {
            WSCopy copy = new WSCopy();
            copy.Initialize("", 0, "", "", "alice", password, "", url);
            return copy;
        }

        string LocalFile(string text)
        {
            string file = Path.Combine(site, "upload.txt");
            System.IO.File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void InitializeKeepsOneContextPerKeyWithWindowsCredentials()
        {
            WSLists lists = new WSLists();
            lists.Initialize("", 0, "", "", "alice", "secret", "CORP", url);
            new WSCopy().Initialize("", 0, "", "", "alice", "secret", "CORP", url);

            // Assert.Single shows that the WSLists and the WSCopy with the same url, user and
            // password share one entry; with the domain CORP it holds Windows credentials and no
            // claims helper.
            SPData data = Assert.Single(Globals.g_spDataMap).Value;
            Assert.Equal(url, data.ctx.Url);
            Assert.Null(data.claimsHelper);
            Assert.Equal("CORP", ((NetworkCredential)data.credentials).Domain);
            Assert.True(lists.GetServerRelativeUrlAndTitle(out _, out _, out string error), error);

            // An online site with no domain signs in with the user name as given.
            new WSLists().Initialize("", 0, "", "", "alice@contoso.com", "secret", "", "https://contoso.sharepoint.com");
            new WSCopy().Initialize("", 0, "", "", "alice@contoso.com", "other", "", "https://contoso.sharepoint.com");
            // Whatever credentials each online entry ended up with, asking them for a credential
            // gives back the user name unchanged, with no domain added.
            foreach (SPData online in Globals.g_spDataMap.Values)
                Assert.Equal("alice@contoso.com", online.credentials.GetCredential(new Uri(url), "Basic").UserName);
        }

        [Fact]
        public void UploadFileWritesTheFileIntoTheLibrary()
        {
            // The destination url may carry a plain space; on success the code is 0 and the text
            // lands in the library's folder on disk.
            Assert.True(Copy().UploadFile(url + "/Shared Documents/new.txt", LocalFile("uploaded"), out string error, out int code), error);
            Assert.Equal(0, code);
            Assert.Equal("uploaded", System.IO.File.ReadAllText(Path.Combine(site, "Shared Documents", "new.txt")));
        }

        [Fact]
        public void DownloadFileWritesTheServersFile()
        {
            string local = Path.Combine(site, "down.txt");
            // The source url is already escaped with %20; the expected text ends in the sample
            // file's newline.
            Assert.True(Copy().DownloadFile(url + "/Shared%20Documents/Readme.txt", local, out string error), error);
            Assert.Equal("Welcome to the sample site.\n", System.IO.File.ReadAllText(local));
        }

        [Fact]
        public void GetServerRelativeUrlAndTitleReadsTheWeb()
        {
            Assert.True(Lists().GetServerRelativeUrlAndTitle(out string serverRelativeUrl, out string title, out string error), error);
            Assert.Equal("/", serverRelativeUrl);
            Assert.Equal("Sample Site", title);
        }

        [Fact]
        public void CheckoutFileChecksOutOnce()
        {
            WSLists lists = Lists();
            Assert.True(lists.CheckoutFile(url + "/Shared Documents/Readme.txt", "", "", out string error), error);
            // A second check-out of the same file fails with the server's message.
            Assert.False(lists.CheckoutFile(url + "/Shared Documents/Readme.txt", "", "", out error));
            Assert.Contains("is checked out", error);
        }

        [Fact]
        public void CheckInFileChecksInWhatIsCheckedOut()
        {
            WSLists lists = Lists();
            lists.CheckoutFile(url + "/Archive/Notes.txt", "", "", out string error);
            // Check-in type "1" is read as a number; checking in again fails because the first
            // check-in released the file.
            Assert.True(lists.CheckInFile(url + "/Archive/Notes.txt", "done", "1", out error), error);
            Assert.False(lists.CheckInFile(url + "/Archive/Notes.txt", "again", "1", out error));
            Assert.Contains("is not checked out", error);
        }

        [Fact]
        public void GetVersioningTypeForFileFollowsTheLibrary()
        {
            WSLists lists = Lists();
            string readme = url + "/Shared Documents/Readme.txt";
            // Checking in with type "0" in Shared Documents leaves the file at minor version 1, so
            // the answer is type 0, minor 1.
            lists.CheckoutFile(readme, "", "", out string error);
            lists.CheckInFile(readme, "minor", "0", out error);
            Assert.True(lists.GetVersioningTypeForFile(readme, out int type, out int minor, out error), error);
            Assert.Equal(new[] { 0, 1 }, new[] { type, minor });

            // Archive answers type 2 with minor -1, and the Team library, read through its
            // subsite's own WSLists, type 1 with minor -1.
            Assert.True(lists.GetVersioningTypeForFile(url + "/Archive/Notes.txt", out type, out minor, out error), error);
            Assert.Equal(new[] { 2, -1 }, new[] { type, minor });

            lists.GetSubSites(out ISubSiteCollection subsites, out error);
            Assert.True(subsites.GetSubSite(0).GetVersioningTypeForFile(url + "/Team/Team Documents/Plan.txt", out type, out minor, out error), error);
            Assert.Equal(new[] { 1, -1 }, new[] { type, minor });

            // A file under the Tasks list, which GetDocumentLibraries does not report, gives
            // false, -1 in both outs and an empty message.
            Assert.False(lists.GetVersioningTypeForFile(url + "/Lists/Tasks/1.txt", out type, out minor, out error));
            Assert.Equal(new[] { -1, -1 }, new[] { type, minor });
            Assert.Equal("", error);
        }

        [Fact]
        public void GetDocumentLibrariesListsOnlyLibraries()
        {
            Assert.True(Lists().GetDocumentLibraries(out string[] names, out string error), error);
            // Only Documents and Archive come back as libraries, each given as title;folder.
            Assert.Equal(new[] { "Documents;Shared Documents", "Archive;Archive" }, names);

            // A site whose last segment begins a library's name keeps the whole name.
            WSLists team = new WSLists();
            team.Initialize("", 0, "", "", "alice", "secret", "", url + "/Team");
            Assert.True(team.GetDocumentLibraries(out names, out error), error);
            // Initialized directly on url/Team, the folder part is the bare library name; compare
            // "Team/Team Documents" for the same library reached through GetSubSites below.
            Assert.Equal(new[] { "Team Documents;Team Documents" }, names);
        }

        [Fact]
        public void GetFolderContentReadsAListAndAFolder()
        {
            WSLists lists = Lists();
            // A list title reads the list's root: files come back by name with type 1, folders by
            // server-relative url with type 0, and every url is absolute and escaped.
            Assert.True(lists.GetFolderContent("Documents", out string[] names, out string[] urls, out int[] types, out string error), error);
            Assert.Equal(new[] { "Readme.txt", "/Shared Documents/Reports" }, names);
            Assert.Equal(new[] { url + "/Shared%20Documents/Readme.txt", url + "/Shared%20Documents/Reports" }, urls);
            Assert.Equal(new[] { 1, 0 }, types);

            // The folder entry "/Shared Documents/Reports" goes straight back in; its slash makes
            // it a folder path rather than a list title.
            Assert.True(lists.GetFolderContent(names[1], out names, out urls, out types, out error), error);
            Assert.Equal(new[] { "Q1.txt" }, names);
            Assert.Equal(new[] { url + "/Shared%20Documents/Reports/Q1.txt" }, urls);
            Assert.Equal(new[] { 1 }, types);
        }

        [Fact]
        public void GetSubSitesAnswersForEachSubweb()
        {
            Assert.True(Lists().GetSubSites(out ISubSiteCollection subsites, out string error), error);
            // The sample site has one subweb, and its WSLists answers for /Team with its own title
            // and libraries.
            Assert.Equal(1, subsites.Count);
            WSLists team = subsites.GetSubSite(0);
            Assert.True(team.GetServerRelativeUrlAndTitle(out string serverRelativeUrl, out string title, out error), error);
            Assert.Equal(new[] { "/Team", "Team Site" }, new[] { serverRelativeUrl, title });
            Assert.True(team.GetDocumentLibraries(out string[] libraries, out error), error);
            Assert.Equal(new[] { "Team Documents;Team/Team Documents" }, libraries);
            Assert.True(team.GetFolderContent("Team Documents", out string[] names, out string[] urls, out int[] types, out error), error);
            Assert.Equal(new[] { "Plan.txt" }, names);
            Assert.Equal(new[] { url + "/Team/Team%20Documents/Plan.txt" }, urls);
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            Assert.False(Lists("wrong").GetServerRelativeUrlAndTitle(out _, out _, out string error));
            // A wrong password fails both the lists call, with an access denied message, and the
            // upload, with code -1 and no file written.
            Assert.Contains("Access denied", error);
            Assert.False(Copy("wrong").UploadFile(url + "/Shared Documents/new.txt", LocalFile("x"), out error, out int code));
            Assert.Equal(-1, code);
            Assert.False(System.IO.File.Exists(Path.Combine(site, "Shared Documents", "new.txt")));
        }

        [Fact]
        public void AFileThatDoesNotExistIsReported()
        {
            Assert.False(Lists().CheckoutFile(url + "/Shared Documents/None.txt", "", "", out string error));
            // A server file that does not exist gives exactly "File Not Found."; a local file that
            // does not exist fails the upload with its name in the error.
            Assert.Equal("File Not Found.", error);
            Assert.False(Copy().UploadFile(url + "/Shared Documents/None.txt", Path.Combine(site, "none.txt"), out error, out int code));
            Assert.Equal(-1, code);
            Assert.Contains("none.txt", error);
        }

        [Fact]
        public void ABadCheckinTypeOrListTitleIsReported()
        {
            WSLists lists = Lists();
            lists.CheckoutFile(url + "/Shared Documents/Readme.txt", "", "", out string error);
            // A check-in type that is not a number fails with a format message.
            Assert.False(lists.CheckInFile(url + "/Shared Documents/Readme.txt", "", "major", out error));
            Assert.Contains("not in a correct format", error);

            // An unknown list title fails with names set to an empty array rather than null.
            Assert.False(lists.GetFolderContent("Nope", out string[] names, out _, out _, out error));
            Assert.Empty(names);
            Assert.StartsWith("List 'Nope' does not exist", error);
        }

        [Fact]
        public void AnUploadIntoAMissingFolderGivesTheServersText()
        {
            // Uploading into a folder that does not exist passes the server's text on unchanged,
            // with code -1.
            Assert.False(Copy().UploadFile(url + "/Shared Documents/Missing/new.txt", LocalFile("x"), out string error, out int code));
            Assert.Equal(-1, code);
            Assert.Equal("The folder /Shared Documents/Missing/ does not exist.", error);
        }
    }
}
