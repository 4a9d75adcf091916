/*
 * Tests the updater against a Python script run by Stub that serves the update list written to a
 * temporary file. Each test points WebRequest.DefaultWebProxy at the script's port so that web
 * requests go to it. The last test needs no server and copies files locally instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenList_Reloaded.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void ReleasesAreReadFromTheServedList()
        {
            string list = Path.GetTempFileName();
            // There are two releases, the newer one released and the older one not. The <new> in a
            // Changelog becomes a line break, as the changelog assertion checks.
            File.WriteAllText(list, "<LatestVersion>1.0.2</LatestVersion>\n"
                + "<Update>\nVersionNum=1.0.2\nDownload=http://updates.example/a/MasterList.exe\nChangelog=One<new>Two\nReleased=true\n</Update>\n"
                + "<Update>\nVersionNum=1.0.1\nDownload=http://updates.example/b/MasterList.exe\nChangelog=Three\nReleased=false\n</Update>");
            using (Stub server = new Stub("updates.py", list, list))
            {
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
                Assert.Equal("1.0.2", Updater.GetLatestVersion());
                List<MLReleaseItem> releases = Updater.GetReleases();
                // Releases come back in the order the list gives them, which is newest first here.
                Assert.Equal(new[] { "1.0.2", "1.0.1" }, releases.Select(release => release.MLVersion));
                Assert.Equal(new[] { "One\nTwo", "Three" }, releases.Select(release => release.MLChangelog));
                Assert.Equal("http://updates.example/b/MasterList.exe", releases[1].MLDownload);
                Assert.Equal(new[] { true, false }, releases.Select(release => release.MLAvailable));
            }
        }

        [Fact]
        public void FailedDownloadIsReportedAndNothingIsStarted()
        {
            string list = Path.GetTempFileName();
            // The download link names a file the script does not serve, so the download fails.
            File.WriteAllText(list, "<LatestVersion>1.0.2</LatestVersion>\n"
                + "<Update>\nVersionNum=1.0.2\nDownload=http://updates.example/a/Missing.exe\nChangelog=One\nReleased=true\n</Update>");
            SynchronizationContext previous = SynchronizationContext.Current;
            using (Stub server = new Stub("updates.py", list, list))
            {
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", server.Port);
                // As in the main window, the download completes on this thread's messages.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                try
                {
                    // The only window that opens is the failure message titled MasterList, which
                    // CloseEach closes.
                    Assert.Equal(new[] { "MasterList" }, Dialogs.CloseEach(Updater.UpdateML));
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }

        [Fact]
        public void UnreachableListGivesTheRunningVersion()
        {
            // A port from FreePort has nothing listening on it, so the request fails and
            // GetLatestVersion falls back to Program.Version.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Stub.FreePort());
            Assert.Equal(Program.Version, Updater.GetLatestVersion());
        }

        [Fact]
        public void ContinueUpdateCopiesTheRunningProgram()
        {
            string original = Path.GetTempFileName();
            // With buddycheck set, ContinueUpdate also copies the running program to
            // MLBuddyCheck.exe under the user's application data folder, as the last assertion
            // checks.
            Configuration.PutKey("buddycheck", "1");
            try
            {
                // ContinueUpdate overwrites the given path with the bytes of
                // Application.ExecutablePath.
                Assert.True(Updater.ContinueUpdate(original));
                byte[] running = File.ReadAllBytes(Application.ExecutablePath);
                Assert.Equal(running, File.ReadAllBytes(original));
                string service = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MasterList", "MLBuddyCheck.exe");
                Assert.Equal(running, File.ReadAllBytes(service));
            }
            finally
            {
                Configuration.RemoveKey("buddycheck");
            }
        }
    }
}
