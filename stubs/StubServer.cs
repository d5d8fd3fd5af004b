// Stand-in for the update server and the game file server, which cannot be had here.
// It serves the real files of a folder in the lock-step protocol that ClientConnect and
// DownloadGameScript speak (see README):
//   mono FoxLauncherStub.exe update FOLDER VERSION [PORT] [FILE]   (port 7, file FoxLauncher.exe by default)
//   mono FoxLauncherStub.exe game FOLDER PORT
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FoxLauncherUpdater.Stubs
{
    public class StubServer
    {
        TcpListener listener;
        string Folder;
        string Version;
        string OneFile;
        bool Game;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public StubServer(string folder, int port, bool game, string version = "0", string oneFile = "FoxLauncher.exe")
        {
            Folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            Game = game;
            Version = version;
            OneFile = oneFile;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            bool game = args[0] == "game";
            StubServer server = game
                ? new StubServer(args[1], int.Parse(args[2]), true)
                : new StubServer(args[1], args.Length > 3 ? int.Parse(args[3]) : 7, false, args[2], args.Length > 4 ? args[4] : "FoxLauncher.exe");

            server.Start();
            Console.WriteLine($"Serving {server.Folder} on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }
        private void Accept()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    if (Game)
                    {
                        ServeGame(stream);
                    }
                    else
                    {
                        ServeUpdate(stream);
                    }
                }
            }
            catch (IOException)
            {
            }
        }
        private void ServeUpdate(NetworkStream stream)
        {
            Read(stream);
            Send(stream, Version);

            string command;
            while ((command = Read(stream)) != "")
            {
                if (command == "1")
                {
                    string[] files = Directory.GetFiles(Folder, "*", SearchOption.AllDirectories);
                    Send(stream, files.Length.ToString());
                    Read(stream);

                    foreach (string file in files)
                    {
                        Send(stream, $"{Path.GetFileName(file)}`{ServedDirectory(file)}`{new FileInfo(file).Length}");
                        Read(stream);
                        SendFile(stream, file);
                    }
                }
                else if (command == "0")
                {
                    string file = Path.Combine(Folder, OneFile);
                    Send(stream, $"{OneFile} {new FileInfo(file).Length}");
                    Read(stream);
                    SendFile(stream, file);
                }
            }
        }
        private void ServeGame(NetworkStream stream)
        {
            string[] files = Directory.GetFiles(Folder, "*", SearchOption.AllDirectories);
            double size = files.Sum(file => new FileInfo(file).Length) / 1073741824.0;

            Send(stream, $"{files.Length + 1}:{size.ToString("R", CultureInfo.InvariantCulture)}");
            Read(stream);

            for (int i = 0; i < files.Length; i++)
            {
                string name = Path.GetFileName(files[i]);
                do
                {
                    Send(stream, $"{name}`{ServedDirectory(files[i])}`{new FileInfo(files[i]).Length}`{i + 1}");
                }
                while (Read(stream) != name);

                SendFile(stream, files[i]);
            }
        }
        private string ServedDirectory(string file)
        {
            string sub = Path.GetDirectoryName(file).Substring(Folder.Length);
            return Path.GetFileName(Folder) + sub.Replace(Path.DirectorySeparatorChar, '\\');
        }
        private void SendFile(NetworkStream stream, string file)
        {
            byte[] chunk = new byte[8192];
            using (FileStream fstream = File.OpenRead(file))
            {
                int bytes;
                while ((bytes = fstream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    stream.Write(chunk, 0, bytes);
                    Read(stream);
                }
            }
        }
        private void Send(NetworkStream stream, string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            stream.Write(data, 0, data.Length);
        }
        private string Read(NetworkStream stream)
        {
            byte[] data = new byte[1024];
            int bytes = stream.Read(data, 0, data.Length);
            return Encoding.UTF8.GetString(data, 0, bytes);
        }
    }
}
