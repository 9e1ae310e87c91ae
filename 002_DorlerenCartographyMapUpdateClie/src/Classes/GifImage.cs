namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Classes
{
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// Image that plays the animated loading GIF (Resources/loading.gif) while it is shown.
	/// </summary>
	public class GifImage : Image
	{
		/// <summary>
		/// Index of the frame shown; animated from the first frame to the last.
		/// </summary>
		public static readonly DependencyProperty FrameIndexProperty = DependencyProperty.Register(
			"FrameIndex", typeof(int), typeof(GifImage), new UIPropertyMetadata(0, (d, e) => ((GifImage)d).ShowFrame((int)e.NewValue)));

		private readonly GifBitmapDecoder m_Decoder;

		/// <summary>
		/// Initializes a new instance of the <see cref="GifImage"/> class and starts the animation.
		/// </summary>
		public GifImage()
		{
			Stretch = Stretch.None;
			m_Decoder = new GifBitmapDecoder(new Uri("pack://application:,,,/Resources/loading.gif"), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
			Source = m_Decoder.Frames[0];
			var frames = m_Decoder.Frames.Count;
			BeginAnimation(FrameIndexProperty, new Int32Animation(0, frames - 1, new Duration(TimeSpan.FromMilliseconds(100 * frames))) { RepeatBehavior = RepeatBehavior.Forever });
		}

		private void ShowFrame(int index)
		{
			Source = m_Decoder.Frames[index];
		}
	}
}
