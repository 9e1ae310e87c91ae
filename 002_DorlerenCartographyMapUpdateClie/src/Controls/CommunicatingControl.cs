using System.Windows;
using System.Windows.Controls;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// Interaction logic for CommunicatingControl.xaml
    /// </summary>
    public partial class CommunicatingControl : UserControl
    {
        /// <summary>
        /// The progress bar runs indeterminate while the server is asked; a caller that knows the
        /// progress can set a value instead.
        /// </summary>
        public CommunicatingControl()
        {
            this.InitializeComponent();
        }
    }
}
