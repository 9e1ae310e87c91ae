namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    using System.Collections.Generic;
    using System.IO;
    using Dorleren.Cartography.MapUpdate.Client.Core.Proxies;
    using Dorleren.Cartography.MapUpdate.Client.Core.Proxies.RMUWebService;
    using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
    using Ionic.Zip;

    /// <summary>
    /// The calls of the map-update web service. Each throws when the service cannot be reached.
    /// </summary>
    public static class ServiceInteraction
    {
        /// <summary>
        /// Gets the URL of the service in use.
        /// </summary>
        /// <returns>The service URL.</returns>
        public static string GetRmuServiceUrl()
        {
            return RmuServiceClient.Url;
        }

        /// <summary>
        /// Asks whether a newer client exists for this version and brand.
        /// </summary>
        /// <param name="clientVersion">The running client's version.</param>
        /// <param name="isPc">Whether the client runs on a PC.</param>
        /// <param name="branding">The brand of the client.</param>
        /// <returns>The download URL of the newer client, or null when there is none.</returns>
        public static string GetNewClientUrl(string clientVersion, bool isPc, string branding)
        {
            var url = RmuServiceClient.Call<string>("GetNewClientUrl", new GetNewClientUrlRequest { ClientVersion = clientVersion, IsPc = isPc, Branding = branding });
            return string.IsNullOrEmpty(url) ? null : url;
        }

        /// <summary>
        /// Gets the licence text of a provider in a language (3-letter code).
        /// </summary>
        /// <param name="provider">The licence provider.</param>
        /// <param name="language">The language code.</param>
        /// <returns>The licence text.</returns>
        public static string GetEula(string provider, string language)
        {
            return RmuServiceClient.Call<string>("GetEula", new GetEulaRequest { Provider = provider, Language = language });
        }

        /// <summary>
        /// Uploads the setup log of a unit.
        /// </summary>
        /// <param name="data">The log's bytes.</param>
        /// <param name="unitId">The unit id.</param>
        /// <param name="isErrorLog">Whether the run ended with an error.</param>
        /// <param name="compress">Whether the log is sent zipped.</param>
        public static void ProcessLogFile(byte[] data, uint unitId, bool isErrorLog, bool compress)
        {
            var logFile = new ZipFileObject { FileName = "SetupLog.txt", Data = data };
            if (compress)
            {
                using (var zip = new ZipFile())
                using (var stream = new MemoryStream())
                {
                    zip.AddEntry(logFile.FileName, data);
                    zip.Save(stream);
                    logFile = new ZipFileObject { FileName = "SetupLog.zip", Data = stream.ToArray() };
                }
            }

            RmuServiceClient.Call<string>("ProcessLogFile", new ProcessLogFileRequest { UnitId = unitId, IsErrorLog = isErrorLog, LogFile = logFile });
        }

        /// <summary>
        /// Gets the map updates bought for a unit.
        /// </summary>
        public static AvailableMapUpdatesResponse GetAvailableMapUpdates(AvailableMapUpdatesRequest request)
        {
            return RmuServiceClient.Call<AvailableMapUpdatesResponse>("GetAvailableMapUpdates", request);
        }

        /// <summary>
        /// Looks a unit up by its serial number.
        /// </summary>
        public static GetDeviceDetailsResponse GetDeviceDetails(GetDeviceDetailsRequest request)
        {
            return RmuServiceClient.Call<GetDeviceDetailsResponse>("GetDeviceDetails", request);
        }

        /// <summary>
        /// Asks whether a newer lifetime updater exists.
        /// </summary>
        public static GetApplicationUpdateResponse CheckForApplicationUpdate(GetApplicationUpdateRequest request)
        {
            return RmuServiceClient.Call<GetApplicationUpdateResponse>("CheckForApplicationUpdate", request);
        }

        /// <summary>
        /// Gets the lifetime subscriptions of a unit.
        /// </summary>
        public static LmuGetSubscriptionsResponse GetLmuSubscriptions(LmuGetSubscriptionsRequest request)
        {
            return RmuServiceClient.Call<LmuGetSubscriptionsResponse>("GetLmuSubscriptions", request);
        }

        /// <summary>
        /// Gets the name and version of a map.
        /// </summary>
        public static GetMapInfoResponse GetMapInfo(GetMapInfoRequest request)
        {
            return RmuServiceClient.Call<GetMapInfoResponse>("GetMapInfo", request);
        }

        /// <summary>
        /// Activates the update: unlock code, allowable regions and the files to download or remove.
        /// </summary>
        /// <param name="request">The activate request.</param>
        /// <param name="supportedDataTypeNames">The names of the data types the unit supports.</param>
        /// <returns>The activation.</returns>
        public static MapUpdateActivatorResponse MakeActivateRequest(MapUpdateActivatorRequest request, List<string> supportedDataTypeNames)
        {
            return RmuServiceClient.Call<MapUpdateActivatorResponse>("Activate", new ActivateRequest { Request = request, SupportedDataTypeNames = supportedDataTypeNames });
        }

        /// <summary>
        /// Checks a product key and gets the update it is for.
        /// </summary>
        public static MapUpdateVersionResponse MakeVersionRequest(MapUpdateVersionRequest request)
        {
            return RmuServiceClient.Call<MapUpdateVersionResponse>("GetVersion", request);
        }

        /// <summary>
        /// Validates a product key for a unit.
        /// </summary>
        public static ValidateRegistrationCodeResponse ValidateRegistrationCode(uint unitId, string productKey, string language)
        {
            return RmuServiceClient.Call<ValidateRegistrationCodeResponse>("ValidateRegistrationCode", new ValidateRegistrationCodeRequest { UnitId = unitId, ProductKey = productKey, Language = language });
        }
    }
}
