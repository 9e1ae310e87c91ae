/*
 * A circular progress marker that animates between an active and an inactive look whenever its
 * IsActive dependency property changes. The static property-changed callback forwards to the
 * virtual instance handler. That handler starts three animations: one on the stroke thickness of
 * x_Indicator and one on each scale axis of x_ViewboxScale. All three come from getAnimation, so
 * every transition has the same timing and easing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.ProgressIndicator
{
    public partial class ProgressCircle : UserControl
    {
        private const double ANIMATION_DURATION = 300;

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

	    public ProgressCircle()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The default is false, and the callback runs only when the value changes, so a new circle
        /// keeps its XAML appearance until IsActive is first set.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(bool), typeof(ProgressCircle), new PropertyMetadata() { DefaultValue = false, PropertyChangedCallback = OnIsActiveChanged });
        private static void OnIsActiveChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // If the callback is raised for an object of another type, the cast yields null and
            // nothing happens.
            ProgressCircle circle = o as ProgressCircle;
            if (circle != null)
                circle.OnIsActiveChanged();
        }

        protected virtual void OnIsActiveChanged()
        {
            if (IsActive)
            {
                // Active - set stroke thickness to 4, and full scale
                x_Indicator.BeginAnimation(Shape.StrokeThicknessProperty, getAnimation(4));
                x_ViewboxScale.BeginAnimation(ScaleTransform.ScaleXProperty, getAnimation(1));
                x_ViewboxScale.BeginAnimation(ScaleTransform.ScaleYProperty, getAnimation(1));
            }
            else
            {
                // Inactive - set stroke thickness to 15 to cover the middle of the circle, and shrink the scale
                x_Indicator.BeginAnimation(Shape.StrokeThicknessProperty, getAnimation(15));
                x_ViewboxScale.BeginAnimation(ScaleTransform.ScaleXProperty, getAnimation(0.6));
                x_ViewboxScale.BeginAnimation(ScaleTransform.ScaleYProperty, getAnimation(0.6));
            }
        }

        /// <summary>
        /// Only To is set, so each animation starts from the property's current value, and a new
        /// animation started mid-way continues from where the old one was. With a 300 ms duration
        /// and DecelerationRatio 0.7, the last 210 ms are spent slowing down.
        /// </summary>
        private static DoubleAnimation getAnimation(double to)
        {
            return new DoubleAnimation()
                    {
                        To = to,
                        Duration = TimeSpan.FromMilliseconds(ANIMATION_DURATION),
                        DecelerationRatio = 0.7,
                    };
        }
    }
}
