/*
 * Queries every server listed by GameSpy.GetAllRenServersIPByGSA, keeps each server's key/value
 * reply in one shared static list, and scans those replies for player nicks. RefreshList fills
 * that list, and FindPlayerInServers, GetPlayerTeamByName and CheckForBuddy only read it, so a
 * refresh must come first or they see the previous or an empty list. CheckForBuddy looks for one
 * buddy nick and shows a tray balloon once while that nick stays online. When it sees the user's
 * stored nick, it passes that server's players to DiscordRPC, which fills RPCValues and updates
 * the presence; otherwise the presence is restarted.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace RenList_Reloaded
{
    /// <summary>
    /// Team data handed to the presence: display text, image name and TeamID value.
    /// </summary>
    public class RPCTeamClass 
    {
        public string Name;
        public string Image;
        public TeamID TeamID;
    }

    public class BuddyCheck
    {
# pragma warning disable CS0414
        /// <summary>
        /// Reset at the start of each CheckForBuddy pass and set once the buddy nick appears on any
        /// server; it is that method's return value.
        /// </summary>
        static bool Found = false;
        /// <summary>
        /// True after DiscordRPC found the user's server; false when the given players lack the
        /// stored nick.
        /// </summary>
        public static bool ingame = false;
# pragma warning restore CS0414
        /// <summary>
        /// Marks that the stored nick was seen in the current pass, so DiscordRPC runs at most once
        /// per CheckForBuddy call.
        /// </summary>
        public static bool FoundSelf = false;
        /// <summary>
        /// One reply per server, each with added "hostip" and "gsaport" entries; rebuilt only by
        /// RefreshList.
        /// </summary>
        static List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
        /// <summary>
        /// Nicks whose online balloon has already been shown.
        /// </summary>
        static List<string> Notified = new List<string>();
        static List<string> Current = new List<string>();
        /// <summary>
        /// Handler currently attached to the tray icon's balloon click, kept so it can be detached
        /// before the next one is added.
        /// </summary>
        static EventHandler Clicked;
        /// <summary>
        /// Clears first, so servers missing from the new listing drop out; the endpoint is stored
        /// so a balloon click can rebuild it.
        /// </summary>
        public static void RefreshList()
        {
            data.Clear();
            foreach (IPEndPoint ip in GameSpy.GetAllRenServersIPByGSA())
            {
                Dictionary<string, string> server = GameSpy.GetGSData(ip);
                server.Add("hostip", ip.Address.ToString());
                server.Add("gsaport", ip.Port.ToString());
                data.Add(server);
            }
        }
        /// <summary>
        /// Returns the first server, in list order, with any key containing "player_" whose value
        /// equals the name exactly (case-sensitive); null when none matches or the list is empty.
        /// </summary>
        public static Dictionary<string, string> FindPlayerInServers(string name)
        {
            foreach(Dictionary<string, string> Dict in data)
            {
                
                foreach(var Key in Dict)
                {
                    if(Key.Key.Contains("player_") && Key.Value == name)
                    {
                        return Dict;
                    }
                }
            }
            return null;
        }
        public static RPCTeamClass GetPlayerTeamByName(Dictionary<string, string> Server, string Name)
        {
            int PlayerIndex = -1;
            int TeamId = -4;
            string imagetext = "Unknown";
            string imagename = "";
            foreach(var Key in Server)
            {
                if(Key.Key.Contains("player_") && Key.Value == Name)
                {
                    // "player_12" gives Substring(7, 2) = "12". The loop does not stop, so the
                    // last matching key wins; a non-numeric suffix throws FormatException.
                    PlayerIndex = int.Parse(Key.Key.Substring(7, Key.Key.Length - 7));
                }
            }
            // An index of -1 means "not found", and null is returned.
            if(PlayerIndex == -1)
            {
                return null;
            }
            // Without a matching "team_" entry the result is text "Unknown", an empty image and
            // TeamID -4.
            if(Server.ContainsKey("team_" + PlayerIndex))
            {
                string Team = Server["team_" + PlayerIndex];
                // Numeric team codes map directly; any number outside the listed cases becomes 2
                // with text "Unknown".
                if(int.TryParse(Team, out TeamId))
                {
                    switch(TeamId)
                    {
                        case 0:
                            imagetext = "Nod";
                            imagename = "team0";
                            break;
                        case 1:
                            imagetext = "GDI";
                            imagename = "team1";
                            break;
                        case -2:
                            imagetext = "Neutral Friendly";
                            imagename = "team2";
                            break;
                        case -4:
                            imagetext = "Spectator";
                            imagename = "team2";
                            break;
                        case 2:
                            imagetext = "Neutral Benign";
                            imagename = "team2";
                            break;
                        case -1:
                            imagetext = "Neutral Enemy";
                            imagename = "team-1";
                            break;
                        default:
                            TeamId = 2;
                            imagename = "team2";
                            imagetext = "Unknown";
                            break;
                    }
                } else
                {
                    // Named teams match case-insensitively, and the server's own spelling is kept
                    // as display text unless the name is unrecognised.
                    imagetext = Team;
                    switch(Team.ToUpper())
                    {
                        case "NOD":
                            TeamId = 0;
                            imagename = "team0";
                            break;
                        case "GDI":
                            TeamId = 1;
                            imagename = "team1";
                            break;
                        case "NEUTRAL":
                            TeamId = 2;
                            imagename = "team2";
                            break;
                        case "RENEGADE":
                            TeamId = -1;
                            imagename = "team-1";
                            break;
                        case "MUTANT":
                            TeamId = -1;
                            imagename = "team-1";
                            break;
                        default:
                            TeamId = 2;
                            imagename = "team2";
                            imagetext = "Unknown";
                            break;
                    }
                }
            }
            return new RPCTeamClass() { Image = imagename, TeamID = (TeamID)TeamId , Name = imagetext};
        }
        /// <summary>
        /// Does nothing unless a nick is stored and the "DiscordRPC" setting is exactly "1".
        /// </summary>
        public static void DiscordRPC(Dictionary<string, string> players)
        {
            if(!Configuration.Exists("nick"))
            {
                return;
            }
            if(Configuration.ReadValue("DiscordRPC") != "1")
            {
                return;
            }
            // Only values are compared, so the renumbered keys CheckForBuddy builds do not matter.
            if (!players.Values.Contains(Configuration.ReadValue("nick")))
            {
                ingame = false;
                RPCController.Restart();
                return;
            }
            // The server is found again in the shared list by nick, taking the first server that
            // contains it.
            Dictionary<string, string> Server = FindPlayerInServers(Configuration.ReadValue("nick"));
            if (Server == null)
                return;
            ingame = true;
            RPCValues.Server = Server["hostname"];
            RPCValues.Map = Server["mapname"];
            RPCTeamClass Team = GetPlayerTeamByName(Server, Configuration.ReadValue("nick"));
            if (Team != null)
            {
                RPCValues.Team = Team.TeamID;
                RPCValues.TeamIcon = Team.Image;
                RPCValues.TeamText = Team.Name;
            }
            // A "00.00.00" value counts as no limit and falls back to elapsed time.
            if (Server.ContainsKey("timeleft") && Server.ContainsKey("timelimit") && Server["timeleft"] != "00.00.00" && Server["timelimit"] != "00.00.00")
            {
                
                var timeleft = DateTime.ParseExact(Server["timeleft"], "HH.mm.ss", CultureInfo.InvariantCulture);
                var timelimit = DateTime.ParseExact(Server["timelimit"], "HH.mm.ss", CultureInfo.InvariantCulture);
                // The match started the time played so far (the time limit less the time left)
                // ago, so "timelimit" 00.30.00 and "timeleft" 00.12.30 give a start 17 min 30 s ago.
                var start = DateTime.UtcNow.Subtract(new TimeSpan(timelimit.Hour, timelimit.Minute, timelimit.Second) - new TimeSpan(timeleft.Hour, timeleft.Minute, timeleft.Second));
                // The end is now plus the time left: "timeleft" 00.12.30 puts it 12 min 30 s
                // ahead. The "HH" pattern accepts only 0–23 hours; other text throws
                // FormatException.
                RPCValues.EndTimestamp = RPCExpressions.DateTimeToTimestamp(DateTime.UtcNow.Add(new TimeSpan(timeleft.Hour, timeleft.Minute, timeleft.Second)));
                RPCValues.StartTimestamp = RPCExpressions.DateTimeToTimestamp(start);
            } else
            {
                if(Server.ContainsKey("timeelapsed"))
                {
                    var timeelapsed = DateTime.ParseExact(Server["timeelapsed"], "HH.mm.ss", CultureInfo.InvariantCulture);
                    RPCValues.StartTimestamp = RPCExpressions.DateTimeToTimestamp(DateTime.UtcNow.Subtract(new TimeSpan(timeelapsed.Hour, timeelapsed.Minute, timeelapsed.Second)));
                } else
                {
                    // With no time reported, the time played counts from now.
                    RPCValues.StartTimestamp = RPCExpressions.DateTimeToTimestamp(DateTime.UtcNow);
                }
               
            }
            // A missing or non-numeric count throws; in CheckForBuddy the catch swallows it before
            // FoundSelf is set, so a later server listing the nick gets another try.
            RPCValues.MaxPlayers = int.Parse(Server["maxplayers"]);
            RPCValues.Players = int.Parse(Server["numplayers"]);
            RPCController.UpdatePresence();
        }
        /// <summary>
        /// Returns whether the nick is on any cached server. It also updates the presence for the
        /// stored nick and keeps the Notified list in step.
        /// </summary>
        public static bool CheckForBuddy(string nick)
        {
            
            Found = false;
            FoundSelf = false;
            Dictionary<string, string> Players = new Dictionary<string, string>();
            foreach (var Dict in data)
            {
                try
                {
                    int idx = 0;
                    // Each server's players are renumbered from 0 in enumeration order, so
                    // "player_3" and "player_7" become "player_0" and "player_1"; renumbering
                    // keeps Add from meeting a duplicate key.
                    Players = new Dictionary<string, string>();
                    foreach(var Player in Dict)
                    {
                        if(Player.Key.ToLower().Contains("player_"))
                        {
                            Players.Add("player_" + idx, Player.Value);
                            idx++;
                        }
                    }
                    
                    if (Players.Values.Contains(Configuration.ReadValue("nick")))
                    {
                        if(!FoundSelf)
                        {
                            // FoundSelf is set only after DiscordRPC returns, so an exception
                            // inside it leaves later servers free to call it again.
                            DiscordRPC(Players);
                            FoundSelf = true;
                        }
                    } 
                    if (Players.Values.Contains(nick))
                    {
                        Found = true;
                        // A nick stays in Notified while it is online, so one stays-online session
                        // raises only one balloon until the nick disappears from every server.
                        if (!Notified.Contains(nick))
                        {
                            // A reply without "hostname" throws here, and the catch skips the
                            // server without notifying.
                            string hostname = Dict["hostname"];
                            // Leading whitespace is stripped for display; an empty or
                            // all-whitespace hostname throws, and the catch below skips that
                            // server before the nick is marked as notified.
                            while (Char.IsWhiteSpace(hostname[0]))
                                hostname = hostname.Substring(1, hostname.Length - 1);
                            Notified.Add(nick);
                            if (Configuration.ReadValue("nick") == nick)
                            {
                                Program.ni.Visible = true;
                                // For the user's own nick, "%0" receives the hostname; for a
                                // buddy, "%1" gets the hostname and "%0" the nick.
                                Program.ni.ShowBalloonTip(10000, "MasterList", Translation.GetString(StringType.BuddyNotification_SelfOnline).Replace("%0", hostname), ToolTipIcon.Info);
                            }
                            else
                            {
                                Program.ni.Visible = true;
                                Program.ni.ShowBalloonTip(10000, "MasterList", Translation.GetString(StringType.BuddyNotification_Online).Replace("%1", hostname).Replace("%0", nick), ToolTipIcon.Info);
                            }
                            // The previous notification's handler is removed, so a click opens the
                            // server of the notification clicked.
                            Program.ni.BalloonTipClicked -= Clicked;
                            // The delegate captures this iteration's Dict, so a click opens a
                            // ServerData dialog for the server that raised the balloon, built from
                            // the "hostip" and "gsaport" that RefreshList added.
                            Clicked = delegate (object sender, EventArgs e)
                            {
                                Program.ni.Visible = false;
                                IPAddress ip;
                                IPAddress.TryParse(Dict["hostip"], out ip);
                                new ServerData(new IPEndPoint(ip, Convert.ToInt32(Dict["gsaport"]))).ShowDialog();
                            };
                            Program.ni.BalloonTipClicked += Clicked;
                        }
                    }
                }
                catch (Exception) { }
            }
            // The stored nick was on no cached server, so the presence is restarted.
            if(!FoundSelf)
            {
                RPCController.Restart();
            }
            // Removing an offline nick re-arms its notification for the next time it appears.
            if (Notified.Contains(nick) && !Found)
            {
                Notified.Remove(nick);
            }
            return Found;
        }
    }
}
