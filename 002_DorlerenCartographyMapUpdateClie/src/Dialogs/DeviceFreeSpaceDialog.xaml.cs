/*
 * Offers to free space on a device by deleting its media and voice files, with an optional copy to
 * a chosen folder first. The Yes button starts one of two BackgroundWorkers. A successful backup
 * starts the removal worker from its completion handler. The device's count/total callbacks become
 * percentages that each worker reports back to the progress bar on the UI thread. Each completion
 * handler logs and closes the modal through App.MainWindow.HideModal. IsSpaceFreed is set only
 * when removal finishes without error.
 */
using System;
using System.Windows;
using Dorleren.Cartography.DeviceInteraction;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using System.ComponentModel;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs {
	/// <summary>
	/// Interaction logic for DeviceFreeSpaceDialog.xaml
	/// </summary>
	public partial class DeviceFreeSpaceDialog : RmuDialog {
		/// <summary>
		/// Copied from the text box on the UI thread just before the backup worker starts, so
		/// DoWork reads a plain string instead of touching the control from the background thread.
		/// </summary>
		private string m_BackupLocation;
		private readonly XmlDevice m_Device;
		private readonly BackgroundWorker m_BackupFilesWorker;
		private readonly BackgroundWorker m_RemoveFilesWorker;
		private bool m_IsSpaceFreed;
		/// <summary>
		/// Sizes the device reported before deletion, set in removal DoWork and logged on success;
		/// it is not measured after the files are gone.
		/// </summary>
		private long m_FreedSpace;

		public override System.Windows.Media.ScaleTransform Scale {
			get {
				return x_ScaleTransform;
			}
		}

		/// <summary>
		/// Both the Yes and No paths leave Result as OK, so callers tell whether files were
		/// actually removed only from this flag.
		/// </summary>
		public bool IsSpaceFreed {
			get {
				return m_IsSpaceFreed;
			}
		}

		/// <summary>
		/// Both workers are wired before InitializeComponent, and neither starts until the Yes
		/// button is clicked.
		/// </summary>
		public DeviceFreeSpaceDialog(XmlDevice device, string message) {

			m_Device = device;

			m_BackupFilesWorker = new BackgroundWorker();
			m_BackupFilesWorker.WorkerReportsProgress = true;
			m_BackupFilesWorker.DoWork += m_BackupFilesWorker_DoWork;
			m_BackupFilesWorker.RunWorkerCompleted += m_BackupFilesWorker_RunWorkerCompleted;
			m_BackupFilesWorker.ProgressChanged += m_BackupFilesWorker_ProgressChanged;

			m_RemoveFilesWorker = new BackgroundWorker();
			m_RemoveFilesWorker.WorkerReportsProgress = true;
			m_RemoveFilesWorker.DoWork += m_RemoveFilesWorker_DoWork;
			m_RemoveFilesWorker.RunWorkerCompleted += m_RemoveFilesWorker_RunWorkerCompleted;
			m_RemoveFilesWorker.ProgressChanged += m_RemoveFilesWorker_ProgressChanged;

			InitializeComponent();
			x_BackupLocationTextBox.Text = RmuConstants.DefaultBackupPath;
			x_Caption.Text = message;

		}

		private void m_RemoveFilesWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			x_WorkingProgressBar.Value = e.ProgressPercentage;
		}

		private void m_BackupFilesWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			x_WorkingProgressBar.Value = e.ProgressPercentage;
		}

		private void m_RemoveFilesWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			// A failed removal frees no space: the dialog closes with IsSpaceFreed false.
			if (e.Error != null) {
				RmuLogger.Log(e.Error);
				App.MainWindow.HideModal();
				return;
			}
			RmuLogger.Log("Media file bytes deleted: " + m_FreedSpace);
			m_IsSpaceFreed = true;
			App.MainWindow.HideModal();

		}

		/// <summary>
		/// Removal follows a backup that succeeded. After a failed backup nothing is removed and the
		/// dialog closes with IsSpaceFreed false.
		/// </summary>
		private void m_BackupFilesWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				RmuLogger.Log(e.Error);
				App.MainWindow.HideModal();
				return;
			}

			m_RemoveFilesWorker.RunWorkerAsync();
			x_StatusText.Text = Properties.Resources.RemovingFiles;
			x_WorkingProgressBar.Value = 0;

		}

		private void m_RemoveFilesWorker_DoWork(object sender, DoWorkEventArgs e) {
			// Summed before RemoveMediaFiles runs, so the logged figure reflects the device's
			// sizes before deletion.
			m_FreedSpace = m_Device.MediaFileSize + m_Device.VoiceFilesToRemoveSize;
			RmuLogger.Log("Deleting voice and media files...");
			m_Device.RemoveMediaFiles(RemoveProgressChanged);
		}

		private void m_BackupFilesWorker_DoWork(object sender, DoWorkEventArgs e) {

			// CreateDirectory also creates missing parent folders; any exception here reaches the
			// completion handler as e.Error.
			if (!System.IO.Directory.Exists(m_BackupLocation)) {
				System.IO.Directory.CreateDirectory(m_BackupLocation);
			}

			RmuLogger.Log("Backing up media files to " + m_BackupLocation);
			m_Device.BackupFiles(m_BackupLocation, BackupProgressChanged);
		}

		private void BackupProgressChanged(long count, long total) {
			// Multiplying before the integer division keeps precision: count 30 of total 120 gives
			// 3000 / 120 = 25 percent.
			m_BackupFilesWorker.ReportProgress(Convert.ToInt32((count * 100) / total));
		}

		private void RemoveProgressChanged(long count, long total) {
			m_RemoveFilesWorker.ReportProgress(Convert.ToInt32((count * 100) / total));
		}

		private void x_BackupCheckBox_Checked(object sender, RoutedEventArgs e) {

			// The container is checked for null because the event can arrive before the named
			// element has been assigned.
			if ((object)x_BackupContainer != null) {
				x_BackupContainer.Visibility = Visibility.Visible;
			}
		}

		private void x_BackupCheckBox_Unchecked(object sender, RoutedEventArgs e) {

			if ((object)x_BackupContainer != null) {
				x_BackupContainer.Visibility = Visibility.Collapsed;
			}
		}

		private void x_BrowseButton_Click(object sender, RoutedEventArgs e) {
			var dialog = new System.Windows.Forms.FolderBrowserDialog();
			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
				x_BackupLocationTextBox.Text = dialog.SelectedPath;
			}
		}

		private void x_NoButton_Click(object sender, RoutedEventArgs e) {

			// Closes without touching the device, so IsSpaceFreed stays false.
			Result = MessageBoxResult.OK;
			App.MainWindow.HideModal();

		}

		private void x_YesButton_Click(object sender, RoutedEventArgs e) {
			x_WorkingProgressBar.Value = 0;

			if (x_BackupCheckBox.IsChecked.Value) {
				x_StatusText.Text = Properties.Resources.BackingUpFiles;
				m_BackupLocation = x_BackupLocationTextBox.Text;
				m_BackupFilesWorker.RunWorkerAsync();
			} else {
				x_StatusText.Text = Properties.Resources.RemovingFiles;
				m_RemoveFilesWorker.RunWorkerAsync();
			}

			// Disabling the dialog blocks further clicks while a worker runs; only the completion
			// handlers close it.
			IsEnabled = false;
			x_WorkingGrid.Visibility = Visibility.Visible;
			// Result is set as soon as work starts, not when it ends.
			Result = MessageBoxResult.OK;

		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {

			RmuLogger.Log("DeviceFreeSpace Dlg Loaded");
		}

	}
}
