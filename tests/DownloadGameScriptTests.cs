using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FoxLauncherUpdater.Scripts;
using FoxLauncherUpdater.Stubs;
using Xunit;

namespace FoxLauncherUpdater.Tests
{
    public class DownloadGameScriptTests : LauncherFolderTest
    {
        [Fact]
        public void DownloadsNestedTreeIntoLauncherFolder()
        {
            string served = ServedFolder(new Dictionary<string, int>
            {
                { "Game.exe", 250000 },
                { "empty.txt", 0 },
                { Path.Combine("data", "level1.pak"), 70000 },
                { Path.Combine("data", "maps", "map.txt"), 120 }
            });
            StubServer server = new StubServer(served, 0, true);
            server.Start();

            DownloadGameScript script = new DownloadGameScript("127.0.0.1", server.Port);
            script.Start();
            script.DownloadGameFiles();
            WaitFor(() => script.GetProgressFile == 100 && !script.DownloadGameBool);

            Assert.Equal(100f, script.GetProgressSize);
            AssertSameFiles(served, Launcher);
            Assert.False(Directory.Exists(Path.Combine(Root, "data", "FoxLauncherTemp")));
        }

        [Fact]
        public void DirectoryLeavingInstallFolderStopsDownload()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task peer = Peer(listener, false, "2:0.000001", "evil.txt`Game\\..\\..\\outside`5`1", "12345");

            DownloadGameScript script = new DownloadGameScript("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            script.Start();
            script.DownloadGameFiles();
            WaitFor(() => peer.IsCompleted && !script.DownloadGameBool);

            Assert.False(Directory.Exists(Path.Combine(Root, "outside")));
        }
    }
}
