/*
 * A one-second DispatcherTimer drives a state machine held in Status. It connects, waits for the
 * handshake, chooses a download, animates the progress bar, polls progress, and finally starts the
 * downloaded launcher and closes the window. Timer counts ticks and LastTimer records when a wait
 * began. Status -1 halts the sequence while the error panel is shown, and ResetCon sets it back to
 * 0.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FoxLauncherUpdater
{
    public partial class MainWindow : Window
    {
        ClientConnect client = new ClientConnect();
        string IpAddress = Properties.Settings.Default.IpAddress;

        DispatcherTimer updateTimer = new DispatcherTimer();

        /// <summary>
        /// Status -1 matches no case, so ticks only increment Timer until ResetCon runs.
        /// </summary>
        int Status = 0, Timer = 0, LastTimer = 0;
        public MainWindow()
        {
            InitializeComponent();

            updateTimer.Interval = TimeSpan.FromSeconds(1);
            updateTimer.Tick += UpdateLauncher;
            updateTimer.Start();
        }
        private void UpdateLauncher(object sender, EventArgs e)
        {
            Timer++;

            switch (Status)
            {
                case 0:
                    {
                        // The connection completes asynchronously, so its result is checked in the
                        // next state.
                        client.ConnectToServer(IpAddress, 7);
                        LastTimer = Timer;
                        Status++;
                        break;
                    }
                case 1:
                    {
                        // Needs two further ticks, about two seconds, before Connect is read; for
                        // example, connecting at Timer 5 is checked on tick 7.
                        if (LastTimer + 1 < Timer)
                        {
                            if (!client.Connect)
                            {
                                ErrorPanel.Visibility = Visibility.Visible;

                                Status = -1;
                                break;
                            }
                            Status++;
                        }
                        break;
                    }
                case 2:
                    // A full reinstall takes priority over Update; when neither is set, the
                    // download states are skipped and the launch delay begins.
                    if (client.UpdateAllFile)
                    {
                        this.InfoText.Content = "Установка лаунчера";

                        client.DownloadFile();
                        Status++;
                        break;
                    }
                    else if (client.Update)
                    {
                        this.InfoText.Content = "Мы всё обновим";

                        client.DownloadOneFile();
                        Status++;
                        break;
                    }
                    else
                    {
                        this.InfoText.Content = "Производиться запуск";

                        LastTimer = Timer;
                        Status = 5;
                        break;
                    }
                case 3:
                    {
                        // Widens the bar from 0 to 180 over one second while the download runs.
                        DoubleAnimation progress = new DoubleAnimation(0, 180, TimeSpan.FromSeconds(1));
                        progress.EasingFunction = new CubicEase();

                        this.ProgressDownload.BeginAnimation(WidthProperty, progress);
                        Status++;
                        break;
                    }
                case 4:
                    // Connect is cleared by CloseConnect when a download throws, which shows the
                    // error panel here.
                    if (!client.Connect)
                    {
                        ErrorPanel.Visibility = Visibility.Visible;

                        Status = -1;
                        break;
                    }
                    ProgressDownload.Value = client.ProgressFileDownload;
                    // Exact float comparison, true only when ThisFileCount equals FileCount; NaN
                    // before the count arrives never matches.
                    if (client.ProgressFileDownload == 100)
                    {
                        this.InfoText.Content = "Производиться запуск";
                        DoubleAnimation progress = new DoubleAnimation(18, 0, TimeSpan.FromSeconds(1));
                        progress.EasingFunction = new CubicEase();

                        this.ProgressDownload.BeginAnimation(HeightProperty, progress);
                        LastTimer = Timer;
                        Status++;
                    }
                    break;
                case 5:
                    // The same two-tick delay lets the one-second height animation finish before
                    // launch.
                    if(LastTimer + 1 < Timer)
                    {
                        // Builds the same path as ClientConnect's PathLauncher plus the downloaded
                        // executable.
                        Process.Start(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\FoxLauncher\\FoxLauncher.exe");

                        this.Close();
                    }
                    break;
            } 
        }
        /// <summary>
        /// Returning to state 0 calls ConnectToServer again, which opens a new client only if the
        /// earlier one was released by CloseConnect.
        /// </summary>
        private void ResetCon(object sender, RoutedEventArgs e)
        {
            Status = 0;
            ErrorPanel.Visibility = Visibility.Hidden;
        }
        private void CloseMenu(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
