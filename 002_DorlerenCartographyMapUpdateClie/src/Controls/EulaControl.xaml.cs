using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;
using System.Threading;
using System.Windows.Documents;
using System.Diagnostics;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// This class is for the End User Agreement screen.
    /// </summary>
    public partial class EulaControl : UserControl, IScreenControl
    {
        /// <summary>
        /// Constructor with eula text.
        /// </summary>
        /// <param name="eulaText">The eulatext (string) variable contains the text for the Eula that will be displayed on this screen.</param>
        /// <param name="showAssetOptIn">Whether to show the asset collection opt-in checkbox.</param>
        public EulaControl(string eulaText, bool showAssetOptIn)
        {
            this.InitializeComponent();
            this.x_DorlerenEulaTextBox.Text = eulaText;
            if (showAssetOptIn)
            {
                ShowAssetOptIn();
            }
        }

        /// <summary>
        /// Constructor without eula text.
        /// </summary>
        /// <param name="showAssetOptIn">Whether to show the asset collection opt-in checkbox.</param>
        public EulaControl(bool showAssetOptIn)
        {
            this.InitializeComponent();
            if (showAssetOptIn)
            {
                ShowAssetOptIn();
            }
        }

        /// <summary>
        /// Show the asset collection opt-in if configured.
        /// </summary>
        private void ShowAssetOptIn()
        {
            String assetOptInText = global::Dorleren.Cartography.MapUpdate.Client.Onetime.Properties.Resources.AssetCollectionOptIn;
            // The opt-in resource may mark a link as "{h}text{/h}"; the marker lengths 3 and 4 are
            // used below to strip them.
            int linkStart = assetOptInText.IndexOf("{h}");
            int linkEnd = assetOptInText.IndexOf("{/h}");
            // A marker at index 0 fails this test, so text that starts with "{h}" is shown as
            // plain text with the markers visible.
            if (linkStart > 0 && linkEnd > 0)
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Inlines.Add(new Run(assetOptInText.Substring(0, linkStart)));
                // For "See {h}policy{/h}." linkStart is 4 and linkEnd is 13, giving link text of
                // length 13 - 4 - 3 = 6, "policy".
                Hyperlink link = new Hyperlink(new Run(assetOptInText.Substring(
                    linkStart + 3, linkEnd - linkStart - 3)));
                link.Click += Hyperlink_Click;
                textBlock.Inlines.Add(link);
                // The run after the link starts past the four-character "{/h}" marker.
                textBlock.Inlines.Add(new Run(assetOptInText.Substring(linkEnd + 4)));
                this.x_AssetCollectionOptInCheckBox.Content = textBlock;
            }
            else
            {
                this.x_AssetCollectionOptInCheckBox.Content = assetOptInText;
            }
            this.x_AssetCollectionOptInCheckBox.Visibility = System.Windows.Visibility.Visible;
        }

        #region IScreen Members
        
        /// <summary>
        /// event thrown when navigation state is to be changed.
        /// </summary>
        public event NavigationDelegate NavigationStateChanged;

        /// <summary>
        /// Should be true when we can go on to the next screen.
        /// </summary>
        public bool CanMoveForward
        {
            get
            {
                // IsChecked is a nullable bool; Convert.ToBoolean turns null into false, so an
                // indeterminate box never allows moving on.
                return Convert.ToBoolean(this.x_AcceptCheckBox.IsChecked);
            }
        }

        /// <summary>
        /// Override the "Forward" text with the specific verbage for this step.
        /// </summary>
        public string ForwardButtonText
        {
            get
            {
                return Properties.Resources.ForwardText;
            }
        }

        /// <summary>
        /// Called when Next button is clicked.
        /// </summary>
        public void NextClicked()
        {
            if (this.CanMoveForward)
            {
                // Checking visibility keeps a checked but hidden opt-in from starting collection
                // when the opt-in was never offered.
                if (this.x_AssetCollectionOptInCheckBox.Visibility ==
                    System.Windows.Visibility.Visible && this.x_AssetCollectionOptInCheckBox.IsChecked == true)
                {
                    RmuLogger.Log("Collecting assets");
                    // Collection runs on its own thread and is not awaited, so the wizard moves on
                    // while it is still running.
                    Thread assetThread = new Thread(Utilities.CollectAssets);
                    assetThread.Start();
                }
                App.IsSoftwareEulaAgreed = true;
                App.GoToNextScreen(this);
            }
        }

        #endregion

        /// <summary>
        /// Agress to the license agreement.
        /// </summary>
        private void x_AcceptCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Both Checked and Unchecked land here so the host re-reads CanMoveForward whenever
            // the acceptance box changes.
            if (NavigationStateChanged != null)
            {
                NavigationStateChanged();
            }
        }

        /// <summary>
        /// Event set to tell which user control we are on.  Needed for moving to next step for the wizard.
        /// Also used to determine which EULA to display if needed.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A set UpdateInfo selects the single-EULA layout; otherwise both EULAs are shown side
            // by side.
            if (null != RmuConfig.UpdateInfo) // comes from single device flow
            {
                // if there isn't a Eula needing agreement then move to next screen
                if (string.IsNullOrEmpty(RmuConfig.UpdateInfo.EulaCode) ||
                    RmuConfig.UpdateInfo.EulaCode.Equals("Navteq") || 
                    !RmuConfig.EulaTexts.ContainsKey(RmuConfig.UpdateInfo.EulaCode))
                {
                    // Skips this screen when there is no code, the code is "Navteq", or no text is
                    // stored for it; return prevents filling in the screen after navigating away.
                    App.GoToNextScreen(this);
                    return;
                }
                // show one eula window and set its content
                x_MultiEulaGrid.Visibility = System.Windows.Visibility.Collapsed;
                x_EulaReviewText.Text = Properties.Resources.EulaReview;
                x_EulaTextBox.Visibility = System.Windows.Visibility.Visible;
                x_EulaTextBox.Text = RmuConfig.EulaTexts[RmuConfig.UpdateInfo.EulaCode];
            }
            else  // comes from multi device flow; UpdateInfo is not set
            {
                // show 2 eula windows and set their content as per the dictionary
                x_EulaReviewText.Text = Properties.Resources.MultiEulaReview;
                // Startup requires "Dorleren"; a missing "Navteq" text hides its box.
                if (RmuConfig.EulaTexts.ContainsKey("Navteq"))
                    x_NavteqEulaTextBox.Text = RmuConfig.EulaTexts["Navteq"];
                else
                    x_NavteqEulaTextBox.Visibility = System.Windows.Visibility.Collapsed;
                x_DorlerenEulaTextBox.Text = RmuConfig.EulaTexts["Dorleren"];
            }
        }

        /// <summary>
        /// Event set to open the browser when the text is clicked.
        /// </summary>
        private void Hyperlink_Click(object sender,RoutedEventArgs e)
        {
            Process.Start("http://www.mapmaker.example/products-and-applications-privacy-statement");
        }
    }
}
