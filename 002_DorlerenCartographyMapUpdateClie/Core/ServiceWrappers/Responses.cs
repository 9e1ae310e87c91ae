/*
 * Plain data shapes for the map-update service's answers, with no logic of their own. Several pair
 * an ActionCode with an ErrorMessage. For the activation answer, the client tests the code with
 * ProductKeyControl.IsRefused and shows the message on refusal. That answer also lists the regions
 * that may be installed, each with its additions files. It names a recommended part number, which
 * the configure screen matches against a region's PartNumber to preselect it. Region and addition
 * sizes are in KB, and the configure screen sums them to estimate the install time.
 */
namespace Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers
{
    using System;
    using System.Collections.Generic;

    public class AvailableMapUpdatesResponse
    {
        public int ActionCode { get; set; }
        public string ErrorMessage { get; set; }
        public List<MapUpdateVersionResponse> AvailableMapUpdates { get; set; }
    }

    public class GetDeviceDetailsResponse
    {
        public int ActionCode { get; set; }
        public string ErrorMessage { get; set; }
        public long UnitId { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
    }

    public class GetApplicationUpdateResponse
    {
        public string NewVersion { get; set; }
        public string Url { get; set; }
    }

    public class LmuGetSubscriptionsResponse
    {
        public int ActionCode { get; set; }
        public string ErrorMessage { get; set; }
        public string DeviceSerialNumber { get; set; }
        public string DeviceGraphicUrl { get; set; }
        public List<LmuGetSubscription> LmuSubscriptions { get; set; }
    }

    public class LmuGetSubscription
    {
        public bool CanInstallOnComputer { get; set; }
        public bool CanInstallOnUnit { get; set; }
        public LmuGetMap CurrentMap { get; set; }
        public bool IsBundled { get; set; }
        public string MapPartNumber { get; set; }
        public string SubscriptionName { get; set; }
        public string UpdateAreaCode { get; set; }
    }

    public class LmuGetMap : SerializableObject
    {
        public DateTime DateUnlocked { get; set; }
        public string RegionPartNumber { get; set; }
        public int Version { get; set; }
        public int Year { get; set; }
    }

    public class LmuGetUpdateResponse : SerializableObject
    {
        public List<GetMapRegionInfo> AllowableMapRegions { get; set; }
        public LmuGetMap Map { get; set; }
    }

    public class GetMapInfoResponse
    {
        public string MapRegionName { get; set; }
        public int MapVersion { get; set; }
        public int MapYear { get; set; }
    }

    /// <summary>
    /// A map region that may be installed; sizes in KB.
    /// </summary>
    public class GetMapRegionInfo
    {
        /// <summary>
        /// The configure screen's time estimate treats null as no additions and adds each
        /// addition's Size to MapSize.
        /// </summary>
        public List<GetAdditionInfo> AdditionsFiles { get; set; }
        /// <summary>
        /// When not installing from DVD, a null or empty value leaves the region without a picture.
        /// </summary>
        public string GraphicUrl { get; set; }
        public string ManifestUrl { get; set; }
        /// <summary>
        /// The configure screen shows it as whole MB by integer division by 1024, e.g. 3,500,000 KB
        /// shows as 3417 MB.
        /// </summary>
        public long MapSize { get; set; }
        /// <summary>
        /// Compared with RecommendedMapPartNumber to preselect a region, and used as the name of
        /// the region's download folder.
        /// </summary>
        public string PartNumber { get; set; }
        public string RegionName { get; set; }
        public long RegionSize { get; set; }
    }

    /// <summary>
    /// An additional file of a region (size in KB).
    /// </summary>
    public class GetAdditionInfo
    {
        public string Identifier { get; set; }
        public string Md5 { get; set; }
        public long Size { get; set; }
        public string UnlockCode { get; set; }
        /// <summary>
        /// Its file name is the local name the addition is downloaded to, and later copied from,
        /// inside the region folder.
        /// </summary>
        public string Url { get; set; }
    }

    public class MapUpdateActivatorResponse
    {
        /// <summary>
        /// ProductKeyControl.IsRefused decides from this code whether the activation was refused;
        /// ErrorMessage is then shown and the application closes.
        /// </summary>
        public int ActionCode { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> AdditionsPartNumbersToRemove { get; set; }
        /// <summary>
        /// The first region whose PartNumber equals RecommendedMapPartNumber is preselected, else
        /// the first region in this list.
        /// </summary>
        public List<GetMapRegionInfo> AllowableMapRegions { get; set; }
        public string BannerUrl { get; set; }
        public bool CanInstallOnComputer { get; set; }
        /// <summary>
        /// Ignored for a standalone run, where the unit options stay disabled.
        /// </summary>
        public bool CanInstallOnUnit { get; set; }
        public List<string> FilenamesToRemove { get; set; }
        /// <summary>
        /// Sent with UnlockCode alongside the map image when the files are copied to the unit.
        /// </summary>
        public byte[] Gma { get; set; }
        public string InstallOnComputerManifestUrl { get; set; }
        public string MapPartNumberToReplace { get; set; }
        public string RecommendedMapPartNumber { get; set; }
        public string UnlockCode { get; set; }
    }

    public class MapUpdateVersionResponse
    {
        public int ActionCode { get; set; }
        public string ErrorMessage { get; set; }
        public string CurrentPcClientUrl { get; set; }
        public string EulaCode { get; set; }
        public bool IsLifetime { get; set; }
        public bool IsNewerMapAvailable { get; set; }
        public bool IsNuMapsGuarantee { get; set; }
        public bool IsReinstall { get; set; }
        public string MinimumPcVersion { get; set; }
        public string Name { get; set; }
        public string ProductKey { get; set; }
        public int SpaceRequiredInMb { get; set; }
        public string UpdateArea { get; set; }
        public int Version { get; set; }
        public int Year { get; set; }
    }

    public class ValidateRegistrationCodeResponse
    {
        public MapUpdateVersionResponse MapUpdateVerson { get; set; }
    }
}
