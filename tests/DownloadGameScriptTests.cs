/*
 * Tests DownloadGameScript against a StubServer in game mode and against Peers that speak first,
 * checking the installed files and the DownloadGameBool, DownloadGameError and progress values.
 * Each test starts the script, calls DownloadGameFiles and polls with WaitFor, so a hang fails
 * after 10 s.
 */
using System.Collections.Generic;
using System.Globalization;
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
            // In game mode the stub opens with "5:" (four files plus one) and the total of 320120
            // bytes in GiB, about 0.000298, and sends empty.txt's header with no chunks after it.
            StubServer server = new StubServer(served, 0, true);
            server.Start();

            // A machine whose culture writes a decimal comma reads the server's size all the same.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            DownloadGameScript script = new DownloadGameScript("127.0.0.1", server.Port);
            try
            {
                script.Start();
                script.DownloadGameFiles();
                WaitFor(() => script.GetProgressFile == 100 && !script.DownloadGameBool);
            }
            finally
            {
                // Reset in finally so later tests don't inherit the German culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }

            Assert.Equal(100f, script.GetProgressSize);
            AssertSameFiles(served, Launcher);
            Assert.False(Directory.Exists(Path.Combine(Root, "data", "FoxLauncherTemp")));
        }

        [Fact]
        public void DirectoryLeavingInstallFolderStopsDownload()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The header follows the stub's form name`directory`size`index, and the count 2 is one
            // file plus one, as the stub counts.
            Task peer = Peer(listener, false, "2:0.000001", "evil.txt`Game\\..\\..\\outside`5`1", "12345");

            DownloadGameScript script = new DownloadGameScript("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            script.Start();
            script.DownloadGameFiles();
            // peer.IsCompleted means the script closed its connection, since Peer reads until
            // then.
            WaitFor(() => peer.IsCompleted && !script.DownloadGameBool);

            Assert.False(Directory.Exists(Path.Combine(Root, "outside")));
            Assert.True(script.DownloadGameError);
        }

        [Fact]
        public void UnreachableServerEndsWithError()
        {
            // Dispose deletes Root, which nothing else makes here.
            Directory.CreateDirectory(Launcher);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // With the listener stopped nothing listens on the port, so the connection is refused;
            // WaitFor below is the assertion.
            listener.Stop();

            DownloadGameScript script = new DownloadGameScript("127.0.0.1", port);
            script.Start();
            script.DownloadGameFiles();
            WaitFor(() => script.DownloadGameError);
        }

        [Fact]
        public void LastChunkPastTheSizeIsCutOverSixteenMiB()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The file's 16777217 bytes, then the rest of the last 100 KiB chunk.
            Task peer = Peer(listener, false, "2:0.016", "big.bin`Game`16777217`1", new string('x', 16777217) + new string('\0', 16383));

            // The payload is 16777217 + 16383 = 16793600 bytes, exactly 164 chunks of 102400, so
            // the last chunk holds 86017 file bytes and 16383 padding bytes that must not be
            // written.
            DownloadGameScript script = new DownloadGameScript("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            script.Start();
            script.DownloadGameFiles();
            WaitFor(() => peer.IsCompleted && !script.DownloadGameBool);

            Assert.False(script.DownloadGameError);
            // 16777217 is 2^24 + 1, which a float rounds to 16777216, so only an exact length
            // passes.
            Assert.Equal(16777217, new FileInfo(Path.Combine(Launcher, "big.bin")).Length);
        }
    }
}
