/*
 * Base for dialog controls: each exposes a scale transform and carries a settable
 * MessageBoxResult.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Dialogs
{
	public abstract class RmuDialog : UserControl
	{
		public abstract ScaleTransform Scale
		{
			get;
		}

		public MessageBoxResult Result
		{
			get;
			set;
		}
	}
}
