/*
 * Final wizard screen, which chooses a logo from the Branding app setting and then offers to exit
 * or go on to a lifetime install. When the update is lifetime and one is needed, loading starts a
 * background save of device data into RmuConfig.LifetimeConfig and shows a preselected install
 * option. NextClicked waits for that save before the install dialog, and every path out of this
 * screen shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
	/// <summary>
	/// Interaction logic for UpdateFinishedControl.xaml
	/// </summary>
	public partial class UpdateFinishedControl : UserControl, IScreenControl
	{
		/// <summary>
		/// Assigned only in UserControl_Loaded when the lifetime panel is shown; otherwise it stays
		/// null.
		/// </summary>
		private System.Threading.Tasks.Task m_LmuSaveTask;

		public UpdateFinishedControl()
		{
			this.InitializeComponent();

			string image = "../Resources/logo_sm_complete.png";
			string branding = System.Configuration.ConfigurationManager.AppSettings.Get("Branding");
			// A missing Branding setting keeps the default logo.
			if ("Dorleren-Briveria".Equals(branding))
			{
				image = "../Resources/dorleren_briveria.png";
			}

			this.x_LogoImage.Source = new BitmapImage(new Uri(image, UriKind.Relative));
		}

		#region IScreenControl implementation
		public event NavigationDelegate NavigationStateChanged;
		public bool CanMoveForward
		{
			// Forward is always enabled because this screen only ends the wizard.
			get { return true; }
		}

		public string ForwardButtonText
		{
			get { return Properties.Resources.ExitButton; }
		}

		/// <summary>
		/// With install chosen, this shows LifetimeInstallDialog(true) modally and then exits; with
		/// exit chosen, it exits at once.
		/// </summary>
		public void NextClicked()
		{
			if (this.x_InstallRadioButton.IsChecked.Value)
			{
				// The install dialog saves LifetimeConfig, so the background save is waited for first;
				// WaitAny does not rethrow a failed save, which leaves LifetimeConfig unset.
				System.Threading.Tasks.Task.WaitAny(m_LmuSaveTask);
				App.MainWindow.ShowModalDialog(new LifetimeInstallDialog(true));
			}

			// Application.Current is null when no WPF Application is running, so the guard avoids
			// a NullReferenceException.
			if (Application.Current != null)
			{
				Application.Current.Shutdown();
			}
		}
		#endregion

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Hidden keeps the button's layout space, unlike Collapsed.
			App.MainWindow.x_AdvancedOptionsButton.Visibility = Visibility.Hidden;
			if (RmuConfig.UpdateInfo.IsLifetime && Utilities.IsLifetimeNeeded())
			{
				// Runs off the UI thread; NextClicked waits for it before opening the install dialog.
				m_LmuSaveTask = System.Threading.Tasks.Task.Factory.StartNew(() => { RmuConfig.LifetimeConfig = Utilities.SaveDeviceForLmu(); });
				this.x_InstallLifetimePanel.Visibility = Visibility.Visible;
				this.x_InstallRadioButton.IsChecked = true;
				if (Utilities.IsLifetimeInstalled())
				{
					this.x_LifetimeInstallText.Text = Properties.Resources.UpdateLifetimeFinish;
				}
				else
				{
					this.x_LifetimeInstallText.Text = Properties.Resources.InstallLifetimeFinish;
				}
			}
		}

		/// <summary>
		/// The forward label reads Exit only while the exit option is checked, and Continue
		/// otherwise, matching what NextClicked will do.
		/// </summary>
		private void x_RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			if (this.x_ExitRadioButton.IsChecked.Value)
			{
				App.MainWindow.x_ForwardButton.Content = Properties.Resources.ExitButton;
			}
			else
			{
				App.MainWindow.x_ForwardButton.Content = Properties.Resources.Continue;
			}
		}


		/// <summary>
		/// Unlike NextClicked, this opens the dialog without the true argument and without waiting
		/// for m_LmuSaveTask, then exits.
		/// </summary>
		private void x_DeviceHelpButton_Click(object sender, RoutedEventArgs e)
		{
			App.MainWindow.ShowModalDialog(new LifetimeInstallDialog());
			if (Application.Current != null)
			{
				Application.Current.Shutdown();
			}
		}
	}
}
