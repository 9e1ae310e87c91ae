namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using Dorleren.Cartography.MapUpdate.Client.Core.DataClasses;
    using Dorleren.Cartography.MapUpdate.Client.Core.Proxies.RMUWebService;
    using Microsoft.Win32;

    /// <summary>
    /// Reports the progress of an MSI install; a progress of 0 or less comes with a message.
    /// </summary>
    /// <param name="progress">The progress in percent.</param>
    /// <param name="message">The message.</param>
    public delegate void MsiProgressDelegate(int progress, string message);

    /// <summary>
    /// Helpers about the computer: connection, OS, registry and app data, MSI installs.
    /// </summary>
    public static class Utilities
    {
        private const string ProductsRegPath = @"Dorleren\MapSource\Products";

        /// <summary>
        /// Returns whether the map-update service answers: any HTTP answer counts.
        /// </summary>
        /// <returns>True/False</returns>
        public static bool IsInternetConnectionAvailable()
        {
            try
            {
                using (WebRequest.Create(RmuServiceClient.Url).GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                using (ex.Response)
                {
                    return ex.Response != null;
                }
            }
        }

        /// <summary>
        /// Gets the OS version and whether it is 64-bit.
        /// </summary>
        public static string GetOSVersion()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)");
        }

        /// <summary>
        /// Returns the install folder of a map bundle, or null when it is not installed. The products
        /// key is opened for writing, so this throws without admin rights.
        /// </summary>
        /// <param name="bundle">The bundle (product) name.</param>
        /// <returns>The install folder.</returns>
        public static string GetBundleInstallPathFromRegistry(string bundle)
        {
            using (var software = Registry.LocalMachine.OpenSubKey("SOFTWARE", true))
            using (var key = software.OpenSubKey(ProductsRegPath + @"\" + bundle))
            {
                return key == null ? null : key.GetValue("InstallDir") as string;
            }
        }

        /// <summary>
        /// Gets the unlock codes of the map products installed on the computer (value UnlockCode of each product).
        /// </summary>
        /// <returns>The unlock codes.</returns>
        public static IEnumerable<string> GetUnlockCodesFromRegistry()
        {
            var codes = new List<string>();
            using (var products = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + ProductsRegPath))
            {
                if (products != null)
                {
                    foreach (var name in products.GetSubKeyNames())
                    {
                        using (var product = products.OpenSubKey(name))
                        {
                            var code = product.GetValue("UnlockCode") as string;
                            if (!string.IsNullOrEmpty(code))
                            {
                                codes.Add(code);
                            }
                        }
                    }
                }
            }
            return codes;
        }

        /// <summary>
        /// Gets the unlock codes kept in .unl files (back-to-back 25-character codes) under the common app data.
        /// </summary>
        /// <returns>The unlock codes.</returns>
        public static IEnumerable<string> GetUnlockCodesFromAppData()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorleren");
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }

            var codes = new List<string>();
            foreach (var file in Directory.GetFiles(folder, "*.unl", SearchOption.AllDirectories))
            {
                var text = File.ReadAllText(file).Replace(" ", "").Replace("\r", "").Replace("\n", "");
                for (var i = 0; i + 25 <= text.Length; i += 25)
                {
                    codes.Add(text.Substring(i, 25));
                }
            }
            return codes;
        }

        /// <summary>
        /// Gets the computer's first IPv4 address.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? string.Empty : address.ToString();
        }

        /// <summary>
        /// Installs an MSI package silently and waits for it.
        /// </summary>
        /// <param name="components">The package to install.</param>
        /// <param name="arguments">Extra msiexec arguments (properties).</param>
        /// <param name="progress">Receives the progress.</param>
        public static void InstallMsi(ComputerInstallComponents components, string arguments, MsiProgressDelegate progress)
        {
            progress(1, null);
            using (var process = Process.Start(new ProcessStartInfo("msiexec.exe", string.Format("/i \"{0}\" /qn {1}", components.MsiPath, arguments)) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                {
                    var message = string.Format("msiexec ended with code {0}", process.ExitCode);
                    progress(0, message);
                    throw new InvalidOperationException(message);
                }
            }
            progress(100, null);
        }
    }
}
