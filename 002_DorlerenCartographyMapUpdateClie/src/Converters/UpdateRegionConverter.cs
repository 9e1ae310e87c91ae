/*
 * Picks the brush for a map region: it asks the update target how the region's update components
 * would be installed, and returns black when they can be installed, red otherwise.
 */
using System;
using System.Windows.Data;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
using Dorleren.Cartography.DeviceInteraction.Classes;
using System.Windows.Media;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Converters
{
    public class UpdateRegionConverter : IValueConverter
    {
        public UpdateRegionConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            GetMapRegionInfo region = value as GetMapRegionInfo;

            // Any value that is not a GetMapRegionInfo, null included, yields null, so the binding
            // gets no brush.
            if (region == null)
            {
                return null;
            }

            InstallConfigurationInfo installConfig = RmuConfig.UpdateTarget.GetInstallConfiguration(Utilities.GetUpdateComponents(region));

            if (installConfig.InstallConfiguration == InstallConfiguration.InternalOnly)
            {
                return Brushes.Black;
            }

            // An internal-plus-SD configuration counts as installable only while the SD install
            // flag is set; every other configuration falls through to red.
            if (RmuConfig.IsSdInstallOk)
            {
                if (installConfig.InstallConfiguration == InstallConfiguration.InternalWithSd)
                {
                    return Brushes.Black;
                }
            }

            return Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion is one way only.
            throw new NotSupportedException();
        }
    }
}
