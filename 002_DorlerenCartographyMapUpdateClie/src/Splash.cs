namespace Dorleren.Cartography.MapUpdate.Client.Onetime
{
	using System;
	using System.Configuration;
	using System.Windows;

	/// <summary>
	/// Provides pretty splashscreen.
	/// </summary>
	public static class Splash
	{
		private static SplashScreen m_Splash;
    
		/// <summary>
		/// Shows the splash screen.
		/// </summary>
		public static void ShowSplash()
		{
			if (m_Splash == null)
			{
        // Only the value Dorleren-Briveria switches the image; a missing Branding setting keeps
        // the default.
        var branding = ConfigurationManager.AppSettings.Get("Branding");
        String imagePath = "Resources/RMU_splash_dorleren.jpg";
        if ("Dorleren-Briveria".Equals(branding))
          imagePath = "Resources/RMU_splash_briveria.jpg";				
        
				m_Splash = new SplashScreen(imagePath);
				// Passing false means the splash does not close by itself; CloseSplash has to
				// close it.
				m_Splash.Show(false);
			}
		}

		/// <summary>
		/// Closes the splash screen after a fixed time.
		/// </summary>
		public static void CloseSplash()
		{
			if (m_Splash == null)
			{
				return;
			}

			// Fades out over 300 ms; does nothing if the splash was never shown.
			m_Splash.Close(TimeSpan.FromMilliseconds(300));
		}
	}
}
