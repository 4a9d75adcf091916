using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenList_Reloaded
{
    /// <summary>
    /// The GameSpy (GSA) master's server list and each server's status query.
    /// </summary>
    public static class GameSpy
    {
        /// <summary>
        /// Asks the master named by the "master" setting (host:port) for the game's servers; each
        /// endpoint is a server's GameSpy query port.
        /// </summary>
        public static List<IPEndPoint> GetAllRenServersIPByGSA()
        {
            string master = Configuration.ReadValue("master") ?? "master.gamespy.com:28900";
            int colon = master.LastIndexOf(':');
            List<IPEndPoint> servers = new List<IPEndPoint>();
            using (TcpClient client = new TcpClient(master.Substring(0, colon), int.Parse(master.Substring(colon + 1))))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 10000;
                byte[] request = Encoding.ASCII.GetBytes(@"\list\\gamename\ccrenegade\final\");
                stream.Write(request, 0, request.Length);
                string reply = "";
                byte[] buffer = new byte[4096];
                int read;
                while (!reply.Contains(@"\final\") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    reply += Encoding.ASCII.GetString(buffer, 0, read);
                foreach (KeyValuePair<string, string> pair in Pairs(reply))
                {
                    if (pair.Key == "ip")
                    {
                        string[] address = pair.Value.Split(':');
                        servers.Add(new IPEndPoint(IPAddress.Parse(address[0]), int.Parse(address[1])));
                    }
                }
            }
            return servers;
        }

        /// <summary>
        /// Sends \status\ to a server's query port and gathers every \key\value pair of its reply,
        /// which may come in several datagrams, up to the one holding \final\. A server that does
        /// not answer gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetGSData(IPEndPoint server)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            using (UdpClient client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 3000;
                byte[] request = Encoding.ASCII.GetBytes(@"\status\");
                client.Send(request, request.Length, server);
                try
                {
                    string datagram;
                    do
                    {
                        IPEndPoint from = null;
                        datagram = Encoding.Default.GetString(client.Receive(ref from));
                        foreach (KeyValuePair<string, string> pair in Pairs(datagram))
                        {
                            if (pair.Key != "queryid" && pair.Key != "final")
                                data[pair.Key] = pair.Value;
                        }
                    } while (!datagram.Contains(@"\final\"));
                }
                catch (SocketException)
                {
                    data.Clear();
                }
            }
            return data;
        }

        static IEnumerable<KeyValuePair<string, string>> Pairs(string reply)
        {
            string[] parts = reply.Split('\\');
            for (int i = 1; i < parts.Length; i += 2)
                yield return new KeyValuePair<string, string>(parts[i], i + 1 < parts.Length ? parts[i + 1] : "");
        }
    }
}
