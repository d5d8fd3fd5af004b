/*
 * Downloads a set of game files from a TCP server into the FoxLauncher folder under local
 * application data, exposing size and file-count progress plus busy and error flags. A caller
 * builds it with the server address, calls Start to create the client, then DownloadGameFiles,
 * which connects asynchronously so that Download runs on the connect callback. Download wipes the
 * install folder, reads a count and size header, then for each file reads a backtick-separated
 * header, echoes the name and copies raw chunks up to the declared size, acknowledging every read
 * so the server paces its sends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FoxLauncherUpdater.Scripts
{
    class DownloadGameScript
    {
        TcpClient client;
        Stream stream;

        byte[] buffer = new byte[1024 * 100];

        /// <summary>
        /// Install root; Download deletes and recreates it, and every created path is checked to
        /// stay inside it.
        /// </summary>
        string PathLauncher = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\FoxLauncher";
        /// <summary>
        /// Scratch folder used only to test that a received file name can be created; it is removed
        /// when Download ends.
        /// </summary>
        string TempDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\FoxLauncherTemp";

        private string IP { get; set; }
        private int Port { get; set; }

        /// <summary>
        /// Bytes written so far across all files, and the expected total in bytes taken from the
        /// first header.
        /// </summary>
        private float ThisSize { get; set; } = 0;
        private float TotalSize { get; set; } = 0;
        /// <summary>
        /// ThisFile holds the index from the last finished file header; the main loop runs while
        /// ThisFile + 1 &lt; CountFile.
        /// </summary>
        private float ThisFile { get; set; } = 0;
        private float CountFile { get; set; } = 0;

        private int EndLastByteDownload { get; set; } = 0;
        /// <summary>
        /// Accumulates the same byte counts as ThisSize.
        /// </summary>
        private int LastByteDownload { get; set; } = 0;

        public float GetProgressSize
        {
            get
            {
                // Returns 0 before the first header or first chunk, which also avoids dividing by
                // zero.
                if (TotalSize == 0 || ThisSize == 0) return 0;
                if (ThisSize > TotalSize)  return 100;
                
                // Example: ThisSize 805306368 of TotalSize 1610612736 gives 50.
                float percent = (ThisSize / TotalSize) * 100;
                if (percent > 100) percent = 100;
                return percent;
            }
        }

        public float GetProgressFile
        {
            get 
            {
                if (ThisFile == 0 || CountFile == 0) return 0;

                // Divides by CountFile - 1, so with CountFile 11 and ThisFile 5 the result is 50,
                // and the last index reaches 100.
                float percent = (ThisFile / (CountFile - 1)) * 100;
                if (percent > 100) percent = 100;
                return percent;
            }
        }

        /// <summary>
        /// Set true once the install folder is ready and false when Download exits;
        /// DownloadGameError is set when any step throws.
        /// </summary>
        public bool DownloadGameBool { get; set; } = false;
        public bool DownloadGameError { get; set; } = false;

        public DownloadGameScript(string ip, int port)
        {
            IP = ip;
            Port = port;
        }

        public void Start()
        {
            // Must be called before DownloadGameFiles, which otherwise returns without connecting.
            client = new TcpClient();
        }

        public void Stop()
        {
            if (client != null)
            {
                client.Close();
                client.Dispose();
                client = null;
            }

            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
                stream = null;
            }
        }

        public void DownloadGameFiles()
        {
            if (client == null) return;
            // Download is the completion callback, so the whole transfer runs off the caller's
            // thread.
            client.BeginConnect(IP, Port, Download, null);
        }

        void Download(IAsyncResult ar)
        {
            try
            {
                // A refused or failed connection throws here and is caught below as
                // DownloadGameError.
                client.EndConnect(ar);
                stream = client.GetStream();

                DeleteDirectory(PathLauncher);

                // First header is "count:size", with size in gigabytes; "N" acknowledges it.
                string[] message = Read().Split(':');
                Send("N");

                CountFile = int.Parse(message[0]);
                // Example: "12:1.5" gives CountFile 12 and TotalSize 1.5 × 1024³ = 1610612736
                // bytes.
                TotalSize = float.Parse(message[1], CultureInfo.InvariantCulture) * 1024 * 1024 * 1024;

                string path = PathLauncher;
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                DownloadGameBool = true;

                int lastLengthName = 0;
                while (ThisFile + 1 < CountFile)
                {
                    #region File Info

                    string[] info = null;
                    long totalSizeFile = 0;

                    while (true)
                    {
                        // Per-file header fields counted from the end: name, directory, size in
                        // bytes, file index.
                        info = Read().Split('`');

                        try
                        {
                            // Получаем общий размер файла
                            totalSizeFile = long.Parse(info[info.Length - 2]);

                            // Создаем временный файл
                            if (!IsInsideFolder(TempDirectory, TempDirectory + "\\" + GetNameFile(info))) throw new IOException("File path is outside the temporary folder.");
                            if (!Directory.Exists(TempDirectory)) Directory.CreateDirectory(TempDirectory);
                            // Creating an empty temp file with the received name tests that the
                            // name is a usable file name inside the temp folder.
                            using (FileStream fw = new FileStream(TempDirectory + "\\" + GetNameFile(info), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { }

                            // Отправляем ответ
                            Send(GetNameFile(info).Replace("\0", string.Empty));

                            // Удаляем временный файл
                            if (File.Exists(TempDirectory + "\\" + GetNameFile(info))) File.Delete(TempDirectory + "\\" + GetNameFile(info));

                            break;
                        } catch
                        {
                            // Any failure, such as a short header or bad size, is answered with
                            // "n" and the header is read again.
                            Send("n");
                        }
                    }

                    string currentdirectory = path;
                    // Skips the first directory segment, so "Game\Data\Maps" becomes
                    // PathLauncher\Data\Maps.
                    for (int i = 1; i < info[info.Length - 3].Split('\\').Length; i++)
                    {
                        currentdirectory += "\\" + info[info.Length - 3].Split('\\')[i];
                    }

                    if (!IsInsideFolder(path, currentdirectory)) throw new IOException("Directory path is outside the install folder.");

                    if (currentdirectory.Length > 0 && !Directory.Exists(currentdirectory)) Directory.CreateDirectory(currentdirectory);

                    string currentpath = currentdirectory + "\\" + GetNameFile(info).Replace("\0", string.Empty);

                    if (!IsInsideFolder(path, currentpath)) throw new IOException("File path is outside the install folder.");

                    #endregion
                    string[] info2 = null;

                    bool disconnectError = false;
                    do
                    {
                        // Each attempt, including a restart, begins with an empty file.
                        if (File.Exists(currentpath)) File.Delete(currentpath);

                        using (Stream fw = new FileStream(currentpath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            while (fw.Length < totalSizeFile)
                            {
                                byte[] buffer = new byte[1024 * 100];
                                int bytes = Read(buffer);
                                // Acknowledges each chunk before the next read so the server sends
                                // one block at a time.
                                Send("d");

                                int clearsize = 0;
                                if (fw.Length + bytes > totalSizeFile)
                                {
                                    // Bytes beyond the declared size are cut off; e.g. size
                                    // 250000, written 204800, read 102400 gives clearsize 57200
                                    // and 45200 bytes written.
                                    clearsize = Convert.ToInt32(fw.Length + bytes - totalSizeFile);
                                }

                                // Short reads may be a header rather than file data; a header is
                                // recognised by more than three fields with a numeric
                                // second-to-last field.
                                if (bytes <= lastLengthName || bytes < 200)
                                {
                                    info2 = Encoding.UTF8.GetString(buffer, 0, bytes).Split('`');

                                    if (info2.Length > 3)
                                    {
                                        try
                                        {
                                            float.Parse(info2[info2.Length - 2]);

                                            // A header for the same file echoes the name and
                                            // restarts this file; a header for another file ends
                                            // this file's loop.
                                            if (GetNameFile(info) == GetNameFile(info2))
                                            {
                                                Send(GetNameFile(info2));
                                                disconnectError = true;
                                                break;
                                            }
                                            else
                                            {
                                                disconnectError = false;
                                                break;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                else disconnectError = false;

                                if (bytes - clearsize > 0)
                                {
                                    fw.Write(buffer, 0, bytes - clearsize);
                                    ThisSize += bytes - clearsize;
                                    LastByteDownload += bytes - clearsize;
                                }
                                else
                                {
                                    fw.Write(buffer, Convert.ToInt32(bytes - (totalSizeFile - fw.Length)), bytes);
                                }
                            }

                            if (!disconnectError)
                            {
                                // Remembered only after a file completes without a restart, for
                                // the short-read test on the next file.
                                lastLengthName = GetNameFile(info).Length;
                            }
                        }
                    }
                    while (disconnectError);

                    // The index from the header, not a counter, drives the loop end and
                    // GetProgressFile.
                    ThisFile = GetThisFile(info);
                }
            }
            catch
            {
                DownloadGameError = true;
            }

            // Runs after both success and failure, closing the connection and removing the temp
            // folder.
            Stop();
            DeleteDirectory(TempDirectory);

            DownloadGameBool = false;
            #region Void

            string GetNameFile(string[] header)
            {
                // With exactly four fields the name is the first field; otherwise as many leading
                // characters as the index field holds are removed from the name field.
                if (header.Length == 4) return header[header.Length - 4];
                return header[header.Length - 4].Remove(0, header[header.Length - 1].Length);
            }

            int GetThisFile(string[] header)
            {
                return int.Parse(header[header.Length - 1]);
            }

            #endregion
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // Both paths are normalised and end with a separator, so ".." segments are resolved
            // and "FoxLauncher2" does not match "FoxLauncher\"; comparison ignores case.
            string root = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path)) return;

            // Deletes depth-first because Directory.Delete without the recursive flag needs an
            // empty directory.
            if (Directory.GetFileSystemEntries(path).Length != 0)
            {
                foreach (var item in Directory.GetFileSystemEntries(path))
                {
                    if ((new FileInfo(item)).Attributes.HasFlag(FileAttributes.Directory))
                    {
                        DeleteDirectory(item);
                    }
                    else
                    {
                        File.Delete(item);
                    }
                }
            }

            Directory.Delete(path);
        }

        void Send(string ms)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(ms);
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
        }

        string Read()
        {
            // Returns whatever a single read yields, up to the socket's receive buffer size;
            // message boundaries depend on the acknowledge-then-send pacing.
            byte[] buffer = new byte[client.ReceiveBufferSize];
            int bytes = stream.Read(buffer, 0, buffer.Length);
            string data = Encoding.UTF8.GetString(buffer, 0, bytes);

            return data;
        }

        int Read(byte[] buf)
        {
            // Returns the byte count of one read, which is 0 once the server closes the stream.
            return stream.Read(buf, 0, buf.Length);
        }
    }
}
