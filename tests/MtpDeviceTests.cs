/*
 * Tests MtpDevice on unit folders built by DeviceUnit, where each storage is a subfolder such as
 * Internal Storage or SD Card. Open constructs the device and waits in Loaded for its background
 * enumeration, which fills PromFiles, UnlockCodes and MediaFileSize. The tests then check
 * identity, install configuration, map and firmware copies, SD card discovery and driver failures.
 * Local writes update files into a work folder, Comp bundles them as the replacement of
 * DeviceUnit.Map, and Dispose deletes the work folder.
 */
namespace Dorleren.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Dorleren.Cartography.DeviceInteraction;
    using Dorleren.Cartography.DeviceInteraction.Classes;
    using Xunit;

    /// <summary>The MTP jobs (D8) through MtpDevice on unit folders served by the WPD stand-in.</summary>
    public class MtpDeviceTests : IDisposable
    {
        private const string Internal = "Internal Storage", Sd = "SD Card", Firmware = "006-B0008-00";
        private const string CodeA = "AAAAABBBBBCCCCCDDDDDEEEEE", CodeB = "FFFFFGGGGGHHHHHIIIIIJJJJJ";
        private static readonly LoggingDelegate Log = (f, a) => { };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own work folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string m_Work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mtpwork" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(m_Work, true);
        }

        /// <summary>The usual unit, its Dorleren folder in the internal storage; an SD card is a folder "SD Card".</summary>
        private static DeviceUnit Unit(bool sd = false)
        {
            var unit = DeviceUnit.Standard(sd);
            // Copies the standard DorlerenDevice.xml into the internal storage with its firmware
            // part number swapped for Firmware. It then removes the top-level Dorleren folder, so
            // only the copy inside the storage remains.
            unit.Write(Internal + @"\Dorleren\DorlerenDevice.xml", File.ReadAllText(unit.Full(@"Dorleren\DorlerenDevice.xml")).Replace(DeviceUnit.Firmware, Firmware));
            Directory.Delete(unit.Full("Dorleren"), true);
            return unit;
        }

        private static MtpDevice Open(DeviceUnit unit)
        {
            var device = new MtpDevice(unit.Root);
            Loaded(device);
            return device;
        }

        private static void Loaded(MtpDevice device)
        {
            // Polls every 20 ms for up to 20 seconds. The assertion turns an enumeration that
            // never ends into a failure instead of a hang.
            var watch = Stopwatch.StartNew();
            while (device.IsLoadingFiles && watch.ElapsedMilliseconds < 20000) Thread.Sleep(20);
            Assert.False(device.IsLoadingFiles);
        }

        private UpdateInfo Local(string name, string identifier, int kb, byte value, string code = "")
        {
            // The file holds kb * 1024 copies of value. The bytes { 1, 2 } given to UpdateInfo
            // come back as the map's .gma file.
            var path = Path.Combine(m_Work, name);
            File.WriteAllBytes(path, Enumerable.Repeat(value, kb * 1024).ToArray());
            return new UpdateInfo(new FileInfo(path), identifier, code, new byte[] { 1, 2 });
        }

        private static UpdateComponents Comp(params UpdateInfo[] files)
        {
            return new UpdateComponents { FilesToUpdate = files.ToList(), MapPartNumberToReplace = DeviceUnit.Map };
        }

        private static byte[] Bytes(DeviceUnit unit, string relative)
        {
            return File.ReadAllBytes(unit.Full(relative));
        }

        [Fact]
        public void D8_reads_identity_and_enumerates_files_in_the_background()
        {
            using (var unit = Unit())
            {
                unit.Put(Internal + @"\Dorleren\gmapsupp.img", 4);
                unit.Write(Internal + @"\Dorleren\gmapsupp.unl", CodeB);
                // The song lies outside the Dorleren folder. MediaFileSize is expected to be its
                // size 3, not the map's 4.
                unit.Put(Internal + @"\Music\song.mp3", 3);
                var device = Open(unit);
                Assert.Equal(Firmware, device.PartNumber);
                Assert.Equal(350u, device.FirmwareVersion);
                Assert.Equal("Unit One", device.Description);
                Assert.Equal(3816001234u, device.UnitID);
                Assert.Equal(new[] { DeviceUnit.Map }, device.MapPartNumbers);
                Assert.Equal("gmapsupp.img", device.PromFiles.Single().Name);
                // Both come from the enumeration: the code from the map's .unl file, the size of the media.
                Assert.Equal(new[] { CodeB }, device.UnlockCodes);
                Assert.Equal(3, device.MediaFileSize);
                Assert.True(device.IsDeviceConnected);
                // Removing the internal storage folder is enough to make IsDeviceConnected false.
                Directory.Delete(unit.Full(Internal), true);
                Assert.False(device.IsDeviceConnected);
            }
        }

        [Fact]
        public void D8_decides_the_install_configuration()
        {
            using (var unit = Unit(sd: true))
            {
                unit.Put(Internal + @"\Dorleren\gmapsupp.img", 100);
                unit.SetFree(300, Internal);
                unit.SetFree(1000, Sd);
                var device = Open(unit);
                // 300 KB free plus the 100 KB map replaced.
                var fits = device.GetInstallConfiguration(Comp(new UpdateInfo("gmapsupp.img", "PreProgrammedMaps", "", false, 350)));
                // 350 KB against 400 available fits internally, and the card's 1000 KB is still
                // reported.
                Assert.Equal(InstallConfiguration.InternalOnly, fits.InstallConfiguration);
                Assert.Equal(400, fits.AvailableSpaceInternal);
                Assert.Equal(1000, fits.AvailableSpaceSd);
            }
        }

        [Fact]
        public void D8_copies_a_map_update_to_the_unit()
        {
            using (var unit = Unit())
            {
                unit.Put(Internal + @"\Dorleren\gmapsupp.img", 10);
                unit.Put(Internal + @"\Dorleren\addon.img", 5);
                var device = Open(unit);
                // A 300 KB map with CodeA and a 40 KB 3D map, with the addon's part number listed
                // for removal.
                var comp = Comp(Local("gmapsupp.img", "PreProgrammedMaps", 300, 7, CodeA), Local("gmap3d.img", "3DBuildingMaps", 40, 8));
                comp.AdditionsPartNumbersToRemove = new List<string> { DeviceUnit.Addon };
                Assert.Equal(InstallConfiguration.InternalOnly, device.GetInstallConfiguration(comp).InstallConfiguration);
                long done = 0, total = 0;
                device.UpdateFilesOnDevice(comp, (d, t) => { done = d; total = t; }, Log);
                Assert.Equal(File.ReadAllBytes(comp.FilesToUpdate[0].FileLocation), Bytes(unit, Internal + @"\Dorleren\gmapsupp.img"));
                // The update's unlock code is written to a .unl file beside the map.
                Assert.Equal(CodeA, File.ReadAllText(unit.Full(Internal + @"\Dorleren\gmapsupp.unl")));
                Assert.Equal(new byte[] { 1, 2 }, Bytes(unit, Internal + @"\Dorleren\gmapsupp.gma"));
                // The 3D map goes under a 3D subfolder with an upper-case name.
                Assert.Equal(40 * 1024, Bytes(unit, Internal + @"\Dorleren\3D\GMAP3D.IMG").Length);
                Assert.False(File.Exists(unit.Full(Internal + @"\Dorleren\addon.img")));
                // 340 KB is the two images, 300 + 40; the .unl and .gma files add nothing to the
                // total.
                Assert.Equal(340 * 1024, total);
                Assert.Equal(total, done);
                // IsUpdating is cleared once the copy ends.
                Assert.False(device.IsUpdating);
            }
        }

        [Fact]
        public void D8_copies_firmware_and_restarts_the_unit()
        {
            CoreServer.Start();
            using (var unit = Unit())
            {
                var firmware = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
                CoreServer.Data("firmware/" + Firmware + "/3.60.gcd", firmware);
                CoreServer.Data("firmware/" + Firmware + "/license.txt", "Firmware licence");
                var device = Open(unit);
                // With firmware served for the unit's part number, the unit counts as out of date.
                Assert.False(device.IsFirmwareUpToDate);
                long installed = 0;
                // Download progress may be null; only install progress is recorded.
                device.UpdateSystemSoftware(null, (done, total) => installed = done);
                // The served bytes are copied unchanged as Update.GCD, and install progress ends
                // at their 3000 bytes.
                Assert.Equal(firmware, Bytes(unit, Internal + @"\Dorleren\Update.GCD"));
                Assert.Equal(firmware.Length, installed);
                device.StopEnumeration();
                // A successful restart returns true and leaves the unit disconnected.
                Assert.True(device.RestartDevice());
                Assert.False(device.IsDeviceConnected);
            }
        }

        [Fact]
        public void D8_finds_the_sd_card_and_puts_files_on_it()
        {
            using (var unit = Unit(sd: true))
            {
                unit.Put(Internal + @"\Dorleren\gmapsupp.img", 100);
                unit.SetFree(100, Internal);
                var device = Open(unit);
                // The card folder exists, but without gmappupdate.gsd it is not taken as a card.
                Assert.False(device.HasSdCard);
                // Writing gmappupdate.gsd into the card's Dorleren folder, followed by CheckForSd
                // and Loaded, makes HasSdCard true.
                unit.Write(Sd + @"\Dorleren\gmappupdate.gsd", "");
                unit.SetFree(1000, Sd);
                device.CheckForSd();
                Loaded(device);
                Assert.True(device.HasSdCard);
                Assert.True(device.DefaultInstallWithSd);
                // 200 KB do not fit the 100 KB free plus the 100 KB map replaced: the 3D map goes to the card.
                var comp = Comp(Local("gmapsupp.img", "PreProgrammedMaps", 50, 7), Local("gmap3d.img", "3DBuildingMaps", 150, 8));
                Assert.Equal(InstallConfiguration.InternalWithSd, device.GetInstallConfiguration(comp).InstallConfiguration);
                device.UpdateFilesOnDevice(comp, null, Log);
                // The 3D map goes to the card, while the map stays in internal storage.
                Assert.Equal(150 * 1024, Bytes(unit, Sd + @"\Dorleren\3D\GMAP3D.IMG").Length);
                Assert.Equal(50 * 1024, Bytes(unit, Internal + @"\Dorleren\gmapsupp.img").Length);
            }
        }

        [Fact]
        public void D8_stop_enumeration_ends_the_background_enumeration()
        {
            using (var unit = Unit())
            {
                // 2000 files keep the enumeration running long enough for StopEnumeration, called
                // right after construction, to catch it.
                for (var i = 0; i < 2000; i++) unit.Put(Internal + @"\Music\song" + i + ".mp3", 1);
                var device = new MtpDevice(unit.Root);
                device.StopEnumeration();
                Assert.False(device.IsLoadingFiles);
                // The enumeration was stopped before any file was counted, so the size stays 0.
                Assert.Equal(0, device.MediaFileSize);
                // CheckForSd enumerates anew.
                device.CheckForSd();
                Loaded(device);
                Assert.Equal(2000, device.MediaFileSize);
            }
        }

        [Fact]
        public void D8_busy_or_refusing_driver()
        {
            using (var unit = Unit())
            {
                unit.Put(Internal + @"\Dorleren\gmapsupp.img", 10);
                var device = Open(unit);
                var comp = Comp(Local("gmapsupp.img", "PreProgrammedMaps", 20, 3, CodeA));
                device.GetInstallConfiguration(comp);
                // A busy file at the unit's root makes the driver busy. The update throws
                // MtpDriverBusyException, but IsUpdating is cleared and the unit stays connected.
                unit.Write("busy", "");
                Assert.Throws<MtpDriverBusyException>(() => device.UpdateFilesOnDevice(comp, null, Log));
                Assert.False(device.IsUpdating);
                Assert.True(device.IsDeviceConnected);
                File.Delete(unit.Full("busy"));
                // A reject file makes the driver refuse the restart, so RestartDevice returns
                // false and the unit stays connected.
                unit.Write("reject", "");
                Assert.False(device.RestartDevice());
                Assert.True(device.IsDeviceConnected);
            }
        }
    }
}
