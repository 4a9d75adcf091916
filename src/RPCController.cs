/*
 * Holds the presence fields that the buddy check fills in and sends them to Discord through a
 * DiscordRpcClient. UpdatePresence does nothing until Start has built the client, because the call
 * is null-conditional. Restart clears and disposes the current client, then builds a new one
 * through Start. Timestamps are kept as Unix seconds, with 0 meaning unset, and RPCExpressions
 * turns a DateTime into that form.
 */
using System;
using DiscordRPC;

namespace RenList_Reloaded
{
    /// <summary>
    /// The numbers match a status reply's team field: in the tests a team of "1" ends up as GDI in
    /// RPCValues.Team.
    /// </summary>
    public enum TeamID
    {
        Nod = 0,
        GDI = 1,
        Neutral = 2,
        Renegade = -1,
        NeutralFriendly = -2,
        Spectator = -4
    }

    /// <summary>
    /// What BuddyCheck.DiscordRPC found for the player's own nick; RPCController.UpdatePresence
    /// sends it. A timestamp of 0 is not set.
    /// </summary>
    public static class RPCValues
    {
        public static string Server;
        public static string Map;
        public static TeamID Team;
        public static string TeamIcon;
        public static string TeamText;
        public static long StartTimestamp;
        public static long EndTimestamp;
        public static int Players;
        public static int MaxPlayers;
    }

    public static class RPCExpressions
    {
        public static long DateTimeToTimestamp(DateTime time)
        {
            // DateTimeOffset treats a Utc DateTime as UTC and a Local or Unspecified one as local
            // time, so either way the result counts seconds from the UTC epoch. A UTC time 100
            // seconds past the epoch gives 100.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }
    }

    /// <summary>
    /// Discord Rich Presence through the Discord client's IPC socket; started by the
    /// "buddy discordrp" mode.
    /// </summary>
    public static class RPCController
    {
        const string ApplicationID = "687241035964530750";
        static DiscordRpcClient client;

        public static void Start()
        {
            client = new DiscordRpcClient(ApplicationID);
            client.Initialize();
        }

        public static void UpdatePresence()
        {
            // Each timestamp left at 0 becomes null, so Discord shows no timer for it. The server
            // name also serves as the party ID.
            client?.SetPresence(new RichPresence()
            {
                Details = RPCValues.Server,
                State = RPCValues.Map,
                Assets = new Assets() { LargeImageKey = RPCValues.TeamIcon, LargeImageText = RPCValues.TeamText },
                Timestamps = new Timestamps()
                {
                    Start = RPCValues.StartTimestamp == 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(RPCValues.StartTimestamp).UtcDateTime,
                    End = RPCValues.EndTimestamp == 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(RPCValues.EndTimestamp).UtcDateTime
                },
                Party = new Party() { ID = RPCValues.Server, Size = RPCValues.Players, Max = RPCValues.MaxPlayers }
            });
        }

        public static void Restart()
        {
            if (client == null)
                return;
            // The old presence is cleared before disposal. Because of the null check above, a
            // Restart before any Start leaves the client unset.
            client.ClearPresence();
            client.Dispose();
            Start();
        }
    }
}
