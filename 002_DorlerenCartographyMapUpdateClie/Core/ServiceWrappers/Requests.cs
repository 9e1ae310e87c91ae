/*
 * Request shapes for the map-update service calls: RmuServiceClient.Call hands each object to
 * XmlSerializer, which writes its public properties as XML and POSTs them to the named operation.
 * ServiceInteraction builds the GetNewClientUrl, GetEula, ProcessLogFile, ValidateRegistrationCode
 * and Activate requests from plain arguments. Callers build the other requests and
 * ServiceInteraction passes them through unchanged.
 */
namespace Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers
{
    using System.Collections.Generic;
    using Dorleren.Cartography.MapUpdate.Client.Core.Proxies;

    /// <summary>
    /// With a single member, which is also the zero value, a new MapUpdateActivatorRequest already
    /// carries Windows, and XmlSerializer writes it by name.
    /// </summary>
    public enum OsType
    {
        Windows
    }

    public class AvailableMapUpdatesRequest
    {
        public string ClientId { get; set; }
        public long Ifix { get; set; }
        public string Language { get; set; }
        public long UnitId { get; set; }
    }

    public class GetDeviceDetailsRequest
    {
        public string Language { get; set; }
        public string SerialNumber { get; set; }
    }

    public class GetApplicationUpdateRequest
    {
        public string CurrentVersion { get; set; }
        public bool IsPc { get; set; }
    }

    public class LmuGetSubscriptionsRequest
    {
        public string Language { get; set; }
        public long UnitId { get; set; }
        public List<string> MapPartNumbers { get; set; }
    }

    public class GetMapInfoRequest
    {
        public string Language { get; set; }
        public string MapPartNumber { get; set; }
    }

    public class MapUpdateActivatorRequest
    {
        public List<string> AdditionsPartNumbers { get; set; }
        public long CardId { get; set; }
        public List<string> ComputerUnlockCodes { get; set; }
        /// <summary>
        /// XmlSerializer writes this byte array as base64 text.
        /// </summary>
        public byte[] Gma { get; set; }
        public string IpAddress { get; set; }
        public string Language { get; set; }
        public List<string> MapPartNumbers { get; set; }
        public OsType OsType { get; set; }
        public string OsVersion { get; set; }
        public string ProductKey { get; set; }
        public double RmuVersion { get; set; }
        public bool SupportsUnicode { get; set; }
        public List<string> UnitUnlockCodes { get; set; }
        public long UnitId { get; set; }
        public string UpdateClientId { get; set; }
        public int Version { get; set; }
        public int Year { get; set; }
    }

    /// <summary>
    /// The activate request as sent, with the data type names the unit supports.
    /// </summary>
    public class ActivateRequest
    {
        /// <summary>
        /// The activator request goes in as a nested child element of this wrapper, next to the
        /// list of supported data type names.
        /// </summary>
        public MapUpdateActivatorRequest Request { get; set; }
        public List<string> SupportedDataTypeNames { get; set; }
    }

    public class MapUpdateVersionRequest
    {
        public string Language { get; set; }
        public List<string> MapPartNumbers { get; set; }
        public string ProductKey { get; set; }
        public double RmuVersion { get; set; }
        public long UnitId { get; set; }
        public string UpdateClientId { get; set; }
    }

    public class ValidateRegistrationCodeRequest
    {
        /// <summary>
        /// ValidateRegistrationCode receives a uint unit id and widens it into this long.
        /// </summary>
        public long UnitId { get; set; }
        public string ProductKey { get; set; }
        public string Language { get; set; }
    }

    public class GetEulaRequest
    {
        public string Provider { get; set; }
        public string Language { get; set; }
    }

    public class GetNewClientUrlRequest
    {
        public string ClientVersion { get; set; }
        public bool IsPc { get; set; }
        public string Branding { get; set; }
    }

    public class ProcessLogFileRequest
    {
        public long UnitId { get; set; }
        public bool IsErrorLog { get; set; }
        /// <summary>
        /// ProcessLogFile fills this with the raw log named SetupLog.txt, or, when compress is set,
        /// with a zip of that log named SetupLog.zip.
        /// </summary>
        public ZipFileObject LogFile { get; set; }
    }
}
