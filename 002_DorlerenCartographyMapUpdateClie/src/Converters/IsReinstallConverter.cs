using System;
using System.Globalization;
using System.Windows.Data;
using Dorleren.Cartography.MapUpdate.Client.Onetime.Properties;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Converters
{
    /// <summary>
    /// Turns a nullable reinstall flag into the label shown for an item.
    /// </summary>
    public class IsReinstallConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is null or not a bool gives an empty label rather than picking either
            // text.
            bool? isReinstall = value as bool?;
            if (!isReinstall.HasValue)
            {
                return "";
            }
            // true shows the reinstall text and false the unused text, both taken from the
            // localised resources.
            return isReinstall.Value ? Resources.Reinstall : Resources.Unused;
        }

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a label cannot be turned back into a flag.
            throw new NotSupportedException();
        }

        #endregion
    }
}
