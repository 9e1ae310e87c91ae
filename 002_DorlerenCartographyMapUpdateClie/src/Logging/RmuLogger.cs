/*
 * Writes a plain-text diagnostic log of the map update client's service traffic to the file at
 * RmuConstants.LogFilePath. The static constructor clears any earlier log before the class is
 * first used, so each process run starts a fresh file. The typed overloads render each request or
 * response as an indented multi-line block, masking keys and unlock codes through MaskSecret. Each
 * block goes to Log(string), which takes the shared lock, adds a local timestamp through
 * FormatMessage and appends the entry to the file. Exceptions take their own locked path and are
 * written as three timestamped lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;

namespace Dorleren.Cartography.MapUpdate.Client.Onetime.Logging
{
    /// <summary>
    /// This class is used for logging all service wrapper messages to a local file
    /// </summary>
    public static class RmuLogger
    {
        /// <summary>
        /// This is used to lock all of the logging methods
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// This string holds our date format string
        /// </summary>
        private static string dateFormatString = "yyy-MM-dd HH\\:mm\\:ss (UTCzzz)";

        #region Constructor

        /// <summary>
        /// Constructor deletes the log file if it already exists (to keep the log file as small a possible).
        /// </summary>
        static RmuLogger()
        {
            // Runs once, before any Log call, so the file holds only this process's entries. The
            // attributes are reset to Normal first because File.Delete throws on a read-only file.
            if (File.Exists(RmuConstants.LogFilePath))
            {
                File.SetAttributes(RmuConstants.LogFilePath, FileAttributes.Normal);
                File.Delete(RmuConstants.LogFilePath);
            }
            else
            {
                // When there is no old file, the folder may be missing too. Creating it here lets
                // the append-mode writers below create the file on first write, since they cannot
                // create missing directories.
                if (!Directory.Exists(Path.GetDirectoryName(RmuConstants.LogFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(RmuConstants.LogFilePath));
                }
            }
        }

        #endregion

        #region Logging Methods

        /// <summary>
        /// Writes a message to the RmuOneTime log file.
        /// </summary>
        /// <param name="message">The message to be written.</param>
        public static void Log(string message)
        {
            // lock all log actions, so multiple threads calling this method do not cause
            // issues with one another
            lock (lockObj)
            {
                // With append set to true, the writer creates the file when it is absent and adds
                // to it otherwise. Disposing it after every message releases the handle, so
                // nothing stays open between calls and each line is flushed before the lock is
                // released.
                using (StreamWriter sw = new StreamWriter(RmuConstants.LogFilePath, true))
                {
                    sw.WriteLine(FormatMessage(message));
                }
            }
        }

        /// <summary>
        /// Writes the formatted message to the RmuOneTime log file.
        /// </summary>
        /// <param name="message">The formatted string.</param>
        /// <param name="args">The message parameters.</param>
        /// <remarks>This method mirrors the functionality of String.Format.</remarks>
        public static void Log(string message, params object[] args)
        {
            // The message is a composite format string, so literal braces must be doubled. Each
            // placeholder needs a matching argument, or string.Format throws FormatException
            // before anything is written.
            Log(string.Format(message, args));
        }

        /// <summary>
        /// Writes a message to the log file including the date, message, and callstack for the specified exception.
        /// </summary>
        /// <param name="ex">The exception that was thrown.</param>
        public static void Log(Exception ex)
        {
            // lock all log actions, so multiple threads calling this method do not cause
            // issues with one another
            lock (lockObj)
            {
                // save the current thread culture
                CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
                // Forcing en-US makes the timestamp from FormatMessage use en-US rules and the
                // Gregorian calendar whatever the user's regional settings are. The saved culture
                // is put back after the writer is closed, still inside the lock.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

                // Writes directly rather than through Log(string), so the three lines below go out
                // under one lock hold and one file open. This keeps them together even when other
                // threads are logging.
                using (StreamWriter sw = new StreamWriter(File.Open(RmuConstants.LogFilePath, FileMode.Append)))
                {
                    sw.WriteLine(FormatMessage(ex.Message.ToString()));
                    // TargetSite is the method that threw. When it is null, the concatenation
                    // yields just "At ".
                    sw.WriteLine(FormatMessage("At " + ex.TargetSite));
                    // StackTrace usually spans several lines, and only the first of them carries
                    // the timestamp prefix.
                    sw.WriteLine(FormatMessage(ex.StackTrace));
                }

                // restore the current culture
                Thread.CurrentThread.CurrentCulture = currentCulture;
            }
        }

        /// <summary>
        /// Callers must pass a non-null request, because the first property read would otherwise
        /// throw NullReferenceException. Each unlock code list is masked as a whole after
        /// Utilities.Join, so at most the last four characters of the joined text appear in the
        /// log.
        /// </summary>
        internal static void Log(MapUpdateActivatorRequest request)
        {
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            // The leading newline leaves the timestamp prefix alone on the entry's first line, and
            // the heading and indented fields follow on the next lines. Every block built in this
            // class uses this layout.
            strbld.AppendLine("\nActivate request sent to server: ");
            strbld.AppendLine("\tAdditions file list: " + Utilities.Join(request.AdditionsPartNumbers, ", "));
            strbld.AppendLine("\tComputer Unlock Codes: " + MaskSecret(Utilities.Join(request.ComputerUnlockCodes, ", ")));
            strbld.AppendLine("\tIP Address: " + request.IpAddress);
            strbld.AppendLine("\tLanguage: " + request.Language);
            strbld.AppendLine("\tMap Part Numbers: " + Utilities.Join(request.MapPartNumbers, ", "));
            strbld.AppendLine("\tOS Type: " + request.OsType);
            strbld.AppendLine("\tOS Version: " + request.OsVersion);
            strbld.AppendLine("\tProduct Key: " + MaskSecret(request.ProductKey));
            strbld.AppendLine("\tRMU Version: " + request.RmuVersion);
            strbld.AppendLine("\tSupports Unicode: " + request.SupportsUnicode);
            strbld.AppendLine("\tUnit Unlock Codes: " + MaskSecret(Utilities.Join(request.UnitUnlockCodes, ", ")));
            strbld.AppendLine("\tUnit ID: " + request.UnitId);
            strbld.AppendLine("\tUpdate Client ID: " + request.UpdateClientId);
            strbld.AppendLine("\tVersion: " + request.Version);
            strbld.AppendLine("\tYear: " + request.Year);

            Log(strbld.ToString());
        }

        /// <summary>
        /// Only the product key is masked. Part numbers, identifiers and version values are written
        /// as they are.
        /// </summary>
        internal static void Log(MapUpdateVersionRequest request)
        {
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nGet version request sent to server: ");
            strbld.AppendLine("\tLanguage: " + request.Language);
            strbld.AppendLine("\tMap Part Numbers: " + Utilities.Join(request.MapPartNumbers, ", "));
            strbld.AppendLine("\tProduct Key: " + MaskSecret(request.ProductKey));
            strbld.AppendLine("\tRMU Version: " + request.RmuVersion);
            strbld.AppendLine("\tUnit ID: " + request.UnitId);
            strbld.AppendLine("\tUpdate Client ID: " + request.UpdateClientId);
            Log(strbld.ToString());
        }

        /// <summary>
        /// Builds a short block of three fields and sends it as one entry. Like the other request
        /// overloads, it does not check for null.
        /// </summary>
        internal static void Log(AvailableMapUpdatesRequest request)
        {
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nGet available map updates request sent to server: ");
            strbld.AppendLine("\tIfix: " + request.Ifix);
            strbld.AppendLine("\tLanguage: " + request.Language);
            strbld.AppendLine("\tUnit ID: " + request.UnitId);
            Log(strbld.ToString());
        }

        internal static void Log(GetDeviceDetailsRequest request)
        {
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nGet device details request sent to server: ");
            strbld.AppendLine("\tLanguage: " + request.Language);
            strbld.AppendLine("\tSerial Number: " + request.SerialNumber);
            Log(strbld.ToString());
        }

        /// <summary>
        /// Throws ArgumentNullException for a null response instead of logging, so callers must
        /// check first or handle the exception. The optional collections and the GMA data are
        /// tested before use, so a response with only scalar fields still logs fully.
        /// </summary>
        internal static void Log(MapUpdateActivatorResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("Activate response was null");
            }

            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nActivate response received: ");
            strbld.AppendLine("\tAction Code: " + response.ActionCode);
            if (response.AdditionsPartNumbersToRemove != null)
            {
                strbld.AppendLine("\tAdditions files to remove: " + 
                    Utilities.Join(response.AdditionsPartNumbersToRemove, ", "));

            }
            strbld.AppendLine("\tAllowable Regions: ");
            if (response.AllowableMapRegions != null)
            {
                // Regions are numbered from 1 in list order. With two regions, the block holds
                // "Region 1:" and then "Region 2:", each followed by its doubly indented fields.
                int regionCount = 1;
                foreach (GetMapRegionInfo mapRegionInfo in response.AllowableMapRegions)
                {
                    strbld.AppendLine(string.Format("\tRegion {0}:", regionCount));
                    strbld.AppendLine("\t\tGrapic URL: " + mapRegionInfo.GraphicUrl);
                    strbld.AppendLine("\t\tManifest URL: " + mapRegionInfo.ManifestUrl);
                    strbld.AppendLine("\t\tPart Number: " + mapRegionInfo.PartNumber);
                    strbld.AppendLine("\t\tRegion Name: " + mapRegionInfo.RegionName);
                    strbld.AppendLine("\t\tMap Size: " + mapRegionInfo.MapSize);
                    strbld.AppendLine("\t\tRegion Size: " + mapRegionInfo.RegionSize);
                    if (mapRegionInfo.AdditionsFiles != null)
                    {
                        strbld.AppendLine("\t\tAdditions files: ");
                        foreach (GetAdditionInfo addition in mapRegionInfo.AdditionsFiles)
                        {
                            // AppendFormat lines end with a bare \n, while AppendLine uses
                            // Environment.NewLine. On Windows, these addition lines therefore have
                            // different line endings from the rest of the block.
                            strbld.AppendFormat("\t\t\tFile: {0}\n", addition.Url);
                            strbld.AppendFormat("\t\t\t\tIdentifier: {0}\n", addition.Identifier);
                            strbld.AppendFormat("\t\t\t\tMD5: {0}\n", addition.Md5);
                            strbld.AppendFormat("\t\t\t\tSize: {0}\n", addition.Size);
                            // Each addition's unlock code is masked on its own, so a code such as
                            // "XYZ98765" appears as "****8765".
                            strbld.AppendFormat("\t\t\t\tUnlock Code: {0}\n", MaskSecret(addition.UnlockCode));
                        }
                    }
                    regionCount++;
                }
            }
            strbld.AppendLine("\tBanner URL: " + response.BannerUrl);
            strbld.AppendLine("\tFiles to Remove Manifest URL: " + Utilities.Join(response.FilenamesToRemove, ", "));
            strbld.AppendLine("\tError Message: " + response.ErrorMessage);
            if (response.Gma != null)
            {
                // Only the size of the GMA data is logged, never its contents. When Gma is null,
                // the line is left out.
                strbld.AppendLine("\tGMA Present: " + response.Gma.Length + " bytes");
            }
            strbld.AppendLine("\tInstall to computer: " + response.CanInstallOnComputer);
            strbld.AppendLine("\tInstall to computer manifest URL: " + response.InstallOnComputerManifestUrl);
            strbld.AppendLine("\tInstall to device: " + response.CanInstallOnUnit);
            strbld.AppendLine("\tMap part number to replace: " + response.MapPartNumberToReplace);
            strbld.AppendLine("\tRecommended part number: " + response.RecommendedMapPartNumber);
            strbld.AppendLine("\tUnlock Code: " + MaskSecret(response.UnlockCode));

            Log(strbld.ToString());
        }

        /// <summary>
        /// Throws on null like the activator overload. It is also called once per element by the
        /// AvailableMapUpdatesResponse overload, so a null element in that list raises the same
        /// exception.
        /// </summary>
        internal static void Log(MapUpdateVersionResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("GetVersion response was null");
            }

            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            // Booleans and numbers are joined through their ToString, so flags appear as True or
            // False and sizes as plain digits.
            strbld.AppendLine("\nGet version response received: ");
            strbld.AppendLine("\tAction Code: " + response.ActionCode);
            strbld.AppendLine("\tCurrent PC Client URL: " + response.CurrentPcClientUrl);
            strbld.AppendLine("\tError Message: " + response.ErrorMessage);
            strbld.AppendLine("\tEULA Code: " + response.EulaCode);
            strbld.AppendLine("\tIs Lifetime: " + response.IsLifetime);
            strbld.AppendLine("\tIs Newer Map Available: " + response.IsNewerMapAvailable);
            strbld.AppendLine("\tIs NuMaps Guarantee: " + response.IsNuMapsGuarantee);
            strbld.AppendLine("\tMin PC Version: " + response.MinimumPcVersion);
            strbld.AppendLine("\tName: " + response.Name);
            strbld.AppendLine("\tProduct Key: " + MaskSecret(response.ProductKey));
            strbld.AppendLine("\tIs Reinstall: " + response.IsReinstall);
            strbld.AppendLine("\tSpace required (MB): " + response.SpaceRequiredInMb);
            strbld.AppendLine("\tVersion: " + response.Version);
            strbld.AppendLine("\tYear: " + response.Year);

            Log(strbld.ToString());
        }

        internal static void Log(AvailableMapUpdatesResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("GetVersion response was null");
            }

            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nGet available map updates response received: ");
            strbld.AppendLine("\tAction Code: " + response.ActionCode);
            strbld.AppendLine("\tError Message: " + response.ErrorMessage);
            strbld.AppendLine("\tMap Update Versions:");
            // The header goes out as its own entry before the nested versions. Each nested
            // response then becomes a separate timestamped entry. Because the lock is taken per
            // entry, lines from other threads can fall between them.
            Log(strbld.ToString());
            // When the list is missing or empty, the log keeps only the header entry, which ends
            // at "Map Update Versions:".
            if (response.AvailableMapUpdates != null && response.AvailableMapUpdates.Count > 0)
            {
                foreach (MapUpdateVersionResponse updateResponse in response.AvailableMapUpdates)
                {
                    Log(updateResponse);
                }
            }
        }

        internal static void Log(GetDeviceDetailsResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("GetDeviceDetails response was null");
            }

            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nGet device details response received: ");
            strbld.AppendLine("\tAction Code: " + response.ActionCode);
            strbld.AppendLine("\tError Message: " + response.ErrorMessage);
            strbld.AppendLine("\tSerial Number: " + response.SerialNumber);
            strbld.AppendLine("\tUnit ID: " + response.UnitId);
            Log(strbld.ToString());
        }

        internal static void Log(GetApplicationUpdateRequest request)
        {
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nApplication update request sent to server: ");
            strbld.AppendLine("\tCurrent Version: " + request.CurrentVersion);
            // The explicit ToString gives the same True or False text that concatenation alone
            // would produce.
            strbld.AppendLine("\tIs PC: " + request.IsPc.ToString());
            Log(strbld.ToString());
        }

        internal static void Log(GetApplicationUpdateResponse response)
        {
            // Unlike the activator and version overloads, a null response here is recorded as a
            // log line rather than thrown.
            if (response == null)
            {
                Log("Application update response returned null");
            }
            else
            {               
                // build the message from the object's properties
                StringBuilder strbld = new StringBuilder();
                strbld.AppendLine("\nApplication update response received: ");
                strbld.AppendLine("\tNew version: " + response.NewVersion);
                strbld.AppendLine("\tUrl: " + response.Url);
                Log(strbld.ToString());
            }
        }

        internal static void Log(LmuGetSubscriptionsRequest request)
        {
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nLmu subscription request sent to server: ");
            strbld.AppendLine("\tLanguage: " + request.Language);
            strbld.AppendLine("\tMap Part Numbers: " + Utilities.Join(request.MapPartNumbers, ", "));
            strbld.AppendLine("\tUnit Id: " + request.UnitId);
            Log(strbld.ToString());
        }

        internal static void Log(LmuGetSubscriptionsResponse response)
        {
            // A null response is logged as a single line, and the early return skips the block
            // below.
            if (response == null)
            {
                Log("Lmu subscription response returned null");
                return;
            }
            
            // build the message from the object's properties
            StringBuilder strbld = new StringBuilder();
            strbld.AppendLine("\nLmu subscription response received: ");
            strbld.AppendLine("\tAction Code: " + response.ActionCode);
            strbld.AppendLine("\tDevice Graphic Url: " + response.DeviceGraphicUrl);
            strbld.AppendLine("\tError Message: " + response.ErrorMessage);
            strbld.AppendLine("\tLmu Subscriptions: ");
            if (response.LmuSubscriptions != null)
            {
                int subscriptionCount = 1;
                foreach (LmuGetSubscription sub in response.LmuSubscriptions)
                {
                    // Subscriptions are numbered from 1, the same way regions are in the activator
                    // response.
                    strbld.AppendLine(string.Format("\tSubscription {0}: ", subscriptionCount));
                    strbld.AppendLine("\t\tInstall on Computer: " + sub.CanInstallOnComputer);
                    strbld.AppendLine("\t\tInstall on Unit: " + sub.CanInstallOnUnit);
                    strbld.AppendLine("\t\tIs Bundled: " + sub.IsBundled);
                    strbld.AppendLine("\t\tMap Part Number: " + sub.MapPartNumber);
                    strbld.AppendLine("\t\tSubscription Name: " + sub.SubscriptionName);
                    strbld.AppendLine("\t\tUpdate Area: " + sub.UpdateAreaCode);
                    strbld.AppendLine("\t\tCurrent Map: ");
                    // CurrentMap is read without a null check, so every subscription must carry
                    // one. Otherwise the loop throws NullReferenceException before the entry is
                    // written.
                    strbld.AppendLine("\t\t\tRegion Part Number: " + sub.CurrentMap.RegionPartNumber);
                    strbld.AppendLine("\t\t\tVersion: " + sub.CurrentMap.Version);
                    strbld.AppendLine("\t\t\tYear: " + sub.CurrentMap.Year);
                    strbld.AppendLine("\t\t\tDate Unlocked: " + sub.CurrentMap.DateUnlocked);

                    subscriptionCount++;
                }
            }
            // The whole subscription list goes out as one entry. The AvailableMapUpdatesResponse
            // overload, by contrast, writes one entry per nested item.
            Log(strbld.ToString());
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The serialize function uses the built in .NET XmlSerializer to serialize
        /// any object passed in to an XML string
        /// </summary>
        /// <typeparam name="T">Any .NET object that can be serialized by XmlSerializer</typeparam>
        /// <param name="obj">Object to be serialized</param>
        /// <returns>The serialized object as an XML string</returns>
        internal static string Serialize<T>(T obj)
        {
            // The serializer is built for the static type T, not for obj's runtime type. A derived
            // object passed through a base-typed variable must have that type known to
            // XmlSerializer, or Serialize throws InvalidOperationException.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            string serializedString = string.Empty;
            // StringWriter reports UTF-16 as its encoding, so the XML declaration in the result
            // names utf-16 however the string is stored later.
            using (StringWriter stringWriter = new StringWriter())
            {
                xmlSerializer.Serialize(stringWriter, obj);
                // The text is read inside the using block, while the writer still holds its
                // buffer, and is returned after disposal.
                serializedString = stringWriter.ToString();
            }
            return serializedString;
        }

        /// <summary>
        /// Formats the message with the current date and time.
        /// </summary>
        /// <param name="message">The message to be formatted.</param>
        /// <returns>The formatted message.</returns>
        private static string FormatMessage(string message)
        {
            // Produces "[timestamp] | message". DateTime.Now is local time, and the zzz specifier
            // adds the local offset, such as +01:00, inside the parentheses. The colons are
            // escaped in the pattern so they stay literal instead of becoming the culture's time
            // separator.
            return string.Format("[{0}] | {1}", DateTime.Now.ToString(dateFormatString), message);
        }

        /// <summary>
        /// Hides all but the last characters of a secret value before it is logged.
        /// </summary>
        /// <param name="value">The value to be masked.</param>
        /// <returns>The masked value, or an empty string for a missing value.</returns>
        private static string MaskSecret(object value)
        {
            // Takes object so any value can be masked through its ToString. Null and empty both
            // map to an empty string, so a missing secret logs as a blank field.
            string text = value == null ? null : value.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // Keeps only the last four characters, so "ABCDEFGH" becomes "****EFGH". A value of
            // four characters or fewer is hidden entirely, so "ABCD" becomes just "****" instead
            // of showing the whole value.
            return text.Length <= 4 ? "****" : "****" + text.Substring(text.Length - 4);
        }

        #endregion
    }
}
