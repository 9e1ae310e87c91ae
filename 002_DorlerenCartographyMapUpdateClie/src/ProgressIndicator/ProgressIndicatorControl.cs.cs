/*
 * Shows one progress circle per screen in a grid and highlights the circle of the screen being
 * shown. Populate must run first. It maps each screen to a new circle, adds an equal-width star
 * column per screen in list order, activates the first screen and subscribes MoveToScreen to the
 * main window's ContentChanged event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Dorleren.Cartography.DeviceInteraction;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.ProgressIndicator
{
	public partial class ProgressIndicatorControl : UserControl
	{
        private IScreenControl m_ActiveScreen;
        private Dictionary<IScreenControl, ProgressCircle> m_ScreensToCircles;

		public ProgressIndicatorControl()
		{
            
			this.InitializeComponent();
		}

        public void Populate(LinkedList<IScreenControl> controls)
        {
            m_ScreensToCircles = new Dictionary<IScreenControl, ProgressCircle>();
            int columnNum = 0;
            foreach (IScreenControl control in controls)
            {
                ProgressCircle circle = new ProgressCircle();
                // Add throws if the same screen appears twice in the list.
                m_ScreensToCircles.Add(control, circle);

                x_CirclesGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(m_ScreensToCircles[control], columnNum);
                x_CirclesGrid.Children.Add(m_ScreensToCircles[control]);
                columnNum++;
            }

            // With an empty list no screen becomes active, so any later MoveToScreen call throws.
            if (m_ScreensToCircles.Count > 0)
            {
                m_ActiveScreen = m_ScreensToCircles.Keys.First();
                m_ScreensToCircles[m_ActiveScreen].IsActive = true;
            }

            App.MainWindow.ContentChanged += MoveToScreen;
        }

        public void MoveToScreen(IScreenControl control)
        {
            if (m_ActiveScreen == null)
                throw new Exception("No screen is currently active");

            // Screens that were not passed to Populate are ignored, and the current highlight
            // stays.
            if (m_ScreensToCircles.Keys.Contains(control))
            {
                m_ScreensToCircles[m_ActiveScreen].IsActive = false;
                m_ActiveScreen = control;
                m_ScreensToCircles[m_ActiveScreen].IsActive = true;
            }
        }
	}
}
