/*
 * Modal yes/no prompt that shows a fixed help image and a message. The message can be a plain
 * string or a copy of another TextBlock's formatted inlines. Each button sets Result to Yes or No
 * and closes the modal through App.MainWindow.HideModal.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
    public partial class GenericYesNoDialog : RmuDialog
    {
        public GenericYesNoDialog(string message)
        {
            InitializeComponent();

            x_ModalTextBlock.Text = message;

            const string imageSource = "../Resources/help_lg.png";
            x_Image.Source = new BitmapImage(new System.Uri(imageSource, System.UriKind.Relative));
        }

        public GenericYesNoDialog(TextBlock textBlock)
        {
            InitializeComponent();

            // ToList takes a snapshot of the source inlines, so AddRange does not enumerate the
            // live collection while moving its elements.
            x_ModalTextBlock.Inlines.AddRange(textBlock.Inlines.ToList());

            const string imageSource = "../Resources/help_lg.png";
            x_Image.Source = new BitmapImage(new System.Uri(imageSource, System.UriKind.Relative));
        }

        public override System.Windows.Media.ScaleTransform Scale
        {
            get
            {
                return x_ScaleTransform;
            }
        }

        private void x_NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            App.MainWindow.HideModal();
        }

        private void x_YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            App.MainWindow.HideModal();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // ActualHeight and ActualWidth are only filled in after layout, so the shadow is sized
            // in Loaded rather than in the constructor.
            x_ShadowBorder.Height = x_MainContainer.ActualHeight;
            x_ShadowBorder.Width = x_MainContainer.ActualWidth;

            // Keyboard focus starts on No rather than Yes.
            x_NoButton.Focus();

        }
    }
}
