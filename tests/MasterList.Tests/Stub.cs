using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the registry and BuddyCheck's state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenList_Reloaded.Tests
{
    /// <summary>
    /// Runs one of the stand-ins in stubs/ on a free port of 127.0.0.1 for the length of a test.
    /// </summary>
    sealed class Stub : IDisposable
    {
        readonly Process process;
        public readonly int Port = FreePort();

        public Stub(string script, params string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            string arguments = $"\"{Path.Combine(folder, "stubs", script)}\" \"{string.Join("\" \"", args)}\" {Port}";
            process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Runs an action that opens windows, such as a dialog or a message box, on this thread: a
    /// timer closes each window that opens, and this thread's messages are handled until one has
    /// opened, 10 s at most. Gives the titles of the windows closed.
    /// </summary>
    static class Dialogs
    {
        public static List<string> CloseEach(Action open)
        {
            List<string> closed = new List<string>();
            using (System.Windows.Forms.Timer close = new System.Windows.Forms.Timer() { Interval = 100 })
            {
                close.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        closed.Add(form.Text);
                        form.Close();
                    }
                };
                close.Start();
                open();
                for (int i = 0; i < 100 && closed.Count == 0; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
            }
            return closed;
        }
    }
}
