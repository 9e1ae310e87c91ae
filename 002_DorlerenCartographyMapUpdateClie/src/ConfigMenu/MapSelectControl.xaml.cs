using System.Windows;
using System.Windows.Controls;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Controls;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Logging;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.ConfigMenu
{
    /// <summary>
    /// Interaction logic for MapSelectControl.xaml: the choice of map region, opened with the install options button
    /// and left with the same button (Back). <see cref="ConfigureInstallControl"/> checks that the chosen region fits.
    /// </summary>
    public partial class MapSelectControl : UserControl, IScreenControl
    {
        public MapSelectControl()
        {
            InitializeComponent();
        }

        #region IScreenControl

        public event NavigationDelegate NavigationStateChanged;

        /// <summary>
        /// This screen is not in the screen list; it is left with the Back button only.
        /// </summary>
        public bool CanMoveForward
        {
            get { return false; }
        }

        public string ForwardButtonText
        {
            get { return Properties.Resources.ForwardText; }
        }

        public void NextClicked()
        {
        }

        #endregion

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The colour of a region tells whether it fits on the unit, which only matters when the unit gets it.
            if (RmuConfig.UpdateTarget == null || RmuConfig.InstallLocation == InstallLocations.ComputerOnly)
            {
                x_RegionListBox.ItemTemplate = null;
                x_RegionListBox.DisplayMemberPath = "RegionName";
            }

            x_RegionListBox.ItemsSource = RmuConfig.ActivateServiceResponse.AllowableMapRegions;
            x_RegionListBox.SelectedItem = RmuConfig.SelectedRegion;
        }

        void x_RegionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var region = x_RegionListBox.SelectedItem as GetMapRegionInfo;
            if (region == null)
                return;

            x_RegionImage.Source = ConfigureInstallControl.GetRegionImage(region);
            if (region == RmuConfig.SelectedRegion)
                return;

            RmuLogger.Log("Region selected: " + region.RegionName);
            RmuConfig.SelectedRegion = region;
        }
    }
}
