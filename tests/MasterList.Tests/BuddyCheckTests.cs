/*
 * Tests the buddy pass, the multi-datagram status read and the Discord presence values against a
 * Python script run by Stub. That script acts as the master and answers status queries on
 * queryPort from a JSON file. Each test gets a fresh file and master: the constructor points the
 * "master" setting at it and sets the own nick to "A", and Dispose removes those settings. Serve
 * rewrites the file, so a later pass sees a changed player list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RenList_Reloaded.Tests
{
    /// <summary>
    /// The buddy check and the Discord presence against the GSA stand-in, serving one server.
    /// </summary>
    public class BuddyCheckTests : IDisposable
    {
        /// <summary>
        /// This temporary file holds the JSON the script answers from; Serve writes it.
        /// </summary>
        readonly string data = Path.GetTempFileName();
        readonly int queryPort = Stub.FreePort();
        readonly Stub master;

        public BuddyCheckTests()
        {
            // The file is written before the master starts, so the first query already finds a
            // server. Player C is never a buddy in these tests.
            Serve(Status("C"));
            master = new Stub("gsa.py", data);
            Configuration.PutKey("master", "127.0.0.1:" + master.Port);
            Configuration.PutKey("nick", "A");
        }

        public void Dispose()
        {
            master.Dispose();
            Configuration.RemoveKey("master");
            Configuration.RemoveKey("nick");
            Configuration.RemoveKey("DiscordRPC");
        }

        static Dictionary<string, string> Status(string player)
        {
            return new Dictionary<string, string>()
            {
                ["hostname"] = "Alpha", ["mapname"] = "C&C_Field.mix", ["numplayers"] = "2", ["maxplayers"] = "32",
                ["player_1"] = player, ["team_1"] = "0"
            };
        }

        void Serve(Dictionary<string, string> status)
        {
            // For a status with only hostname Alpha, this gives "hostname": "Alpha", and the file
            // becomes [{"port": N, "status": {"hostname": "Alpha"}}], one server on queryPort.
            string pairs = string.Join(", ", status.Select(pair => $"\"{pair.Key}\": \"{pair.Value}\""));
            File.WriteAllText(data, $"[{{\"port\": {queryPort}, \"status\": {{{pairs}}}}}]");
        }

        static void Pass(string nick)
        {
            // RefreshList runs first so that CheckForBuddy looks at the newest list, in the same
            // order as Program.BuddyPass.
            BuddyCheck.RefreshList();
            BuddyCheck.CheckForBuddy(nick);
        }

        [Fact]
        public void BuddyIsNotifiedOnceUntilLeavingAndComingBack()
        {
            int shown = 0;
            EventHandler count = (sender, e) => shown++;
            Program.ni.BalloonTipShown += count;
            try
            {
                // B appears, stays, leaves and comes back. The count rises only on the first
                // sighting and on the return, not while B stays online.
                Serve(Status("B"));
                Pass("B");
                Assert.Equal(1, shown);
                // The icon stays, so that its balloon can be seen and clicked.
                Assert.True(Program.ni.Visible);
                Pass("B");
                Assert.Equal(1, shown);
                Serve(Status("C"));
                Pass("B");
                Assert.Equal(1, shown);
                Serve(Status("B"));
                Pass("B");
                Assert.Equal(2, shown);

                // A click on the balloon opens the server's data once, not once a notification.
                List<string> opened = Dialogs.CloseEach(() => typeof(NotifyIcon)
                    .GetMethod("OnBalloonTipClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Program.ni, new object[] { EventArgs.Empty }));
                // The click is raised through the non-public OnBalloonTipClicked. After two
                // notifications, only one window titled with the server data title opens.
                Assert.Equal(new[] { Translation.GetString(StringType.ServerData_Title) }, opened);
            }
            finally
            {
                // The handler is unhooked because Program.ni is static and shared with every other
                // test.
                Program.ni.BalloonTipShown -= count;
            }
        }

        [Fact]
        public void StatusInSeveralDatagramsIsReadWhole()
        {
            Dictionary<string, string> status = Status("B");
            // The 38 extra players are meant to make the reply span several datagrams. The
            // equality check then needs every pair merged, with no queryid or final entry.
            for (int i = 2; i < 40; i++)
                status["player_" + i] = "Player" + i;
            Serve(status);
            Assert.Equal(status, GameSpy.GetGSData(new IPEndPoint(IPAddress.Loopback, queryPort)));
        }

        [Fact]
        public void SilentServerGivesEmptyStatus()
        {
            // A bound socket that never answers makes Receive time out after 3 s, so GetGSData
            // returns its cleared, empty dictionary.
            using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                Assert.Empty(GameSpy.GetGSData((IPEndPoint)silent.Client.LocalEndPoint));
        }

        [Fact]
        public void PresenceIsFilledFromTheServerOfTheOwnNick()
        {
            // This turns on the DiscordRPC setting for this test only; Dispose removes it.
            Configuration.PutKey("DiscordRPC", "1");
            Dictionary<string, string> status = Status("B");
            status["player_3"] = "A";
            status["team_3"] = "1";
            // A timeleft of 00.12.30 is 750 s, so EndTimestamp is about now + 750. A timelimit of
            // 00.30.00 is 1800 s, so 1800 − 750 = 1050 s have passed and StartTimestamp is about
            // now − 1050. The ranges allow a second or two of drift.
            status["timeleft"] = "00.12.30";
            status["timelimit"] = "00.30.00";
            Serve(status);
            long now = RPCExpressions.DateTimeToTimestamp(DateTime.UtcNow);
            Pass("A");
            Assert.Equal("Alpha", RPCValues.Server);
            Assert.Equal("C&C_Field.mix", RPCValues.Map);
            Assert.Equal(TeamID.GDI, RPCValues.Team);
            Assert.Equal("team1", RPCValues.TeamIcon);
            Assert.InRange(RPCValues.EndTimestamp - now, 750, 752);
            Assert.InRange(now - RPCValues.StartTimestamp, 1048, 1050);
            Assert.Equal(2, RPCValues.Players);
            Assert.Equal(32, RPCValues.MaxPlayers);

            // The first player listed, with its team by name and no time reported.
            status = Status("C");
            status["player_0"] = "A";
            status["team_0"] = "Nod";
            Serve(status);
            // Team is reset first, so the assertion below shows that this pass set Nod rather than
            // a value left over from the first half.
            RPCValues.Team = TeamID.Spectator;
            now = RPCExpressions.DateTimeToTimestamp(DateTime.UtcNow);
            Pass("A");
            Assert.Equal(TeamID.Nod, RPCValues.Team);
            Assert.Equal("Nod", RPCValues.TeamText);
            // With no timeleft or timelimit reported, StartTimestamp lands at the moment of the
            // pass.
            Assert.InRange(RPCValues.StartTimestamp - now, 0, 2);
        }
    }
}
