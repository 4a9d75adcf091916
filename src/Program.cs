using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace RenList_Reloaded
{
    public static class Program
    {
        /// <summary>
        /// This build's version; Updater compares it with the update list's LatestVersion.
        /// </summary>
        public const string Version = "1.0.0";
        /// <summary>
        /// The tray icon that BuddyCheck shows its notifications on.
        /// </summary>
        public static NotifyIcon ni = new NotifyIcon() { Icon = SystemIcons.Information, Text = Translation.GetString(StringType.TrayIcon_Text) };

        /// <summary>
        /// No arguments: the main window. "buddy" or "buddy discordrp": the buddy check service.
        /// "update relaunch file?path": the updater run that Updater.UpdateML starts.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length > 0 && args[0] == "buddy")
            {
                BuddyService(args.Length > 1 && args[1] == "discordrp");
            }
            else if (args.Length > 0 && args[0] == "update")
            {
                // UpdateML passes the path unquoted, so a path with spaces comes in several
                // arguments.
                string line = string.Join(" ", args);
                string path = line.Substring(line.IndexOf("file?") + 5);
                Updater.ContinueUpdate(path);
                if (Array.IndexOf(args, "relaunch") != -1)
                    Process.Start(path);
            }
            else
            {
                Application.Run(MainWindow());
            }
        }

        static Form MainWindow()
        {
            Form window = new Form() { Text = Translation.GetString(StringType.Title), Width = 640, Height = 480 };
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(Translation.GetString(StringType.AutoUpdate_CheckForUpdates), null, (sender, e) => Updater.UpdateCheck(false));
            menu.Items.Add(Translation.GetString(StringType.Menu_Exit), null, (sender, e) => window.Close());
            window.MainMenuStrip = menu;
            window.Controls.Add(menu);
            window.Shown += (sender, e) => Updater.UpdateCheck(true);
            return window;
        }

        /// <summary>
        /// Checks for the buddies at start and then every minute, on the UI thread, until the
        /// program is ended.
        /// </summary>
        static void BuddyService(bool discord)
        {
            if (discord)
                RPCController.Start();
            Timer timer = new Timer() { Interval = 60000 };
            timer.Tick += (sender, e) => BuddyPass();
            timer.Start();
            BuddyPass();
            Application.Run();
        }

        static void BuddyPass()
        {
            try
            {
                BuddyCheck.RefreshList();
                foreach (string nick in (Configuration.ReadValue("buddies") ?? "").Split(','))
                    BuddyCheck.CheckForBuddy(nick);
            }
            catch (Exception)
            {
                // A pass that fails, such as with the master unreachable, is skipped.
            }
        }
    }
}
