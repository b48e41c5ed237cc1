/*
 * Downloads the installer from RemoteUrl to LocalUrl while showing progress. Window_Loaded starts
 * the download from a new thread, and the WebClient handlers pass progress and completion to the
 * UI thread through the Dispatcher. A successful completion sets DialogResult, so the caller's
 * ShowDialog returns true, and closing the window cancels the transfer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using CyleLio.Classes;

namespace CyleLio
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Created on the download thread; Window_Closed uses it to cancel.
        /// </summary>
        WebClient hWebClient;

        public String RemoteUrl { get; set; }
        public String LocalUrl { get; set; }

        public UpdateWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The bar shows progress in percent.
            prgDownloaded.Minimum = 1;
            prgDownloaded.Maximum = 100;

            System.Threading.Thread NewRequestThread = new System.Threading.Thread(
                new System.Threading.ThreadStart(
                    delegate
                    {
                        hWebClient = new WebClient();
                        hWebClient.DownloadProgressChanged += Update_DownloadProgressChanged;
                        hWebClient.DownloadFileCompleted += Update_DownloadFileCompleted;
                        // Returns without blocking; results arrive only through the two handlers
                        // attached above.
                        hWebClient.DownloadFileAsync(new Uri(RemoteUrl), LocalUrl);
                    }
                )
            );

            NewRequestThread.Start();
        }

        void Update_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient events may not arrive on the UI thread, so control updates are marshalled
            // through Invoke.
            this.Dispatcher.Invoke(new Action(
                delegate
                {
                    double Incoming = e.BytesReceived;
                    double Total = e.TotalBytesToReceive;
                    // TotalBytesToReceive is -1 when the server sends no length, so 0 is shown
                    // then; e.g. 512 of 2048 bytes gives 25.
                    double Percentage = (0 < Total) ? Incoming / Total * 100 : 0;
                    prgDownloaded.Value = Percentage;
                    txtPercent.Text = string.Format("{0} %", Percentage.ToString("#,#"));
                }
            ));
        }

        void Update_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(
                delegate
                {
                    if (e.Error != null) {
                        Log.Write(string.Format("[UpdateWindow::Update_DownloadFileCompleted] Update download failed."));
                        Log.Write(string.Format("[UpdateWindow::Update_DownloadFileCompleted] {0}", e.Error.ToString()));
                        this.Close();
                        return;
                    }

                    // Setting DialogResult closes the window with a true result; the error path
                    // closes it without one, so ShowDialog returns false.
                    this.DialogResult = true;
                }
            ));
        }

        /// <summary>
        /// Left-button drag on the grid moves the window.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops a download still in progress when the dialog is closed.
            hWebClient.CancelAsync();
        }
    }
}
