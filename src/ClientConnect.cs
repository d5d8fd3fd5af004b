/*
 * Connects over TCP to an update server, compares the server's version number with one stored in
 * Version.txt under the user's local application data folder, and downloads launcher files into
 * that folder. ConnectToServer starts an asynchronous connect. Its callback sends "0" and reads
 * the server version; on a mismatch it sets UpdateAllFile and deletes the whole local folder
 * before raising Connect. The caller polls these flags, calls DownloadFile or DownloadOneFile, and
 * reads progress through ThisFileCount and FileCount. Each protocol step is UTF-8 text answered by
 * an "n" acknowledgement, and an exception inside the try blocks closes the connection and clears
 * Connect.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FoxLauncherUpdater
{
    public class ClientConnect
    {
        TcpClient client = null;
        NetworkStream stream = null;

        /// <summary>
        /// ThisFileCount counts files fully written so far; FileCount is filled from the server's
        /// first reply in DownloadFile.
        /// </summary>
        public int ThisFileCount = 0; public int FileCount = 0;
        /// <summary>
        /// Percentage of files finished, for example 3 of 12 gives 25. While FileCount is still 0,
        /// the float division 0/0 yields NaN, which never compares equal to 100.
        /// </summary>
        public float ProgressFileDownload { get { return (float)ThisFileCount / FileCount * 100f; } }

        /// <summary>
        /// Connect becomes true only after the handshake finishes and is cleared by CloseConnect;
        /// UpdateAllFile is true when the server's version differs from the stored one.
        /// </summary>
        public bool Connect = false; public bool Update = false; public bool UpdateAllFile = false;

        /// <summary>
        /// Shared receive buffer for control replies, sized to the socket's receive buffer in
        /// ConnectCallBack.
        /// </summary>
        private byte[] readingByte = null;
        /// <summary>
        /// Root for every downloaded file and for Version.txt; InsideLauncher keeps resolved write
        /// paths under it.
        /// </summary>
        string PathLauncher = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\FoxLauncher";
        /// <summary>
        /// Reading creates the folder if needed, and writes -1 when Version.txt is missing, so a
        /// first run differs from any server version other than -1.
        /// </summary>
        private int VersionLauncher
        {
            get
            {
                int version = 0;
                if (!Directory.Exists(PathLauncher)) Directory.CreateDirectory(PathLauncher);

                if (!File.Exists($"{PathLauncher}\\Version.txt"))
                {
                    using(FileStream fstream = File.Create($"{PathLauncher}\\Version.txt"))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fstream))
                        {
                            streamWriter.WriteLine("-1");
                            version = -1;
                        }
                    }
                }
                else
                {
                    using(StreamReader streamReader = new StreamReader($"{PathLauncher}\\Version.txt", false))
                    {
                        // int.Parse throws on an empty or non-numeric line; during the handshake
                        // this reaches ConnectCallBack's catch, which closes the connection.
                        version = int.Parse(streamReader.ReadLine());
                    }
                }

                return version;
            }
            // Creates the folder if needed and replaces the file's content with just the number;
            // assigned only after DownloadFile has written every file.
            set
            {
                if (!Directory.Exists(PathLauncher)) Directory.CreateDirectory(PathLauncher);

                if (!File.Exists($"{PathLauncher}\\Version.txt"))
                {
                    using (FileStream fstream = File.Create($"{PathLauncher}\\Version.txt"))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fstream))
                        {
                            streamWriter.WriteLine(value.ToString());
                        }
                    }
                }
                else
                {
                    File.WriteAllText($"{PathLauncher}\\Version.txt", value.ToString());
                }
            }
        }

        /// <summary>
        /// Version reported by the server during the handshake, stored locally only after a
        /// complete download.
        /// </summary>
        int ServerVersion = 0;

        /// <summary>
        /// Resolves the path and throws unless it is the launcher folder itself or lies beneath it,
        /// compared case-insensitively. For example, PathLauncher + "\\..\\x.exe" resolves to the
        /// parent folder and is rejected. Appending the separator to basePath stops a sibling such
        /// as "FoxLauncherOld" from passing the prefix test.
        /// </summary>
        private string InsideLauncher(string path)
        {
            string basePath = Path.GetFullPath(PathLauncher).TrimEnd('\\');
            string fullPath = Path.GetFullPath(path);

            if (!string.Equals(fullPath.TrimEnd('\\'), basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Path is outside the launcher folder: " + path);
            }

            return fullPath;
        }

        /// <summary>
        /// Starts a connection only when no client exists; CloseConnect resets client to null, so a
        /// later call after a failure builds a new one. The outcome is reported through Connect,
        /// not a return value.
        /// </summary>
        public void ConnectToServer(string ip, int port)
        {
            if (client == null)
            {
                client = new TcpClient();

                client.BeginConnect(ip, port, new AsyncCallback(ConnectCallBack), null);
            }
        }
        private void ConnectCallBack(IAsyncResult ar)
        {
            try
            {
                client.EndConnect(ar);

                stream = client.GetStream();
                readingByte = new byte[client.ReceiveBufferSize];

                // Handshake: "0" asks for the version, which ConnectAccept reads from the next
                // reply.
                SendMsg("0");

                ConnectAccept();

                // On a mismatch the entire folder, including Version.txt, is removed before
                // Connect is raised, so a caller that sees Connect also sees the folder already
                // gone.
                if (UpdateAllFile)
                {
                    DeleteDirectory(PathLauncher);
                }
                Connect = true;

            }
            catch
            {
                CloseConnect();
            }
        }
        /// <summary>
        /// Depth-first delete: files are removed and subfolders recursed, so each directory is
        /// empty when Directory.Delete runs. A missing path is left alone.
        /// </summary>
        internal static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                if (Directory.GetFileSystemEntries(path).Length > 0)
                {
                    foreach (string entry in Directory.GetFileSystemEntries(path))
                    {
                        if (new FileInfo(entry).Attributes.HasFlag(FileAttributes.Directory))
                        {
                            DeleteDirectory(entry);
                        }
                        else
                        {
                            File.Delete(entry);
                        }
                    }
                }
                Directory.Delete(path);
            }
        }
        /// <summary>
        /// Null checks let this run more than once without touching released objects.
        /// </summary>
        private void CloseConnect()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
            Connect = false;
        }
        private void SendMsg(string msg)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);

            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
        /// <summary>
        /// Returns what a single Read delivers, decoded as UTF-8; the protocol relies on each reply
        /// arriving in one read.
        /// </summary>
        private string Read()
        {
            int bytes = stream.Read(readingByte, 0, readingByte.Length);

            return Encoding.UTF8.GetString(readingByte, 0, bytes);
        }
        private void ConnectAccept()
        {
            ServerVersion = int.Parse(Read());

            UpdateAllFile = ServerVersion != VersionLauncher;
        }
        /// <summary>
        /// Sends "0", expects a reply "name size" separated by a space, deletes any existing copy,
        /// then acknowledges each received chunk with "n". The loop stops when the written length
        /// reaches size or the server closes the stream (a read of 0 bytes).
        /// </summary>
        public async void DownloadOneFile()
        {
            try
            {
                SendMsg("0");

                int bytes = await stream.ReadAsync(readingByte, 0, readingByte.Length);

                string[] msg = Encoding.UTF8.GetString(readingByte, 0, bytes).Split(' ');

                string name = msg[0];
                int size = int.Parse(msg[1]);

                string filePath = InsideLauncher($"{PathLauncher}\\" + name);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                SendMsg("n");

                int progress = 0;
                int bytesSize = 0;

                byte[] downBuffer = new byte[client.ReceiveBufferSize];
                using (Stream strLocal = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (progress < 100)
                    {
                        bytesSize = await stream.ReadAsync(downBuffer, 0, downBuffer.Length);
                        if (bytesSize == 0)
                            break;

                        strLocal.Write(downBuffer, 0, bytesSize);
                        strLocal.Flush();
                        // Whole-number percentage using long division, for example 600 of 1000
                        // bytes gives 60; a size of 0 throws DivideByZeroException, which the
                        // catch turns into CloseConnect.
                        progress = Convert.ToInt32(strLocal.Length * 100 / size);

                        SendMsg("n");
                    }
                }
            }
            catch
            {
                CloseConnect();
            }
        }
        /// <summary>
        /// Sends "1", reads the file count, then for each file reads a header "name`directory`size"
        /// split on backticks, acknowledges it, and receives the contents chunk by chunk.
        /// </summary>
        public async void DownloadFile()
        {
            try
            {
                SendMsg("1");

                FileCount = int.Parse(Read());

                SendMsg("n");

                for (int i = 0; i < FileCount; i++)
                {
                    int infoBytes = await stream.ReadAsync(readingByte, 0, readingByte.Length);

                    string[] info = Encoding.UTF8.GetString(readingByte, 0, infoBytes).Split('`');

                    SendMsg("n");

                    string fileDirectory = PathLauncher;

                    // The first component of the server's directory is skipped and the rest is
                    // appended under PathLauncher; for example "root\\data\\img" becomes
                    // PathLauncher\\data\\img.
                    for (int v = 1; v<info[1].Split('\\').Length; v++)
                    {
                        fileDirectory += "\\" + info[1].Split('\\')[v];
                    }
                    fileDirectory = InsideLauncher(fileDirectory);
                    string filePath = InsideLauncher($"{fileDirectory}\\" + info[0]);
                    if(fileDirectory.Length > 0)
                    {
                        if (!Directory.Exists(fileDirectory))
                        {
                            Directory.CreateDirectory(fileDirectory);
                        }
                    }

                    if (File.Exists(fileDirectory))
                    {
                        File.Delete(fileDirectory);
                    }

                    int size = int.Parse(info[2]);

                    float progress = 0;
                    int bytesSize = 0;

                    byte[] downBuffer = new byte[client.ReceiveBufferSize];
                    using (Stream strLocal = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        while (progress < 100)
                        {
                            bytesSize = await stream.ReadAsync(downBuffer, 0, downBuffer.Length);
                            if (bytesSize == 0)
                                break;

                            strLocal.Write(downBuffer, 0, bytesSize);
                            strLocal.Flush();

                            // Although progress is a float, the long integer division happens
                            // first, so it moves in whole percents; 999 of 1000 bytes gives 99,
                            // not 99.9.
                            progress = strLocal.Length * 100 / size;

                            SendMsg("n");
                        }
                    }
                    // Advances only after the file's stream is closed, so ProgressFileDownload
                    // reaches 100 only after the last file is written.
                    ThisFileCount = i + 1;
                }

                // Not reached on an exception. In that case Version.txt stays deleted along with
                // the folder, so the next read returns -1 and forces another full download, unless
                // the server reports -1.
                VersionLauncher = ServerVersion;
            }
            catch
            {
                CloseConnect();
            }
        }
    }
}
