/*
 * Downloads a client installer into a temporary file on a background worker and shows the progress
 * on the dialog's progress bar. Then it renames the file to an executable, launches it, and shuts
 * the application down. Each constructor starts the worker straight away, so the download begins
 * when the dialog is created. worker_DoWork polls the downloader and raises ProgressChanged, which
 * updates the UI on the UI thread. m_LocalFile is written in worker_DoWork and read in
 * worker_RunWorkerCompleted.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO;

using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using System.Diagnostics;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using Dorleren.Cartography.MapUpdate.Client.Core;


namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
	/// <summary>
	/// Interaction logic for DownloadProgressDialog.xaml
	/// </summary>
	public partial class DownloadProgressDialog : RmuDialog
	{

		/// <summary>
		/// Path of the temporary download, set on the worker thread and used after completion for
		/// the rename and launch; it stays null until worker_DoWork runs.
		/// </summary>
		string m_LocalFile;

		public override ScaleTransform Scale
		{
			get
			{
				return x_ScaleTransform;
			}
		}

		/// <summary>
		/// Get the latest client
		/// </summary>
		public DownloadProgressDialog()
		{
			InitializeComponent();

			// With no argument, worker_DoWork falls back to
			// RmuConfig.UpdateInfo.CurrentPcClientUrl.
			var updater = new BackgroundWorker();
			updater.WorkerReportsProgress = true;
			updater.ProgressChanged += worker_ProgressChanged;
			updater.DoWork += worker_DoWork;
			updater.RunWorkerCompleted += worker_RunWorkerCompleted;
			updater.RunWorkerAsync();
		}

		// Get the client from the passed url
		public DownloadProgressDialog(string clientURL)
		{
			InitializeComponent();

			var updater = new BackgroundWorker();
			updater.DoWork += worker_DoWork;
			updater.WorkerReportsProgress = true;
			updater.ProgressChanged += worker_ProgressChanged;
			updater.RunWorkerCompleted += worker_RunWorkerCompleted;
			// The URL reaches worker_DoWork as e.Argument, and a null or empty string falls back
			// to the configured client URL.
			updater.RunWorkerAsync(clientURL);
		}


		private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {


            // ProgressPercentage is an int, so the tooltip shows whole numbers, such as "42%",
            // even after rounding to one decimal.
            double progress = e.ProgressPercentage;
			Console.WriteLine(progress);
			x_ProgressBar.Value = progress;
			x_ProgressBar.ToolTip = string.Format("{0}%", Math.Round(progress, 1));


		}

		private void worker_DoWork(object sender, DoWorkEventArgs e) {
			RmuLogger.Log("Downloading new client...");

			var bg = sender as BackgroundWorker;

			// GetTempFileName creates an empty .tmp file on disk, which the download then fills.
			m_LocalFile = System.IO.Path.GetTempFileName();

			string downloadURL = null;
			if (e.Argument as string == null || e.Argument as string == string.Empty) {
				//Default to latest version from Update Info
				downloadURL = RmuConfig.UpdateInfo.CurrentPcClientUrl;
			} else {
				//Otherwise, use passed Uri
				downloadURL = e.Argument as string;
			}


            using (var downloader = new MultiThreadedDownloader())
            {
                bool isDownloadFinished = false;
                Exception error = null;
                // Runs when the download ends and records any error, then releases the polling
                // loop below by setting the flag.
                downloader.DownloadFinished += (dlSender, args) =>
                {
                    if (args.Error != null)
                    {
                        RmuLogger.Log(args.Error);
                        error = args.Error;
                    }
                    else
                    {
                        RmuLogger.Log("New client download completed");
                    }
                    isDownloadFinished = true;
                };
                downloader.AddDownload(downloadURL, m_LocalFile, 6, false, true);
                downloader.BeginDownload();

                // Reports progress every 500 ms until the finished flag is set, and
                // Convert.ToInt32 rounds the value, so 37.6 becomes 38.
                while (!isDownloadFinished)
                {
                    bg.ReportProgress(Convert.ToInt32(downloader.Progress));
                    System.Threading.Thread.Sleep(500);
                }

                if (error != null)
                {
                    // Rethrowing here makes the BackgroundWorker hand the exception to
                    // worker_RunWorkerCompleted as e.Error.
                    throw error;
                }

            }


		}


		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {

			// Keeps the same folder and name and swaps only the extension, so tmp1A2B.tmp becomes
			// tmp1A2B.exe.
			var path = System.IO.Path.ChangeExtension(m_LocalFile, ".exe");
			try {
				if (e.Error != null) {
					// Sends a download failure to the same catch block that handles rename and
					// launch failures.
					throw e.Error;
				}
				System.Threading.Thread.Sleep(4000);

				File.Move(m_LocalFile, path);

				RmuLogger.Log("Launching file from " + path);

				Process.Start(path);
			}
			catch (Exception ex) {
				RmuLogger.Log(ex);
				// Choosing OK opens the map management page in the browser, and Cancel only closes
				// the message.
				if (MessageBox.Show(Properties.Resources.DownloadNewClientFailed, string.Empty, MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK) {
					Process.Start("https://account.example/marketing/managemaps.htm");
				}
			}
			finally {
				// Runs on success and on failure, so the application exits either way.
				Application.Current.Shutdown();
			}
		}

    }
}
