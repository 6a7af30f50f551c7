using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommunityInstaller.Cmd;
using Xunit;

namespace CommunityInstaller.Tests
{
    public class CheckForUpdateTests
    {
        /// <summary>
        /// Each call builds a new instance, so a check sees the state a separate run of the program
        /// would see, not state held in one object.
        /// </summary>
        private static BackgroundTransfer Transfer() => new BackgroundTransfer(new ConsoleLogManager(), TestFolder.Analytics);

        [Fact]
        public void AnswersFromTheBackgroundTransferBeforeTheFeed()
        {
            using (var folder = new TestFolder())
            using (var server = new TestServer())
            {
                // No job exists yet, so both checks report UpdateNotAvailable, and the first also
                // logs that there is no local installation.
                server.Files["setup.exe"] = new byte[] { 1, 2, 3 };
                Assert.Equal((int)UpdateHandlerStatus.UpdateNotAvailable, folder.Run("check-for-update", "--check-available"));
                Assert.Contains("No local installation found. No update", folder.Log);
                Assert.Equal((int)UpdateHandlerStatus.UpdateNotAvailable, folder.Run("check-for-update", "--check-download"));

                // With Open reset, the server holds its answer for up to 30 seconds, so the
                // download stays in progress until Open is set again.
                server.Open.Reset();
                // Started on a pool thread so the test can go on while the server holds the
                // response.
                var download = Task.Run(() => Transfer().StartDownloadAsync(server.Url + "setup.exe", null));
                // Checked once the transfer has reached the server: a job is created suspended,
                // and CurrentState cancels a suspended job.
                Assert.True(server.Requested.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(BackgroundTransferState.DownloadInProgress, Transfer().CurrentState);
                // A running job makes the command report it rather than start a second download.
                Assert.Equal((int)UpdateHandlerStatus.AlreadyDownloadingInBackground, folder.Run("check-for-update", "--background-download"));

                server.Open.Set();
                download.Wait();
                Assert.Equal((int)UpdateHandlerStatus.AlreadyDownloaded, folder.Run("check-for-update", "--check-download"));
                // Cancelling the finished job clears the queue, so the next StartDownloadAsync is
                // not refused (starting while a job exists throws, as the next test shows).
                Transfer().CancelCurrentJob();

                // The server answers 404 for missing.exe, so the stub puts the job in ERROR, which
                // is reported as DownloadError.
                Transfer().StartDownloadAsync(server.Url + "missing.exe", null).Wait();
                Assert.Equal(BackgroundTransferState.DownloadError, Transfer().CurrentState);
                // The check treats the failed job as no update and clears it, so the state is Idle
                // afterwards.
                Assert.Equal((int)UpdateHandlerStatus.UpdateNotAvailable, folder.Run("check-for-update", "--check-download"));
                Assert.Equal(BackgroundTransferState.Idle, Transfer().CurrentState);
            }
        }

        [Fact]
        public void BackgroundTransferDownloadsCompletesAndCancels()
        {
            using (var server = new TestServer())
            {
                server.Files["setup.exe"] = new byte[] { 1, 2, 3 };
                var transfer = Transfer();

                // The fallback passed here is the download URL itself, and the test expects
                // CompleteAsync to give null for it.
                transfer.StartDownloadAsync(server.Url + "setup.exe", server.Url + "setup.exe").Wait();
                // A completed job that hasn't been collected blocks a new download, and the
                // refusal leaves it DownloadComplete.
                Assert.Throws<InvalidOperationException>(() => transfer.StartDownloadAsync(server.Url + "setup.exe", null).GetAwaiter().GetResult());
                Assert.Equal(BackgroundTransferState.DownloadComplete, transfer.CurrentState);
                // Completing moves the stub's ".bits" temporary file to the local name and removes
                // the job file, so the state goes back to Idle.
                var (path, fallbackUrl) = transfer.CompleteAsync().Result;
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
                Assert.Null(fallbackUrl);
                Assert.Equal(BackgroundTransferState.Idle, transfer.CurrentState);
                File.Delete(path);

                transfer.StartDownloadAsync(server.Url + "setup.exe", null).Wait();
                transfer.CancelCurrentJob();
                Assert.Equal(BackgroundTransferState.Idle, transfer.CurrentState);
                // The job was cancelled before completion, so its data never reached the final
                // name; Cancel deletes only the temporary file.
                Assert.False(File.Exists(path));

                // A server that can't be reached is a transient error: BITS goes on trying.
                var closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                // Port 0 makes the system pick a free port; stopping the listener right away
                // leaves nothing there, so the connection is refused, Resume catches the error and
                // sets TRANSIENT_ERROR, reported as DownloadInProgress.
                var port = ((IPEndPoint)closed.LocalEndpoint).Port;
                closed.Stop();
                transfer.StartDownloadAsync($"http://127.0.0.1:{port}/setup.exe", null).Wait();
                Assert.Equal(BackgroundTransferState.DownloadInProgress, transfer.CurrentState);
                transfer.CancelCurrentJob();
            }
        }

        /// <summary>
        /// The first item is version 30, with a full installer, deltas from versions 20 and 10 (the
        /// second without a length) and an OS requirement. The second item is version 40, and its
        /// visibility is filled in by Parse.
        /// </summary>
        private const string Feed = @"<?xml version=""1.0""?>
<rss version=""2.0"" xmlns:sparkle=""http://www.andymatuschak.org/xml-namespaces/sparkle"" xmlns:docker=""http://www.docker.com/docker-for-windows"">
  <channel>
    <item>
      <pubDate>Tue, 01 Dec 2026 10:00:00 GMT</pubDate>
      <sparkle:minimumSystemVersion>[BuildNumber] &gt;= 17134</sparkle:minimumSystemVersion>
      <enclosure url=""http://host/plain-3.exe"" docker:url=""http://host/full-3.exe"" length=""3145728"" sparkle:version=""30"" sparkle:shortVersionString=""3.0.0"" />
      <sparkle:deltas>
        <enclosure url=""http://host/delta-20-30.exe"" length=""1024"" sparkle:deltaFrom=""20"" />
        <enclosure url=""http://host/delta-10-30.exe"" sparkle:deltaFrom=""10"" />
      </sparkle:deltas>
    </item>
    <item>
      <visibility>VISIBILITY</visibility>
      <enclosure url=""http://host/full-4.exe"" length=""4"" sparkle:version=""40"" sparkle:shortVersionString=""4.0.0"" />
    </item>
  </channel>
</rss>";

        /// <summary>
        /// The user id feeds the rollout group that is checked against the second item's
        /// visibility.
        /// </summary>
        private static AppcastParser Parse(string visibility, string installedDisplayVersion = "2.0.0", bool canary = false, bool paying = false, bool? force = null) =>
            new AppcastParser(new ConsoleLogManager().GetLog<AppcastParser>(), Feed.Replace("VISIBILITY", visibility), installedDisplayVersion, canary, paying, force, "user-1");

        [Fact]
        public void ChecksTheFeedOfTheInstallationAndDownloadsTheUpdate()
        {
            using (var folder = new TestFolder())
            using (var server = new TestServer())
            {
                // Enclosure hosts are rewritten to the test server. Only the delta from 20 is
                // served, so the installed version 20 must lead to that delta.
                server.Files["appcast.xml"] = System.Text.Encoding.UTF8.GetBytes(Feed.Replace("VISIBILITY", "0").Replace("http://host/", server.Url));
                server.Files["delta-20-30.exe"] = new byte[] { 1, 2, 3 };
                folder.Run("install", "-package", folder.Package("v20", TestFolder.Manifest("20", extra: $", \"channelUrl\": \"{server.Url}appcast.xml\"")));

                Assert.Equal((int)UpdateHandlerStatus.UpdateAvailable, folder.Run("check-for-update", "--check-available"));
                // The test expects UpToDate when force is off.
                Assert.Equal((int)UpdateHandlerStatus.UpToDate, folder.Run("check-for-update", "--force=false"));
                // The test channel URL overrides the feed of the installation; a 404 for it is a
                // TechnicalError.
                Assert.Equal((int)UpdateHandlerStatus.TechnicalError, folder.Run("check-for-update", "--check-available", "--test-channel-url=" + server.Url + "missing.xml"));

                Assert.Equal((int)UpdateHandlerStatus.DownloadingInBackground, folder.Run("check-for-update", "--background-download"));
                var (path, fallbackUrl) = Transfer().CompleteAsync().Result;
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
                // The fallback is the docker:url of the chosen item, the full installer, not the
                // plain url.
                Assert.Equal(server.Url + "full-3.exe", fallbackUrl);
                File.Delete(path);
            }
        }

        [Fact]
        public void AppcastParserReadsTheItemAndChoosesTheInstaller()
        {
            var parser = Parse("0");

            Assert.Equal("30", parser.Version);
            Assert.Equal("3.0.0", parser.ShortVersionString);
            Assert.Equal("[BuildNumber] >= 17134", parser.MinimumSystemVersion);
            Assert.Equal("Tue, 01 Dec 2026 10:00:00 GMT", parser.PubDate);
            // FullInstallerUrl comes from docker:url (full-3.exe), not from url (plain-3.exe).
            Assert.Equal("http://host/full-3.exe", parser.FullInstallerUrl);
            // A matching deltaFrom picks that delta with its length. A delta without a length
            // gives 0. No match (5) falls back to the full installer with the enclosure's length
            // of 3145728.
            Assert.Equal(("http://host/delta-20-30.exe", 1024L), parser.Installer("20"));
            Assert.Equal(("http://host/delta-10-30.exe", 0L), parser.Installer("10"));
            Assert.Equal(("http://host/full-3.exe", 3145728L), parser.Installer("5"));
        }

        [Fact]
        public void AppcastParserTakesTheSecondItemForTheRolloutGroup()
        {
            // Visibility 100 or a value that isn't a number gives item 40; canary users get 40
            // even at visibility 0. A visibility of 99 with paying gives 30. An installed version
            // past 3.0.0 gives 40 at visibility 0, and force false gives 30 at visibility 100.
            Assert.Equal("40", Parse("100").Version);
            Assert.Equal("40", Parse("not a number").Version);
            Assert.Equal("40", Parse("0", canary: true).Version);
            Assert.Equal("30", Parse("99", paying: true).Version);
            Assert.Equal("30", Parse("0").Version);
            Assert.Equal("40", Parse("0", installedDisplayVersion: "3.1.0").Version);
            Assert.Equal("30", Parse("100", force: false).Version);

            // The group of a user is the CRC-32 of the released display version and the user id, modulo 100.
            var group = (int)(new Crc32().Get(System.Text.Encoding.ASCII.GetBytes("3.0.0user-1")) % 100);
            // The group is 0 to 99 and the second item is taken only when the group is below the
            // visibility, so group+1 selects 40 and group itself selects 30.
            Assert.Equal("40", Parse((group + 1).ToString()).Version);
            Assert.Equal("30", Parse(group.ToString()).Version);
        }

        [Fact]
        public void BuildComparerComparesNumbersByValueAndOtherVersionsByDifference()
        {
            var comparer = new BuildComparer();
            // Numeric builds compare by value; as strings, "99" would sort after "100". Equal
            // numbers are not superior.
            Assert.True(comparer.IsVersionSuperior("99", "100"));
            Assert.False(comparer.IsVersionSuperior("100", "99"));
            Assert.False(comparer.IsVersionSuperior("100", "100"));
            // Non-numeric versions count as superior whenever they differ, so "1.2" against "1.1"
            // is true.
            Assert.True(comparer.IsVersionSuperior("1.2", "1.1"));
            Assert.False(comparer.IsVersionSuperior("1.2", "1.2"));
        }

        [Fact]
        public void OsVersionPreRequisiteMatchesThisWindowsVersion()
        {
            // stubs/windows-version.sh writes build 19045.3803, Client, Professional.
            var logs = new ConsoleLogManager();
            // Conditions are joined by &&, and | lists accepted values: build 19045 is at least
            // 17134 and Client is one of Client and Server.
            Assert.True(new OsVersionPreRequisite(logs) { Expression = "[BuildNumber] >= 17134 && [InstallationType] = Client | Server" }.IsFullFilled);
            Assert.True(new OsVersionPreRequisite(logs) { Expression = "[CanRunWSL2] = true" }.IsFullFilled);
            // The build condition holds, but UBR 3803 is not above 4000, so the whole expression
            // fails.
            Assert.False(new OsVersionPreRequisite(logs) { Expression = "[BuildNumber] >= 19045 && [UBR] > 4000" }.IsFullFilled);
        }
    }
}
