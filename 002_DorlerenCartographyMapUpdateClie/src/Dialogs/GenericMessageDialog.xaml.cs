using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
    /// <summary>
    /// Shows a message with an OK button; OK sets Result and hides the modal.
    /// </summary>
    public partial class GenericMessageDialog : RmuDialog
    {
        /// <summary>
        /// Shows a plain-text message with the icon chosen by <paramref name="image"/>.
        /// </summary>
        public GenericMessageDialog(string message, MessageImage image)
        {
            InitializeComponent();

            x_ModalTextBlock.Text = message;
            SetImage(image);
        }

        /// <summary>
        /// Moves the inlines of a prepared TextBlock so formatted text can be shown.
        /// </summary>
        public GenericMessageDialog(TextBlock textBlock, MessageImage image)
        {
            InitializeComponent();

            x_ModalTextBlock.Inlines.AddRange(textBlock.Inlines.ToList());
            SetImage(image);
        }

        public override System.Windows.Media.ScaleTransform Scale
        {
            get
            {
                return x_ScaleTransform;
            }
        }

        private void SetImage(MessageImage image)
        {
            string imageSource = null;
            switch (image)
            {
                case MessageImage.Question:
                    imageSource = "../Resources/help_lg.png";
                    break;
                case MessageImage.Warning:
                    imageSource = "../Resources/warning_lg.png";
                    break;
            }

            if (imageSource == null)
            {
                x_Image.Visibility = Visibility.Collapsed;
            }
            else
            {
                x_Image.Source = new BitmapImage(new System.Uri(imageSource, System.UriKind.Relative));
            }
        }

        private void x_OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            App.MainWindow.HideModal();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            x_ShadowBorder.Height = x_MainContainer.ActualHeight;
            x_ShadowBorder.Width = x_MainContainer.ActualWidth;
            x_OkButton.Focus();
        }
    }
}
