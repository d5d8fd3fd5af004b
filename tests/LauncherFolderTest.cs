/*
 * Gives each test its own Root under the temp folder: the constructor points XDG_DATA_HOME at
 * Root/data, making the launcher folder Root/data/FoxLauncher, and Dispose deletes Root with
 * everything in it. ServedFolder builds what a StubServer serves, AssertSameFiles compares it with
 * what was installed, WaitFor polls background work, and Peer plays a scripted server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoxLauncherUpdater.Tests
{
    // Points LocalApplicationData (XDG_DATA_HOME under Mono) at a new temp folder for each test.
    public abstract class LauncherFolderTest : IDisposable
    {
        protected string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected string Launcher;

        protected LauncherFolderTest()
        {
            // The variable is process-wide, which is why the assembly turns off parallel tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Launcher = Path.Combine(Root, "data", "FoxLauncher");
        }

        public void Dispose()
        {
            // Throws if Root was never created, so each test must create something under it.
            Directory.Delete(Root, true);
        }

        // Writes the files (relative path -> size) under Root/served/Launcher with seeded random bytes.
        protected string ServedFolder(Dictionary<string, int> files)
        {
            string folder = Path.Combine(Root, "served", "Launcher");
            // Seeded with the file count, so a given set of files gets the same bytes on each run;
            // the folder's last name, Launcher, heads the directories the stub sends.
            Random random = new Random(files.Count);
            foreach (KeyValuePair<string, int> file in files)
            {
                string path = Path.Combine(folder, file.Key);
                byte[] data = new byte[file.Value];
                random.NextBytes(data);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            return folder;
        }

        protected void AssertSameFiles(string served, string installed)
        {
            foreach (string file in Directory.GetFiles(served, "*", SearchOption.AllDirectories))
            {
                // Only files under served are checked; a missing installed file fails through
                // ReadAllBytes throwing.
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(installed + file.Substring(served.Length)));
            }
        }

        protected static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        // A server of the test's own: sends each reply after one message from the client, then reads until the client closes.
        protected static Task Peer(TcpListener listener, bool clientFirst, params string[] replies)
        {
            return Task.Run(() =>
            {
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    byte[] buffer = new byte[1024];
                    try
                    {
                        foreach (string reply in replies)
                        {
                            // After the first reply clientFirst is true, so only the opening reply
                            // may go out unasked; each read of up to 1024 bytes counts as one
                            // client message.
                            if (clientFirst) stream.Read(buffer, 0, buffer.Length);
                            byte[] data = Encoding.UTF8.GetBytes(reply);
                            stream.Write(data, 0, data.Length);
                            clientFirst = true;
                        }
                        // Draining until the client closes makes the task's end mark the client's
                        // disconnect; a reset connection ends it through the IOException.
                        while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                    }
                    catch (IOException)
                    {
                    }
                }
            });
        }
    }
}
