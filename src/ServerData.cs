/*
 * A window that runs one status query for the given server while it is being built and shows each
 * returned key and value as a row. A server that gives no reply leaves the list empty.
 */
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace RenList_Reloaded
{
    /// <summary>
    /// Lists every key and value that a server reports to its status query.
    /// </summary>
    public class ServerData : Form
    {
        public ServerData(IPEndPoint server)
        {
            Text = Translation.GetString(StringType.ServerData_Title);
            Width = 500;
            Height = 400;
            ListView list = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add(Translation.GetString(StringType.ServerData_Key), 150);
            list.Columns.Add(Translation.GetString(StringType.ServerData_Value), 300);
            // The query blocks this constructor, for up to the receive timeout on each datagram,
            // before the window can be shown.
            foreach (KeyValuePair<string, string> pair in GameSpy.GetGSData(server))
                list.Items.Add(new ListViewItem(new string[] { pair.Key, pair.Value }));
            Controls.Add(list);
        }
    }
}
