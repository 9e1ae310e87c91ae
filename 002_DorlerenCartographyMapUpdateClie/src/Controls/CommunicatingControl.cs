/*
 * Code-behind for a user control that holds no state or logic; its constructor only loads the
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Controls
{
    /// <summary>
    /// Interaction logic for CommunicatingControl.xaml
    /// </summary>
    public partial class CommunicatingControl : UserControl
    {
        public CommunicatingControl()
        {
            this.InitializeComponent();
        }
    }
}
