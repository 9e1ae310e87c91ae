/*
 * Exercises the client core's service calls, its multi-threaded downloader and its map builder
 * against the local update server. Each test first places files in the server's data folder
 * through CoreServer.Data, then calls the client and checks the returned objects, the server's
 * upload folder or the files built in a fresh work folder from CoreServer.Temp. The downloader
 * tests go through CoreServer.Run, which blocks until the downloader raises DownloadFinished. Map
 * regions are assembled by the Region helper, since the server refuses every activation.
 */
namespace Dorleren.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Dorleren.Cartography.MapUpdate.Client.Core;
    using Dorleren.Cartography.MapUpdate.Client.Core.ServiceWrappers;
    using Ionic.Zip;
    using Xunit;

    /// <summary>Core's service calls, downloader and map builder against the update-server stand-in.</summary>
    public class CoreServiceTests
    {
        /// <summary>
        /// Action codes accepted from a refused licence operation; the tests check only that a code
        /// is one of these and that an error message comes with it.
        /// </summary>
        private static readonly int[] Refusals = { 0, 1, 2, 3, 4, 5 };

        /// <summary>
        /// Touching CoreServer here makes its static constructor start the server before the first
        /// call.
        /// </summary>
        public CoreServiceTests()
        {
            CoreServer.Start();
        }

        [Fact]
        public void Licence_texts_in_the_language_or_ENU()
        {
            // Licence texts live under eula/<product>/<language>.txt in the server's data folder.
            CoreServer.Data(@"eula/Dorleren/ENU.txt", "Licence");
            CoreServer.Data(@"eula/Dorleren/DEU.txt", "Lizenz");
            Assert.Equal("Lizenz", ServiceInteraction.GetEula("Dorleren", "DEU"));
            // A language without a text fails, which makes the client ask for ENU.
            Assert.Throws<WebException>(() => ServiceInteraction.GetEula("Dorleren", "FRA"));
            // The ENU text is the one the client falls back to after the FRA request fails.
            Assert.Equal("Licence", ServiceInteraction.GetEula("Dorleren", "ENU"));
        }

        [Fact]
        public void New_client_is_offered_only_when_newer()
        {
            CoreServer.Data(@"clients/Dorleren/2.5.0.0.exe", "exe");
            Assert.Equal(CoreServer.Url + "/clients/Dorleren/2.5.0.0.exe", ServiceInteraction.GetNewClientUrl("2.4.9.0", true, "Dorleren"));
            Assert.Null(ServiceInteraction.GetNewClientUrl("2.5.0.0", true, "Dorleren"));
        }

        [Fact]
        public void Serial_number_lookup()
        {
            // units.xml ties a serial number to a unit id and a description; any other serial is
            // unknown.
            CoreServer.Data("units.xml", "<Units><Unit SerialNumber=\"1A2B3C4D\" UnitId=\"3816001234\" Description=\"Unit One\"/></Units>");
            var known = ServiceInteraction.GetDeviceDetails(new GetDeviceDetailsRequest { Language = "ENU", SerialNumber = "1A2B3C4D" });
            // A known serial must come back with an action code other than 0 or 5.
            Assert.DoesNotContain(known.ActionCode, new[] { 0, 5 });
            Assert.Equal(3816001234, known.UnitId);
            Assert.Equal("Unit One", known.Description);
            var unknown = ServiceInteraction.GetDeviceDetails(new GetDeviceDetailsRequest { Language = "ENU", SerialNumber = "99999999" });
            // An unknown serial gives action code 5 together with a non-empty message.
            Assert.Equal(5, unknown.ActionCode);
            Assert.False(string.IsNullOrEmpty(unknown.ErrorMessage));
        }

        [Fact]
        public void Log_upload_is_stored_zipped()
        {
            var log = Encoding.UTF8.GetBytes("[1] | Exiting app...");
            // The unit number 77 and the error flag both appear in the stored name, which the
            // pattern below matches.
            ServiceInteraction.ProcessLogFile(log, 77, true, true);
            // Single also requires that exactly one log zip was stored.
            var stored = Directory.GetFiles(Path.Combine(CoreServer.Uploads, "logs"), "77-*-error-SetupLog.zip").Single();
            using (var zip = ZipFile.Read(stored))
            using (var text = new MemoryStream())
            {
                // The zip must hold SetupLog.txt with the uploaded bytes unchanged.
                zip["SetupLog.txt"].Extract(text);
                Assert.Equal(log, text.ToArray());
            }
        }

        [Fact]
        public void No_bought_updates_are_reported()
        {
            // The server reports an empty list of updates for this unit and client id.
            var response = ServiceInteraction.GetAvailableMapUpdates(new AvailableMapUpdatesRequest { ClientId = "Onetime", Language = "ENU", UnitId = 3816001234 });
            Assert.Empty(response.AvailableMapUpdates);
        }

        [Fact]
        public void Licence_operations_are_refused()
        {
            var key = "ABCDE-FGHIJ-KLMNO-PQRST";
            var validation = ServiceInteraction.ValidateRegistrationCode(3816001234, key, "ENU").MapUpdateVerson;
            var version = ServiceInteraction.MakeVersionRequest(new MapUpdateVersionRequest { ProductKey = key, UnitId = 3816001234, MapPartNumbers = new List<string>() });
            var activation = ServiceInteraction.MakeActivateRequest(new MapUpdateActivatorRequest { ProductKey = key, UnitId = 3816001234, OsType = OsType.Windows }, new List<string> { "PreProgrammedMaps" });
            var lifetime = ServiceInteraction.GetLmuSubscriptions(new LmuGetSubscriptionsRequest { UnitId = 3816001234, MapPartNumbers = new List<string>() });
            // Each of the four operations must refuse in the same way: an action code from
            // Refusals plus a non-empty message.
            foreach (var refusal in new[] { Tuple.Create(validation.ActionCode, validation.ErrorMessage), Tuple.Create(version.ActionCode, version.ErrorMessage),
                Tuple.Create(activation.ActionCode, activation.ErrorMessage), Tuple.Create(lifetime.ActionCode, lifetime.ErrorMessage) })
            {
                Assert.Contains(refusal.Item1, Refusals);
                Assert.False(string.IsNullOrEmpty(refusal.Item2));
            }
            // A refused activation still returns empty collections rather than null, as
            // Assert.Empty needs.
            Assert.Null(activation.UnlockCode);
            Assert.Empty(activation.AllowableMapRegions);
            Assert.Empty(lifetime.LmuSubscriptions);
        }

        [Fact]
        public async Task Downloader_pauses_and_resumes_partial_files()
        {
            // 20,000,000 bytes of a non-repeating pattern, large enough that the transfer is still
            // running when the pause arrives.
            var bytes = Enumerable.Range(0, 20000000).Select(i => (byte)(i * 7 / 3)).ToArray();
            CoreServer.Data(@"files/big.bin", bytes);
            var local = Path.Combine(CoreServer.Temp(), "big.bin");
            // The first range as far as an earlier, paused run had fetched it.
            File.WriteAllBytes(local + ".part0", bytes.Take(1000).ToArray());
            var downloader = new MultiThreadedDownloader();
            downloader.AddDownload(CoreServer.Url + "/files/big.bin", local, 3, true, true);
            // Paused during the transfer, as the install screen's pause does: the connections are dropped.
            var paused = Task.Run(() => CoreServer.Run(downloader));
            // Busy-waits until progress passes the share already on disk (100 × 1000 / 20,000,000
            // = 0.005 percent), or until the run ends early.
            while (downloader.Progress <= 100.0 * 1000 / bytes.Length && !paused.IsCompleted)
            {
            }
            downloader.PauseDownload();
            Assert.True((await paused).Cancelled);
            // A paused download leaves only its part files, never the joined target file.
            Assert.False(File.Exists(local));
            Assert.InRange(downloader.Progress, 0, 99);
            // The same downloader object runs again and must finish the remaining ranges, joining
            // them into the full file at 100 percent.
            var resumed = CoreServer.Run(downloader);
            Assert.Null(resumed.Error);
            Assert.False(resumed.Cancelled);
            Assert.Equal(bytes, File.ReadAllBytes(local));
            Assert.Equal(100, downloader.Progress);
        }

        [Fact]
        public void Http_403_gives_a_DownloadException_holding_the_WebException()
        {
            // The file only makes the folder exist; the request names the folder itself, which the
            // server answers with 403.
            CoreServer.Data(@"maps/Folder/a.bin", "a");
            var downloader = new MultiThreadedDownloader();
            downloader.AddDownload(CoreServer.Url + "/maps/Folder", Path.Combine(CoreServer.Temp(), "f"), 2, false, true);
            var error = Assert.IsType<DownloadException>(CoreServer.Run(downloader).Error);
            var web = Assert.IsType<WebException>(error.InnerException);
            // The original WebException is kept as the inner exception, so its HTTP response and
            // status code stay readable.
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)web.Response).StatusCode);
        }

        /// <summary>The region as an activation would give it; the stand-in never activates, so the test builds it.</summary>
        private static GetMapRegionInfo Region(string name, params string[] parts)
        {
            // Part i is served as maps/<name>/part<i>.bin, so the index sets the order the builder
            // must keep.
            for (var i = 0; i < parts.Length; i++)
            {
                CoreServer.Data("maps/" + name + "/part" + i + ".bin", parts[i]);
            }
            // The manifest URL points at the server's manifest path for this region name.
            return new GetMapRegionInfo { PartNumber = "006-D1234-00", RegionName = name, ManifestUrl = CoreServer.Url + "/manifest/" + name };
        }

        [Fact]
        public void Map_builder_joins_the_parts_in_order()
        {
            var region = Region("Good", "first-", "second-", "third");
            var folder = CoreServer.Temp();
            // BuildMap returns true and writes the output file from the parts named in the
            // manifest.
            Assert.True(MapBuilder.BuildMap(region.ManifestUrl, folder, Path.Combine(folder, "gmapsupp.img"), new MultiThreadedDownloader()));
            // "first-" + "second-" + "third" shows the parts were joined in manifest order.
            Assert.Equal("first-second-third", File.ReadAllText(Path.Combine(folder, "gmapsupp.img")));
        }

        [Fact]
        public void Map_builder_reads_parts_that_are_files_on_the_DVD()
        {
            var dvd = CoreServer.Temp();
            var manifest = new XElement("Manifest");
            foreach (var part in new[] { "first-", "second" })
            {
                File.WriteAllText(Path.Combine(dvd, part + ".bin"), part);
                // Each Part names its file relative to the manifest and carries the MD5 of its
                // UTF-8 bytes as uppercase hex with the dashes removed.
                manifest.Add(new XElement("Part", new XAttribute("Url", part + ".bin"), new XAttribute("Md5", BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(part))).Replace("-", ""))));
            }
            manifest.Save(Path.Combine(dvd, "manifest.xml"));
            var folder = CoreServer.Temp();
            // A local manifest path is given where the other tests give a URL; the relative part
            // names are resolved beside it.
            Assert.True(MapBuilder.BuildMap(Path.Combine(dvd, "manifest.xml"), folder, Path.Combine(folder, "ComputerInstall.msi"), new MultiThreadedDownloader()));
            Assert.Equal("first-second", File.ReadAllText(Path.Combine(folder, "ComputerInstall.msi")));
        }

        [Fact]
        public void Map_builder_rejects_a_corrupt_part()
        {
            var region = Region("Corrupt", "first-", "second");
            var folder = CoreServer.Temp();
            // A damaged part left by an earlier run is kept, as complete parts are, and fails its MD5 check.
            File.WriteAllText(Path.Combine(folder, "1_part1.bin"), "sec0nd");
            Assert.Throws<MapBuilderException>(() => MapBuilder.BuildMap(region.ManifestUrl, folder, Path.Combine(folder, "gmapsupp.img"), new MultiThreadedDownloader()));
            // After the failure, no output file is left behind.
            Assert.False(File.Exists(Path.Combine(folder, "gmapsupp.img")));
        }
    }
}
