/*
 * Walks the user through preparing an SD card before a map region is installed, switching panels
 * step by step. On load, it shows how much SD space the region needs. Which panel is visible tells
 * ui_ContinueButton_Click which step comes next. From the start panel, SdSpaceCheck picks a panel
 * based on the device's install configuration. From the intro panel, a background worker rechecks
 * the card and then runs SdSpaceCheck again. From the explained panel, the install is accepted and
 * the modal closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

using Dorleren.Cartography.DeviceInteraction;
using Dorleren.Cartography.DeviceInteraction.Classes;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs {
	/// <summary>
	/// Interaction logic for SdCardInstallDialog.xaml
	/// </summary>
	public partial class SdCardInstallDialog : RmuDialog {

		public override ScaleTransform Scale {
			get {
				return x_ScaleTransform;
			}
		}

		/// <summary>
		/// Taken from RmuConfig.UpdateTarget with an "as" cast when the control loads, so it is
		/// null if the target is not an XmlDevice.
		/// </summary>
		private XmlDevice m_Device;
		private GetMapRegionInfo m_Region;

		public SdCardInstallDialog(GetMapRegionInfo region) {
			InitializeComponent();
			m_Region = region;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			m_Device = RmuConfig.UpdateTarget as XmlDevice;
			var updateComponents = Utilities.GetUpdateComponents(m_Region);

		
			var sizeOfRegion = m_Device.GetRequiredSdCardSpace(updateComponents.FilesToUpdate);
			// Converts bytes to megabytes rounded to one decimal, so 1,572,864 becomes 1536 and
			// then 1.5.
			ui_SdCardRadioButton.Text = String.Format(Properties.Resources.UseSdCard, Math.Round((sizeOfRegion / 1024 / 1024.0),1));
			ui_SdCardNeededTextBlock.Inlines.AddRange(Utilities.GetBoldStrings(String.Format(Properties.Resources.SdCardNeeded, m_Region.RegionName)));
			RmuLogger.Log("Sd Card Install Dialog loaded.");
		}

		private void ui_ContinueButton_Click(Object sender, RoutedEventArgs e) {
			// The cancel choice closes the modal without setting RmuConfig.IsSdInstallOk.
			if (ui_CancelRadioButton.IsChecked.Value) {
				App.MainWindow.HideModal();
				return;
			}
			if (ui_StartPanel.IsVisible) {
				ui_Image.Visibility = Visibility.Hidden;
				SdSpaceCheck();
			}
			else if (ui_SdIntroPanel.IsVisible) {
				ui_SdIntroPanel.Visibility = Visibility.Hidden;
				ui_SdCheckPanel.Visibility = Visibility.Visible;
				// Both buttons stay disabled while the background check runs, and
				// bg_RunWorkerCompleted enables them again.
				ui_CancelButton.IsEnabled = false;
				ui_ContinueButton.IsEnabled = false;

				var bg = new BackgroundWorker();
				bg.DoWork += bg_DoWork;
				bg.RunWorkerCompleted += bg_RunWorkerCompleted;
				bg.RunWorkerAsync();
			}
			else if(ui_SdExplainedPanel.IsVisible) {
				// This is the only place in the dialog that sets RmuConfig.IsSdInstallOk to true.
				RmuConfig.IsSdInstallOk = true;
				App.MainWindow.HideModal();
			}
		}

		private void ui_CancelButton_Click(Object sender, RoutedEventArgs e) {
			App.MainWindow.HideModal();
		}

		/// <summary>
		/// Runs on the UI thread after the card check, restores the buttons, and re-evaluates the
		/// configuration with the refreshed device state.
		/// </summary>
		private void bg_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e) {
			ui_SdCheckPanel.Visibility = Visibility.Hidden;
			ui_CancelButton.IsEnabled = true;
			ui_ContinueButton.IsEnabled = true;
			SdSpaceCheck();
		}

		/// <summary>
		/// Runs on a worker thread. For an MtpDevice it sleeps at least one second, then keeps
		/// waiting in one-second steps while IsLoadingFiles is true.
		/// </summary>
		private void bg_DoWork(Object sender, DoWorkEventArgs e) {
			m_Device.CheckForSd();
			if (m_Device is MtpDevice) {
				var mtp = m_Device as MtpDevice;
				do {
					System.Threading.Thread.Sleep(1000);
				} while (mtp.IsLoadingFiles);
			}
		}

		private void SdSpaceCheck() {
			ui_StartPanel.Visibility = Visibility.Hidden;
			var updateComponents = Utilities.GetUpdateComponents(m_Region);

			var info = ((DorlerenDevice) m_Device).GetInstallConfiguration(updateComponents);

			// For any value other than these three cases, no panel becomes visible, because the
			// start panel was hidden above.
			switch (info.InstallConfiguration) {
					
				case InstallConfiguration.InternalWithSd: {
						ui_SdExplainedPanel.Visibility = Visibility.Visible;
						ui_SdText.Text = Properties.Resources.FilesOnSd;
						ui_SdExplainedText.Text = Properties.Resources.FilesOnSdExplained;
						break;
					}
				case InstallConfiguration.NeedsLargerSd: {
						ui_SdIntroPanel.Visibility = Visibility.Visible;
						ui_SdCardInfoText.Text = Properties.Resources.InsertSdCardWithMoreSpace;
						// Uses the same bytes-to-megabytes conversion as the load handler, so
						// 3,145,728 bytes shows as 3.
						ui_SdSpaceRequiredText.Text = String.Format(Properties.Resources.SdRequiredSpace, Math.Round(info.SizeRequiredOnSd / 1024 / 1024.0,1));
						break;
					}
				case InstallConfiguration.NeedsSd: {
						ui_SdIntroPanel.Visibility = Visibility.Visible;
						ui_SdCardInfoText.Text = Properties.Resources.InsertSdCard;
						ui_SdSpaceRequiredText.Text = String.Format(Properties.Resources.SdRequiredSpace, Math.Round(info.SizeRequiredOnSd / 1024 / 1024.0,1));
						break;
					}
			}
			if (m_Device is MassStorageDevice) {
				RmuLogger.Log("Sd Drive: {0}", ((MassStorageDevice) m_Device).SdDrive);
			}
		}

		/// <summary>
		/// Opens the link with the default handler and falls back to Internet Explorer if that
		/// fails; a second failure is only logged.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
			string navigateUri = e.Uri.AbsoluteUri;
			try {
				System.Diagnostics.Process.Start(navigateUri);
			}
			catch (Exception ex) {
				// there was some reports of error when opening url with default browser.
				// this is used as a fallback. If default browser does not work, IE will be used.

				RmuLogger.Log("Error opening url: " + navigateUri);
				RmuLogger.Log(ex);

				try {
					System.Diagnostics.Process.Start("iexplore.exe", navigateUri);
				}
				catch (Exception subEx) {

					RmuLogger.Log("Error opening url using Internet Explorer");
					RmuLogger.Log(subEx);
				}
			}
		}
	}
}
