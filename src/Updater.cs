/*
 * Checks a remote update list, offers the newest release and installs it by downloading and
 * launching an updater program. DownloadUpdateFile fetches the list as text, and GetLatestVersion
 * and GetReleases each parse their own fresh copy of it. UpdateCheck compares the latest version
 * with Program.Version, shows the changelog and hands off to UpdateML, which downloads the
 * release, starts it and exits this process. ContinueUpdate copies the running executable over a
 * given path and over the companion copies that configuration enables. Failures mostly turn into
 * null, a fallback version or a message box rather than escaping exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using static RenList_Reloaded.Translation;

namespace RenList_Reloaded
{
    /// <summary>
    /// Read-only record of one release entry parsed from the update list.
    /// </summary>
    public class MLReleaseItem
    {
        public MLReleaseItem(string Version, string Changelog, string Download, bool Available)
        {
            MLVersion = Version;
            MLChangelog = Changelog;
            MLDownload = Download;
            MLAvailable = Available;
        }

        public string MLVersion { get; }
        public string MLChangelog { get; }
        public string MLDownload { get; }
        public bool MLAvailable { get; }
    }
    public class Updater
    {
        /// <summary>
        /// Returns the update list text, or null on any download error, so callers must handle
        /// null.
        /// </summary>
        public static string DownloadUpdateFile()
        {
            try
            {
                WebClient web = new WebClient();
                string UpdateDB = web.DownloadString("http://updates.example/oldie/pub/renegade/masterlist/UpdateDB.MLU");
                web.Dispose();

                return UpdateDB;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null rather than a partial list if any download or parse step throws.
        /// </summary>
        public static List<MLReleaseItem> GetReleases()
        {
            try
            {
                List<MLReleaseItem> ReleaseItems = new List<MLReleaseItem>();
                string UpdateDB = DownloadUpdateFile();
                // Cuts the header from the start of the text through the closing tag, which is 16
                // characters long. For "<LatestVersion>1.2</LatestVersion>", the closing tag is at
                // 18, and 18 + 16 = 34 covers the whole header.
                string LatestVersion = UpdateDB.Substring(UpdateDB.IndexOf("<LatestVersion>"), UpdateDB.IndexOf("</LatestVersion>") + 16);
                // Drops the header by its length, strips opening tags and carriage returns, then
                // splits on closing tags, so each piece holds one release's key=value lines.
                List<string> Splitted = UpdateDB.Remove(0, LatestVersion.Length).Replace("<Update>", "").Replace("\r", "").Split(new string[] { "</Update>" }, StringSplitOptions.None).ToList();
                foreach (var rel in Splitted)
                {
                    // Skips the empty piece left after the final closing tag and any blank gaps.
                    if (!string.IsNullOrWhiteSpace(rel))
                    {

                        List<string> Lines = rel.Split('\n').ToList();
                        // Each key must begin its line, because Remove strips exactly the key's
                        // length (11 for "VersionNum="). A missing key makes First throw, which
                        // the catch turns into null.
                        string VersionNum = Lines.First(x => x.Contains("VersionNum=")).Remove(0, 11);
                        string DownloadText = Lines.First(x => x.Contains("Download=")).Remove(0, 9);
                        // "<new>" markers in the changelog become real line breaks.
                        string ChangelogText = Lines.First(x => x.Contains("Changelog=")).Remove(0, 10).Replace("<new>", "\n");
                        // Convert.ToBoolean takes "True" or "False" in any case; other text throws
                        // and sends the method to null.
                        bool Available = Convert.ToBoolean(Lines.First(x => x.Contains("Released=")).Remove(0, 9));

                        ReleaseItems.Add(new MLReleaseItem(VersionNum, ChangelogText, DownloadText, Available));

                    }
                }

                return ReleaseItems;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns Program.Version when the list can't be fetched or parsed, so an offline check
        /// reports no update.
        /// </summary>
        public static string GetLatestVersion()
        {
            try
            {
                string UpdateDB = DownloadUpdateFile();
                // The first part takes the same header as GetReleases, and Remove(0, 15) drops the
                // 15-character opening tag.
                string Version = UpdateDB.Substring(UpdateDB.IndexOf("<LatestVersion>"), UpdateDB.IndexOf("</LatestVersion>") + 16).Remove(0, 15);
                // Cuts at the closing tag. "1.2</LatestVersion>" becomes "1.2".
                Version = Version.Substring(0, Version.IndexOf("</LatestVersion>"));

                return Version;
            }
            catch (Exception)
            {
                return Program.Version;
            }
        }

        /// <summary>
        /// Starts an asynchronous download, so this method returns before the file arrives. The
        /// rest happens in the completion handler.
        /// </summary>
        public static void UpdateML()
        {
            try
            {
                WebClient wc = new WebClient();
                // Finds the release whose version equals the latest one. GetLatestVersion runs,
                // and downloads the list again, for each release compared. No match makes First
                // throw, which ends in the failure message.
                wc.DownloadFileAsync(new Uri(GetReleases().First(x => x.MLVersion == GetLatestVersion()).MLDownload), Path.GetTempPath() + "\\MLUpdater.exe");
                // Runs once the download finishes. The client is disposed first, whatever the
                // outcome.
                wc.DownloadFileCompleted += (sender, e) =>
                {
                    wc.Dispose();
                    if (e.Error != null || e.Cancelled)
                    {
                        MessageBox.Show(GetString(StringType.AutoUpdate_Failed), "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    // Passes this executable's path at the end of the argument string. The process
                    // exits at once after launching the downloaded program.
                    Process.Start(Path.GetTempPath() + "\\MLUpdater.exe", "update relaunch file?" + Application.ExecutablePath);
                    Environment.Exit(0);
                };


            }
            catch (Exception)
            {
                MessageBox.Show(GetString(StringType.AutoUpdate_Failed), "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Returns false only when an exception occurs. A copy-failure message for a companion
        /// still ends in true.
        /// </summary>
        public static bool ContinueUpdate(string orig_file)
        {
            try
            {
                // Overwrites orig_file with the running executable.
                File.Copy(Application.ExecutablePath, orig_file, true);
                if (Configuration.Exists("buddycheck"))
                {

                    if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList") == false)
                    {
                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList");
                    }

                    if (File.Exists(Application.ExecutablePath))
                    {
                        bool WasRunning = false;
                        // Running copies are killed and awaited before the overwrite, because
                        // Windows keeps a running executable's file locked.
                        if (Process.GetProcessesByName("MLBuddyCheck").Length != 0)
                        {
                            foreach (Process p in Process.GetProcessesByName("MLBuddyCheck"))
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                            WasRunning = true; //It was running, we'll re-open it.
                        }
                        File.Copy(Application.ExecutablePath, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList\\MLBuddyCheck.exe", true);
                        // MLBuddyCheck is restarted only if it had been running, with "buddy
                        // discordrp" when the DiscordRPC setting is "1" and "buddy" otherwise.
                        if (WasRunning)
                        {
                            if (Configuration.ReadValue("DiscordRPC") == "1")
                            {
                                Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList\\MLBuddyCheck.exe", "buddy discordrp");
                            }
                            else
                            {
                                Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList\\MLBuddyCheck.exe", "buddy");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(GetString(StringType.BuddyList_ServiceCopyFail), "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                if (Configuration.Exists("protocol"))
                {

                    if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList") == false)
                    {
                        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList");
                    }

                    if (File.Exists(Application.ExecutablePath))
                    {
                        // MLProtocol is killed before its copy is replaced and, unlike
                        // MLBuddyCheck, is not restarted.
                        if (Process.GetProcessesByName("MLProtocol").Length != 0)
                        {
                            foreach (Process p in Process.GetProcessesByName("MLProtocol"))
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                        }
                        File.Copy(Application.ExecutablePath, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MasterList\\MLProtocol.exe", true);
                    }
                    else
                    {
                        MessageBox.Show(GetString(StringType.Menu_Options_Protocol_CopyFail), "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(GetString(StringType.AutoUpdate_Failed) + "\n\n\n" + ex.Message, "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
        }

        /// <summary>
        /// Silent only hides the up-to-date message. A failed check still shows an error box.
        /// </summary>
        public static void UpdateCheck(bool Silent)
        {
            try
            {
                // Plain string inequality, so any remote version other than Program.Version counts
                // as an update, even an older one.
                if (Program.Version != GetLatestVersion())
                {
                    MLReleaseItem UpdRelease = GetReleases().First(x => x.MLVersion == GetLatestVersion());
                    // %0 is replaced by the latest version and %1 by the changelog, with any
                    // literal "\n" pairs turned into line breaks. Choosing Yes starts the
                    // download.
                    if (MessageBox.Show(GetString(StringType.AutoUpdate_Available).Replace("%0", GetLatestVersion()).Replace("%1", UpdRelease.MLChangelog.Replace("\\n", "\n")), "MasterList", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                    {
                        UpdateML();
                    }
                }
                else
                {
                    if (!Silent)
                    {
                        MessageBox.Show(GetString(StringType.AutoUpdate_Latest), "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }
            catch (Exception)
            {
                // Reached when, for example, no release matches the latest version and First
                // throws.
                MessageBox.Show(GetString(StringType.AutoUpdate_CheckFail), "MasterList", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
    }
}
