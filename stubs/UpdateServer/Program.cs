// Stand-in for the map-update web service that Core calls (<RmuServiceUrl>/<operation>, XML POSTs) and,
// reached as an HTTP proxy, for the unit-update host http://www.device-updates.example that the device
// library calls. Answers are computed from the request and a data folder; uploads are stored.
// Licence operations (product keys, activation, lifetime subscriptions) always refuse.
// Start: UpdateServer.exe <port> <dataFolder> <uploadsFolder>; it answers requests from this machine only.
// Data folder: units.xml <Units><Unit SerialNumber UnitId Description/></Units>; mapinfo.xml <Maps><Map
// PartNumber RegionName Year Version/></Maps>; eula/<Provider>/<LANG>.txt; clients/<Branding>/<version>.exe;
// lifetime/<version>.zip; firmware/<PartNumber>/<major>.<minor>.<ext> and license.txt; maps/<region>/ the parts of
// a region's image (manifest: GET <service>/manifest/<region>); any file is also served by GET <service>/<path>;
// GET <service>/bandwidth sends a sample for the speed measure.
namespace UpdateServer
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    public static class Program
    {
        private const string Service = "/rmu/";
        private const int Ok = 100;
        private const int NotEligibleForUpdate = 1, InvalidProductKey = 3, InvalidSerialNumber = 5;
        private static string s_Data, s_Uploads;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts answering on 127.0.0.1:port (also as a proxy for the unit-update host).</summary>
        public static HttpListener Start(int port, string data, string uploads)
        {
            s_Data = Path.GetFullPath(data);
            s_Uploads = Path.GetFullPath(uploads);
            var listener = new HttpListener();
            // A proxied request names another host, which only a wildcard prefix takes; answers go to this machine only.
            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (!IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address))
                {
                    Send(response, "Forbidden", 403);
                }
                else if (path.StartsWith("/support/"))
                {
                    Device(context, path.Substring(9));
                }
                else if (context.Request.HttpMethod == "POST" && path.StartsWith(Service))
                {
                    var request = XElement.Load(context.Request.InputStream);
                    Send(response, Operation(path.Substring(Service.Length), request, BaseUrl(context) + Service).ToString());
                }
                else if (path.StartsWith(Service))
                {
                    Get(context, path.Substring(Service.Length));
                }
                else
                {
                    Send(response, "Update server stand-in");
                }
            }
            catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                Send(response, ex.Message, 404);
            }
            catch (Exception ex)
            {
                try
                {
                    Send(response, ex.ToString(), 500);
                }
                catch (InvalidOperationException)
                {
                    // The answer was under way when the client dropped it (a paused download): only this answer ends.
                    response.Abort();
                }
            }
        }

        private static string BaseUrl(HttpListenerContext context)
        {
            return "http://" + context.Request.UserHostName;
        }

        private static XElement Operation(string name, XElement request, string baseUrl)
        {
            Func<string, string> value = x => (string)request.Descendants(x).FirstOrDefault() ?? string.Empty;
            switch (name)
            {
                case "GetEula":
                    // A missing language fails; the client then asks for ENU itself.
                    return new XElement("string", File.ReadAllText(Path.Combine(s_Data, "eula", value("Provider"), value("Language") + ".txt")));
                case "GetNewClientUrl":
                    return new XElement("string", Newer(Path.Combine("clients", value("Branding")), value("ClientVersion"), baseUrl));
                case "CheckForApplicationUpdate":
                    var app = Newer("lifetime", value("CurrentVersion"), baseUrl);
                    return new XElement("GetApplicationUpdateResponse", new XElement("NewVersion", app == "" ? "" : Path.GetFileNameWithoutExtension(app)), new XElement("Url", app));
                case "GetDeviceDetails":
                    var unit = Catalogue("units.xml").FirstOrDefault(x => (string)x.Attribute("SerialNumber") == value("SerialNumber"));
                    return unit == null
                        ? Refusal("GetDeviceDetailsResponse", InvalidSerialNumber, "The serial number was not found.")
                        : new XElement("GetDeviceDetailsResponse", new XElement("ActionCode", Ok), new XElement("UnitId", (string)unit.Attribute("UnitId")),
                            new XElement("Description", (string)unit.Attribute("Description")), new XElement("SerialNumber", value("SerialNumber")));
                case "GetAvailableMapUpdates":
                    // No bought updates are ever reported for a unit.
                    return new XElement("AvailableMapUpdatesResponse", new XElement("ActionCode", Ok), new XElement("AvailableMapUpdates"));
                case "GetMapInfo":
                    var map = Catalogue("mapinfo.xml").FirstOrDefault(x => (string)x.Attribute("PartNumber") == value("MapPartNumber"));
                    if (map == null) throw new FileNotFoundException("Unknown map " + value("MapPartNumber"));
                    return new XElement("GetMapInfoResponse", new XElement("MapRegionName", (string)map.Attribute("RegionName")),
                        new XElement("MapVersion", (string)map.Attribute("Version")), new XElement("MapYear", (string)map.Attribute("Year")));
                case "ProcessLogFile":
                    var logs = Directory.CreateDirectory(Path.Combine(s_Uploads, "logs")).FullName;
                    var file = Path.Combine(logs, string.Format("{0}-{1}{2}-{3}", value("UnitId"), DateTime.Now.Ticks, value("IsErrorLog") == "true" ? "-error" : "", Path.GetFileName(value("FileName"))));
                    File.WriteAllBytes(file, Convert.FromBase64String(value("Data")));
                    return new XElement("string", Path.GetFileName(file));
                // Licence operations: no key passes, nothing is activated, there are no lifetime subscriptions.
                case "ValidateRegistrationCode":
                    return new XElement("ValidateRegistrationCodeResponse", Refusal("MapUpdateVerson", InvalidProductKey, "The product key is not valid."));
                case "GetVersion":
                    return Refusal("MapUpdateVersionResponse", InvalidProductKey, "The product key is not valid.");
                case "Activate":
                    return Refusal("MapUpdateActivatorResponse", NotEligibleForUpdate, "The unit is not eligible for this update.");
                case "GetLmuSubscriptions":
                    var refusal = Refusal("LmuGetSubscriptionsResponse", NotEligibleForUpdate, "The unit has no lifetime subscription.");
                    refusal.Add(new XElement("LmuSubscriptions"));
                    return refusal;
            }
            throw new FileNotFoundException("Unknown operation " + name);
        }

        private static XElement Refusal(string name, int code, string message)
        {
            return new XElement(name, new XElement("ActionCode", code), new XElement("ErrorMessage", message));
        }

        private static XElement[] Catalogue(string file)
        {
            return XElement.Load(Path.Combine(s_Data, file)).Elements().ToArray();
        }

        /// <summary>The URL of the newest file in the folder (named by version) if newer than the version, else "".</summary>
        private static string Newer(string folder, string version, string baseUrl)
        {
            var newest = Versions(Path.Combine(s_Data, folder)).FirstOrDefault();
            return newest != null && newest.Item1 > new Version(version)
                ? baseUrl + folder.Replace('\\', '/') + "/" + Path.GetFileName(newest.Item2) : "";
        }

        private static Tuple<Version, string>[] Versions(string folder)
        {
            Version version = null;
            return (Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0])
                .Where(x => Version.TryParse(Path.GetFileNameWithoutExtension(x), out version))
                .Select(x => Tuple.Create(version, x)).OrderByDescending(x => x.Item1).ToArray();
        }

        private static void Get(HttpListenerContext context, string path)
        {
            if (path == "bandwidth")
            {
                Send(context.Response, new byte[256 * 1024]);
                return;
            }
            if (path.StartsWith("manifest/"))
            {
                var region = path.Substring(9);
                var parts = Directory.GetFiles(Path.Combine(s_Data, "maps", region)).OrderBy(x => x, StringComparer.Ordinal).Select(x => new XElement("Part",
                    new XAttribute("Url", BaseUrl(context) + Service + "maps/" + region + "/" + Path.GetFileName(x)),
                    new XAttribute("Md5", Md5(x))));
                Send(context.Response, new XElement("Manifest", parts).ToString());
                return;
            }
            SendFile(context, Path.Combine(s_Data, Uri.UnescapeDataString(path)));
        }

        /// <summary>The unit-update host: firmware check, licence and file, asset uploads.</summary>
        private static void Device(HttpListenerContext context, string path)
        {
            var host = BaseUrl(context) + "/support/";
            if (path == "WUSoftwareUpdate.jsp")
            {
                // The form's one field, req=<xml>.
                var request = XElement.Parse(WebUtility.UrlDecode(new StreamReader(context.Request.InputStream).ReadToEnd()).Substring(4));
                XNamespace ns = request.GetDefaultNamespace();
                var partNumber = (string)request.Descendants(ns + "PartNumber").First();
                var firmware = Versions(Path.Combine(s_Data, "firmware", partNumber)).FirstOrDefault();
                if (firmware == null) throw new FileNotFoundException("No firmware for " + partNumber);
                var answer = new XElement(ns + "Responses", new XElement(ns + "Response",
                    new XElement(ns + "RequestedPartNumber", partNumber),
                    new XElement(ns + "LicenseLocation", host + "firmware/" + partNumber + "/license.txt"),
                    new XElement(ns + "Update",
                        new XElement(ns + "RequestedRegionId", (string)request.Descendants(ns + "RegionId").First()),
                        new XElement(ns + "Version", new XElement(ns + "VersionMajor", firmware.Item1.Major), new XElement(ns + "VersionMinor", firmware.Item1.Minor)),
                        new XElement(ns + "UpdateFile",
                            new XElement(ns + "Location", host + "firmware/" + partNumber + "/" + Path.GetFileName(firmware.Item2)),
                            new XElement(ns + "Size", new FileInfo(firmware.Item2).Length),
                            new XElement(ns + "MD5Sum", Md5(firmware.Item2).ToLowerInvariant())))));
                Send(context.Response, answer.ToString());
            }
            else if (path == "AssetUpload.jsp")
            {
                var query = context.Request.QueryString;
                var folder = Directory.CreateDirectory(Path.Combine(s_Uploads, "assets", Path.GetFileName(query["unit"]))).FullName;
                var stored = new MemoryStream();
                context.Request.InputStream.CopyTo(stored);
                var pointer = long.Parse(query["pointer"]);
                File.WriteAllBytes(Path.Combine(folder, string.Format("{0}-{1}.bin", Path.GetFileName(query["type"]), pointer)), stored.ToArray());
                Send(context.Response, (pointer + stored.Length).ToString());
            }
            else
            {
                SendFile(context, Path.Combine(s_Data, Uri.UnescapeDataString(path)));
            }
        }

        /// <summary>Sends a data file, a byte range of it when asked (Range: bytes=a-b); folders are forbidden.</summary>
        private static void SendFile(HttpListenerContext context, string file)
        {
            if (Directory.Exists(file) || !Path.GetFullPath(file).StartsWith(s_Data))
            {
                Send(context.Response, "Forbidden", 403);
                return;
            }
            if (!File.Exists(file)) throw new FileNotFoundException("Not found: " + context.Request.Url.AbsolutePath);
            var bytes = File.ReadAllBytes(file);
            var range = context.Request.Headers["Range"];
            if (range == null)
            {
                Send(context.Response, bytes, 200, context.Request.HttpMethod == "HEAD");
                return;
            }
            var ends = range.Substring(6).Split('-');
            long from = long.Parse(ends[0]), to = ends[1] == "" ? bytes.Length - 1 : Math.Min(long.Parse(ends[1]), bytes.Length - 1);
            context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, bytes.Length));
            Send(context.Response, bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray(), 206);
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
            }
        }

        private static void Send(HttpListenerResponse response, string text, int status = 200)
        {
            Send(response, Encoding.UTF8.GetBytes(text), status);
        }

        private static void Send(HttpListenerResponse response, byte[] bytes, int status = 200, bool headOnly = false)
        {
            response.StatusCode = status;
            response.ContentLength64 = bytes.Length;
            if (!headOnly)
            {
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }
    }
}
