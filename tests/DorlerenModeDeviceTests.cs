/*
 * Tests DorlerenModeDevice on a unit that is a temporary folder of small text files, plus a
 * regions folder with each region's part number, size and data. Each test builds a fresh folder
 * with Unit, opens the device on it and checks identity, install decisions, map and firmware
 * transfers and connection state. Map wraps one file as the replacement of region 77's map, Image
 * writes the bytes to send, and Dispose removes every folder the tests created.
 */
namespace Dorleren.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Dorleren.Cartography.DeviceInteraction;
    using Dorleren.Cartography.DeviceInteraction.Classes;
    using Xunit;

    /// <summary>D7: Dorleren-mode units, through stubs/usb_lib (a unit kept in a folder).</summary>
    public class DorlerenModeDeviceTests : IDisposable
    {
        const string Code = "AAAAABBBBBCCCCCDDDDDEEEEE";
        readonly List<string> m_Dirs = new List<string>();

        /// <summary>
        /// Each call makes a new temp folder and records it for Dispose. Region sizes are in bytes:
        /// 4194304 is 4096 KB and 8388608 is 8192 KB. Each .pn file holds a part number line, then
        /// a name.
        /// </summary>
        string Unit(uint unitId)
        {
            var dir = Path.Combine(Path.GetTempPath(), "gmd" + Guid.NewGuid().ToString("N"));
            m_Dirs.Add(dir);
            Directory.CreateDirectory(Path.Combine(dir, "regions"));
            foreach (var f in new Dictionary<string, string> {
                ["product_id"] = "123", ["firmware_version"] = "350", ["descriptions"] = "Unit One\nSecond\n",
                ["protocols"] = "A902 A905 A908", ["unit_id"] = unitId.ToString(), ["unlocks"] = Code + "\n",
                ["regions/49.pn"] = "010-12345-00\nCity", ["regions/49.size"] = "4194304",
                ["regions/77.pn"] = "010-67890-00\nTopo", ["regions/77.size"] = "8388608" })
                File.WriteAllText(Path.Combine(dir, f.Key), f.Value);
            return dir;
        }

        /// <summary>
        /// The part number replaced is region 77's, so a transfer lands in regions/77.bin and is
        /// sized against that region.
        /// </summary>
        static UpdateComponents Map(UpdateInfo info) =>
            new UpdateComponents { MapPartNumberToReplace = "010-67890-00", FilesToUpdate = new List<UpdateInfo> { info } };

        /// <summary>
        /// Byte i is (i * 7) cut to a byte, so the content varies and a shifted or partial copy
        /// fails the comparison.
        /// </summary>
        static FileInfo Image(string dir, int size)
        {
            var path = Path.Combine(dir, "new.img");
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
            return new FileInfo(path);
        }

        /// <summary>
        /// Where(Directory.Exists) skips folders already gone; the recursive delete also removes
        /// the regions subfolder.
        /// </summary>
        public void Dispose() { foreach (var d in m_Dirs.Where(Directory.Exists)) Directory.Delete(d, true); }

        [Fact]
        public void D7_reads_identity()
        {
            using (var d = new DorlerenModeDevice(Unit(3456789012)))
            {
                // The device builds this part number from product_id "123".
                Assert.Equal("006-B0123-00", d.PartNumber);
                Assert.Equal(350u, d.FirmwareVersion);
                Assert.Equal("Unit One", d.Description);
                Assert.Equal(3456789012u, d.UnitID);
                // The first line of each region's .pn file, region 49 before region 77.
                Assert.Equal(new[] { "010-12345-00", "010-67890-00" }, d.MapPartNumbers);
                Assert.Equal(new[] { Code }, d.UnlockCodes);
                Assert.True(d.IsDeviceOn());
            }
        }

        [Fact]
        public void D7_install_configuration_follows_region_size()
        {
            using (var d = new DorlerenModeDevice(Unit(1)))
            {
                // region 77 (the replaced map) holds 8192 KB, region 49 only 4096 KB
                Func<long, InstallConfigurationInfo> conf = kb => d.GetInstallConfiguration(Map(new UpdateInfo("x.img", "map", "", false, kb)));
                // 8000 KB is below region 77's 8192 KB and fits, while 8192 KB equals it and is
                // refused, so a file must be strictly smaller; the refusal still reports 8192
                // free.
                Assert.Equal(InstallConfiguration.InternalOnly, conf(8000).InstallConfiguration);
                var no = conf(8192);
                Assert.Equal(InstallConfiguration.CannotInstall, no.InstallConfiguration);
                Assert.Equal(8192, no.AvailableSpaceInternal);
            }
        }

        [Fact]
        public void D7_transfers_a_map_region_with_progress()
        {
            var dir = Unit(1); // unit id 1: no registered unit id, so no unlock code is checked
            var image = Image(dir, 10000);
            var progress = new List<long>();
            using (var d = new DorlerenModeDevice(dir))
                d.UpdateFilesOnDevice(Map(new UpdateInfo(image, "map", "")), (c, t) => { Assert.Equal(10000, t); progress.Add(c); }, null);
            // Progress comes in 4080-byte steps: 4080, then 8160, then the last 1840 bytes reach
            // 10000.
            Assert.Equal(new long[] { 4080, 8160, 10000 }, progress);
            Assert.Equal(File.ReadAllBytes(image.FullName), File.ReadAllBytes(Path.Combine(dir, "regions", "77.bin")).Take(10000));
        }

        [Fact]
        public void D7_a_refused_unlock_code_stops_the_transfer()
        {
            var dir = Unit(3456789012);
            var image = Image(dir, 100);
            using (var d = new DorlerenModeDevice(dir))
            {
                // This code differs from the one in unlocks and the unit has a registered id, so
                // the device refuses it.
                var e = Assert.Throws<Exception>(() => d.UpdateFilesOnDevice(Map(new UpdateInfo(image, "map", "ZZZZZYYYYYXXXXXWWWWWVVVVV")), (c, t) => { }, null));
                Assert.Contains("not compatible", e.Message);
            }
            // No 77.bin exists afterwards, so the code is checked before anything is written.
            Assert.False(File.Exists(Path.Combine(dir, "regions", "77.bin")));
        }

        [Fact]
        public void D7_installs_wrapped_firmware()
        {
            CoreServer.Start(); // the update host: firmware check and download
            var data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 3)).ToArray();
            var file = new MemoryStream();
            // Each record is a 4-byte length, a type byte, then that many bytes.
            var w = new BinaryWriter(file);
            w.Write(3u); w.Write((byte)'V'); w.Write(new byte[3]); // a record of another type is skipped
            w.Write(3u); w.Write((byte)0xC3); w.Write(new byte[3]); // a type byte above 127 is one byte too
            // The length 10 + 5000 covers the 2-byte region number 14, a 4-byte 0, the 4-byte
            // value 5000 and the data; only the data lands in 14.bin.
            w.Write(10u + 5000); w.Write((byte)'R'); w.Write((ushort)14); w.Write(0); w.Write(5000u); w.Write(data);
            CoreServer.Data("firmware/006-B0123-00/3.60.gcd", file.ToArray());
            CoreServer.Data("firmware/006-B0123-00/license.txt", "Firmware licence");
            var dir = Unit(1);
            var install = new List<long>();
            using (var d = new DorlerenModeDevice(dir))
                d.UpdateSystemSoftware((c, t) => { }, (c, t) => install.Add(c));
            // The two skipped records take 8 bytes each (4 + 1 + 3), giving 8 and 16 after the
            // initial 0; the region data follows in 4080-byte steps up to 5000.
            Assert.Equal(new long[] { 0, 8, 16, 4080, 5000 }, install);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "regions", "14.bin")).Take(5000));
        }

        [Fact]
        public void D7_connection_follows_the_units_answer()
        {
            var dir = Unit(1);
            using (var d = new DorlerenModeDevice(dir))
            {
                Assert.True(d.IsDeviceConnected);
                // A noanswer file stops the unit answering, and IsDeviceConnected sees that at
                // once.
                File.WriteAllText(Path.Combine(dir, "noanswer"), "");
                Assert.False(d.IsDeviceConnected);
                File.Delete(Path.Combine(dir, "noanswer"));
                Thread.Sleep(1500); // the unanswered probe ends once the unit answers again
                Assert.True(d.IsDeviceConnected);
            }
        }
    }
}
