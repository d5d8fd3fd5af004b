/*
 * Tests ClientConnect against a StubServer in update mode, or against a scripted Peer, each inside
 * the fresh temp launcher folder from LauncherFolderTest. Connected starts the stub and waits for
 * the client to report a connection. The download methods are then run through RunDownload, which
 * waits for them to end and returns any exception that escaped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FoxLauncherUpdater.Stubs;
using Xunit;

namespace FoxLauncherUpdater.Tests
{
    public class ClientConnectTests : LauncherFolderTest
    {
        // Records what an async void download posts, as the window's dispatcher would receive it.
        class RecordingContext : SynchronizationContext
        {
            public Exception Error;
            public ManualResetEvent Done = new ManualResetEvent(false);

            /// <summary>
            /// Runs each callback at once on the posting thread instead of queueing it, so no
            /// message loop is needed. An exception thrown out of an async void method arrives
            /// through Post and is kept in Error, the last one winning.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    d(state);
                }
                catch (Exception e)
                {
                    Error = e;
                }
            }
            /// <summary>
            /// An async void method calls this when it finishes, so Done marks the end of the whole
            /// download, not just of its first synchronous part.
            /// </summary>
            public override void OperationCompleted()
            {
                Done.Set();
            }
        }

        static Exception RunDownload(Action download)
        {
            RecordingContext context = new RecordingContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            // The context must be current before download is called, because an async void method
            // captures it when it starts; the finally below restores the old one even if download
            // throws synchronously.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                download();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            Assert.True(context.Done.WaitOne(10000), "download did not end");
            return context.Error;
        }

        ClientConnect Connected(string served, string version)
        {
            // Port 0 lets the system pick a free port, read back through server.Port; version is
            // the text the stub sends after the client's first message.
            StubServer server = new StubServer(served, 0, false, version);
            server.Start();

            ClientConnect client = new ClientConnect();
            client.ConnectToServer("127.0.0.1", server.Port);
            WaitFor(() => client.Connect);
            return client;
        }

        string Served()
        {
            // The two files under lib mean subfolders must be rebuilt; the 30000-byte exe leaves
            // the stub in four SendFile chunks (3 × 8192 + 5424).
            return ServedFolder(new Dictionary<string, int>
            {
                { "FoxLauncher.exe", 30000 },
                { Path.Combine("lib", "Core.dll"), 9000 },
                { Path.Combine("lib", "data", "config.txt"), 100 }
            });
        }

        [Fact]
        public void DeleteDirectoryRemovesNestedFolder()
        {
            Directory.CreateDirectory(Path.Combine(Launcher, "a", "b"));
            File.WriteAllText(Path.Combine(Launcher, "top.txt"), "1");
            File.WriteAllText(Path.Combine(Launcher, "a", "b", "deep.txt"), "2");

            ClientConnect.DeleteDirectory(Launcher);

            Assert.False(Directory.Exists(Launcher));
        }

        [Fact]
        public void NewVersionWipesFolderAndInstallsEveryFile()
        {
            string served = Served();
            // Over 16 MiB, where a float of the size no longer tells the last byte.
            File.WriteAllBytes(Path.Combine(served, "lib", "Big.dat"), new byte[16777217]);
            Directory.CreateDirectory(Launcher);
            File.WriteAllText(Path.Combine(Launcher, "stale.txt"), "old");

            ClientConnect client = Connected(served, "3");
            Assert.True(client.UpdateAllFile);
            // With stale.txt and no Version.txt, the test expects the client to remove the whole
            // launcher folder before any download starts.
            WaitFor(() => !Directory.Exists(Launcher));

            Assert.Null(RunDownload(client.DownloadFile));

            Assert.Equal(100f, client.ProgressFileDownload);
            AssertSameFiles(served, Launcher);
            Assert.False(File.Exists(Path.Combine(Launcher, "stale.txt")));
            Assert.Equal("3", File.ReadAllText(Path.Combine(Launcher, "Version.txt")).Trim());
        }

        [Fact]
        public void SameVersionKeepsFolder()
        {
            Directory.CreateDirectory(Launcher);
            File.WriteAllText(Path.Combine(Launcher, "Version.txt"), "3");
            File.WriteAllText(Path.Combine(Launcher, "kept.txt"), "kept");

            // Version.txt holds "3", the same text the stub sends, so no full update is expected
            // and kept.txt must survive.
            ClientConnect client = Connected(Served(), "3");

            Assert.False(client.UpdateAllFile);
            Assert.True(File.Exists(Path.Combine(Launcher, "kept.txt")));
        }

        [Fact]
        public void DownloadOneFileReplacesLauncherExe()
        {
            string served = Served();
            Directory.CreateDirectory(Launcher);
            File.WriteAllText(Path.Combine(Launcher, "Version.txt"), "3");
            File.WriteAllText(Path.Combine(Launcher, "FoxLauncher.exe"), "old launcher");

            ClientConnect client = Connected(served, "3");
            // The stub answers command "0" with name and size split by a space ("FoxLauncher.exe
            // 30000"), not by backticks.
            Assert.Null(RunDownload(client.DownloadOneFile));

            Assert.Equal(File.ReadAllBytes(Path.Combine(served, "FoxLauncher.exe")), File.ReadAllBytes(Path.Combine(Launcher, "FoxLauncher.exe")));
        }

        [Fact]
        public void NameLeavingLauncherFolderIsRefused()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Each reply waits for one client message: "1" as the server version, "1" as a file
            // count of one, a header whose name climbs two levels, then its five bytes.
            Peer(listener, true, "1", "1", "..\\..\\evil.txt`Launcher`5", "12345");

            ClientConnect client = new ClientConnect();
            client.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            WaitFor(() => client.Connect && !Directory.Exists(Launcher));

            Assert.Null(RunDownload(client.DownloadFile));
            Assert.False(client.Connect);
            // From Launcher (Root/data/FoxLauncher), ..\..\evil.txt resolves to Root/evil.txt, the
            // file that must not exist.
            Assert.False(File.Exists(Path.Combine(Root, "evil.txt")));
        }
    }
}
