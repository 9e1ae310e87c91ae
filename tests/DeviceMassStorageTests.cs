/*
 * Tests the mass-storage device class's jobs on units laid out in temporary folders: reading
 * identity and contents, planning an install, copying updates, handling media and demo files, and
 * measuring transfer speed. DeviceUnit writes the unit's device XML in its constructor, places
 * sized files with Put and Write, and fixes free space with SetFree by writing a capacity file
 * that the kernel32 replacement reads as the volume size. A test places its files, sets the free
 * space, then opens the device, because Open builds a new device object that reads the folder as
 * it is at that moment. Sizes are given in kilobytes throughout. Dispose deletes the unit folder
 * and any sibling folder left under the ejected name.
 */
namespace Dorleren.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Dorleren.Cartography.DeviceInteraction;
    using Dorleren.Cartography.DeviceInteraction.Classes;
    using Xunit;

    /// <summary>The mass-storage jobs (D1-D3, D5, D9) on unit folders, kernel32 through its stand-in.</summary>
    public class DeviceMassStorageTests
    {
        /// <summary>
        /// Three distinct 25-character unlock codes, so joined results show their order.
        /// </summary>
        private const string CodeA = "AAAAABBBBBCCCCCDDDDDEEEEE", CodeB = "FFFFFGGGGGHHHHHIIIIIJJJJJ", CodeC = "KKKKKLLLLLMMMMMNNNNNPPPPP";
        /// <summary>
        /// A logging delegate that discards everything it is given.
        /// </summary>
        private static readonly LoggingDelegate Log = (f, a) => { };

        /// <summary>
        /// A map entry with only a name, type and size in KB and no source file; it serves for
        /// space planning, not copying.
        /// </summary>
        private static UpdateInfo Prom(long kb) { return new UpdateInfo("gmapsupp.img", "PreProgrammedMaps", "", false, kb); }

        private static UpdateComponents Comp(params UpdateInfo[] files)
        {
            // Every update built here replaces the map whose part number is DeviceUnit.Map.
            return new UpdateComponents { FilesToUpdate = files.ToList(), MapPartNumberToReplace = DeviceUnit.Map };
        }

        [Fact]
        public void D1_reads_identity_and_contents()
        {
            // extra adds one unlock code and an Ifix of 2048 to the device XML.
            using (var unit = DeviceUnit.Standard(extra: "<Unlock><Code>" + CodeA + "</Code></Unlock><Extensions><DeviceExtension><Ifix>2048</Ifix></DeviceExtension></Extensions>"))
            {
                unit.Put(@"Dorleren\gmapsupp.img", 4);
                unit.Write(@"Dorleren\gmapsupp.unl", CodeB);
                var dev = unit.Open();
                Assert.Equal(DeviceUnit.Firmware, dev.PartNumber);
                Assert.Equal(350u, dev.FirmwareVersion);
                Assert.Equal("Unit One", dev.Description);
                Assert.Equal(3816001234u, dev.UnitID);
                // The XML declares two data types, yet the expected list has a third, Maps,
                // between them.
                Assert.Equal(new[] { "PreProgrammedMaps", "Maps", "3DBuildingMaps" }, dev.SupportedDataTypes.Select(x => x.Name));
                // The 3D path comes back without the leading slash it has in the XML.
                Assert.Equal("Dorleren/3D", dev.SupportedDataTypes[2].FilePath);
                Assert.Equal(new[] { DeviceUnit.Map }, dev.MapPartNumbers);
                Assert.Equal(unit.Full(@"Dorleren\gmapsupp.img"), dev.PromFiles.Single().FullName);
                // The code from the XML comes before the one read from the .unl file.
                Assert.Equal(new[] { CodeA, CodeB }, dev.UnlockCodes);
                Assert.Equal(2048, dev.Ifix);
                Assert.True(dev.IsDeviceConnected);
            }
        }

        [Fact]
        public void D2_decides_the_install_configuration()
        {
            using (var unit = DeviceUnit.Standard(sd: true))
            {
                unit.Put(@"Dorleren\gmapsupp.img", 100);
                unit.Put(@"Music\song.mp3", 200);
                // Internal space is 300 free plus the 100 KB map being replaced, 400 in all;
                // adding the 200 KB song gives 600 if media is removed.
                unit.SetFree(300);
                // 300 KB free plus the 100 KB map replaced; 200 KB of media could be removed.
                var fits = unit.Open().GetInstallConfiguration(Comp(Prom(350)));
                Assert.Equal(InstallConfiguration.InternalOnly, fits.InstallConfiguration);
                Assert.Equal(400, fits.AvailableSpaceInternal);
                // 500 KB is more than 400 but no more than 600, so media would have to go.
                Assert.Equal(InstallConfiguration.NeedsFilesRemoved, unit.Open().GetInstallConfiguration(Comp(Prom(500))).InstallConfiguration);
                var threeD = new UpdateInfo("gmap3d.img", "3DBuildingMaps", "", false, 300);
                // 300 + 300 exceeds 400, but the 3D type has an SD path (sd is set), so the 300 KB
                // 3D file is sent to the card and the map stays internal.
                var split = unit.Open().GetInstallConfiguration(Comp(Prom(300), threeD));
                Assert.Equal(InstallConfiguration.NeedsSd, split.InstallConfiguration);
                Assert.Equal(300, split.SizeRequiredOnSd);
                Assert.True(threeD.IsInstallToSd);
                // 700 KB exceeds even the 600 reached by removing media, so nothing can be
                // installed.
                Assert.Equal(InstallConfiguration.CannotInstall, unit.Open().GetInstallConfiguration(
                    Comp(Prom(700), new UpdateInfo("gmap3d.img", "3DBuildingMaps", "", false, 100))).InstallConfiguration);
            }
        }

        [Fact]
        public void D3_copies_a_map_update_to_the_unit()
        {
            using (var unit = DeviceUnit.Standard())
            using (var src = new DeviceUnit("", ""))
            {
                unit.Put(@"Dorleren\gmapsupp.img", 100);
                unit.Write(@"Dorleren\gmapsupp.unl", CodeA);
                unit.Put(@"Dorleren\addon.img", 10);
                unit.Put(@"Dorleren\Old\old.img", 10);
                Directory.CreateDirectory(unit.Full(@"Dorleren\3D"));
                // 1000 free plus the 100 KB map easily holds the 300 KB copied.
                unit.SetFree(1000);
                // The new map carries CodeB and the bytes for a .gma file; the 3D file carries
                // CodeC.
                var comp = Comp(new UpdateInfo(new FileInfo(src.Put("gmapsupp.img", 200, 7)), "PreProgrammedMaps", CodeB, new byte[] { 1, 2, 3 }),
                    new UpdateInfo(new FileInfo(src.Put("gmap3d.img", 100, 8)), "3DBuildingMaps", CodeC));
                // addon.img is found through the part number of its update-file entry, old.img
                // through its name, even though it sits in a subfolder.
                comp.AdditionsPartNumbersToRemove = new List<string> { DeviceUnit.Addon };
                comp.FilenamesToRemove = new List<string> { "old.img" };
                var dev = unit.Open();
                Assert.Equal(InstallConfiguration.InternalOnly, dev.GetInstallConfiguration(comp).InstallConfiguration);
                var progress = new List<long[]>();
                dev.UpdateFilesOnDevice(comp, (c, t) => progress.Add(new[] { c, t }), Log);
                Assert.Equal(File.ReadAllBytes(src.Full("gmapsupp.img")), File.ReadAllBytes(unit.Full(@"Dorleren\gmapsupp.img")));
                // The unlock file keeps the old code and appends the new one.
                Assert.Equal(CodeA + CodeB, File.ReadAllText(unit.Full(@"Dorleren\gmapsupp.unl")));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(unit.Full(@"Dorleren\gmapsupp.gma")));
                // The 3D file is written under an upper-case name in the 3D folder, and its unlock
                // file gets the same base name.
                Assert.Equal(File.ReadAllBytes(src.Full("gmap3d.img")), File.ReadAllBytes(unit.Full(@"Dorleren\3D\GMAP3D.IMG")));
                Assert.Equal(CodeC, File.ReadAllText(unit.Full(@"Dorleren\3D\GMAP3D.unl")));
                Assert.False(File.Exists(unit.Full(@"Dorleren\addon.img")));
                Assert.False(File.Exists(unit.Full(@"Dorleren\Old\old.img")));
                // The last progress report shows 200 + 100 = 300 KB done of 300 KB.
                Assert.Equal(new long[] { 300 * 1024, 300 * 1024 }, progress.Last());
                Assert.False(dev.IsUpdating);
            }
        }

        [Fact]
        public void D3_a_cancelled_update_stops_and_the_next_one_runs()
        {
            using (var unit = DeviceUnit.Standard())
            using (var src = new DeviceUnit("", ""))
            {
                unit.Put(@"Dorleren\gmapsupp.img", 100);
                unit.SetFree(1000);
                var comp = Comp(new UpdateInfo(new FileInfo(src.Put("gmapsupp.img", 200, 7)), "PreProgrammedMaps", ""));
                var dev = unit.Open();
                // Install configuration is worked out before UpdateFilesOnDevice, as in each
                // update test here.
                dev.GetInstallConfiguration(comp);
                // The first progress report stops the update.
                dev.UpdateFilesOnDevice(comp, (c, t) => dev.StopMapUpdate(), Log);
                Assert.False(dev.IsUpdating);
                // The cancelled run has already removed the old map and leaves no copy behind.
                Assert.False(File.Exists(unit.Full(@"Dorleren\gmapsupp.img")));
                dev.UpdateFilesOnDevice(comp, (c, t) => { }, Log);
                // A second call with the same components runs to the end and writes the full 200
                // KB map.
                Assert.Equal(200 * 1024, new FileInfo(unit.Full(@"Dorleren\gmapsupp.img")).Length);
            }
        }

        [Fact]
        public void D3_two_map_images_and_no_part_number_to_replace_stop_the_update()
        {
            // moreFiles adds a second map image under another part number, so two map images sit
            // on the unit.
            using (var unit = DeviceUnit.Standard(moreFiles: DeviceUnit.UpdateFile("006-D3333-00", "Dorleren", "gmapsupp1.img")))
            {
                unit.Put(@"Dorleren\gmapsupp.img", 10);
                unit.Put(@"Dorleren\gmapsupp1.img", 10);
                unit.SetFree(1000);
                var comp = Comp(Prom(50));
                // With no part number to replace, the update cannot tell which of the two images
                // to overwrite.
                comp.MapPartNumberToReplace = null;
                var dev = unit.Open();
                dev.GetInstallConfiguration(comp);
                Assert.Throws<MultipleMapImagesException>(() => dev.UpdateFilesOnDevice(comp, (c, t) => { }, Log));
                // IsUpdating is cleared again even when the update throws.
                Assert.False(dev.IsUpdating);
            }
        }

        [Fact]
        public void D3_a_region_that_will_not_fit_stops_the_update()
        {
            using (var unit = DeviceUnit.Standard())
            {
                unit.Put(@"Dorleren\gmapsupp.img", 100);
                unit.SetFree(100);
                // 100 free plus the 100 KB replaced gives 200, short of 500, and there is no media
                // to remove.
                var comp = Comp(Prom(500));
                var dev = unit.Open();
                Assert.Equal(InstallConfiguration.CannotInstall, dev.GetInstallConfiguration(comp).InstallConfiguration);
                Assert.Throws<RegionWillNotFitException>(() => dev.UpdateFilesOnDevice(comp, (c, t) => { }, Log));
                Assert.False(dev.IsUpdating);
                // The refused update leaves the old map untouched.
                Assert.Equal(100 * 1024, new FileInfo(unit.Full(@"Dorleren\gmapsupp.img")).Length);
            }
        }

        [Fact]
        public void D5_backs_up_and_removes_media_and_deletes_demo_files()
        {
            using (var unit = DeviceUnit.Standard())
            using (var backup = new DeviceUnit("", ""))
            {
                // Song and picture are 3 KB and 2 KB, so the media size reads 5.
                var song = unit.Put(@"Music\song.mp3", 3, 5);
                var pic = unit.Put(@"Pictures\pic.jpg", 2, 6);
                unit.Write(@"Demo\Demo.gir", "demo");
                unit.Write(@"Tutorials\one.txt", "tutorial");
                var dev = unit.Open();
                Assert.Equal(5, dev.MediaFileSize);
                var progress = new List<long[]>();
                // Backups go flat into the target folder under their file names alone.
                dev.BackupFiles(backup.Root, (c, t) => progress.Add(new[] { c, t }));
                Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(backup.Full("song.mp3")));
                Assert.Equal(File.ReadAllBytes(pic), File.ReadAllBytes(backup.Full("pic.jpg")));
                dev.RemoveMediaFiles((c, t) => progress.Add(new[] { c, t }));
                Assert.False(File.Exists(song) || File.Exists(pic));
                Assert.Equal(0, dev.MediaFileSize);
                // The one list collects reports from both jobs; the last comes from the removal of
                // the two files.
                Assert.Equal(new long[] { 2, 2 }, progress.Last());
                Assert.True(dev.DeleteDemoFiles());
                Assert.False(File.Exists(unit.Full(@"Demo\Demo.gir")) || Directory.Exists(unit.Full("Tutorials")));
                // Once nothing is left to delete, DeleteDemoFiles returns false.
                Assert.False(dev.DeleteDemoFiles());
            }
        }

        [Fact]
        public void D9_measures_the_transfer_rate_and_ejects()
        {
            using (var unit = DeviceUnit.Standard())
            using (var src = new DeviceUnit("", ""))
            {
                unit.SetFree(1000);
                var dev = unit.Open();
                // The 256 KB sample must give a positive rate and must not remain on the unit
                // afterwards.
                Assert.True(dev.GetTransferRate(new FileInfo(src.Put("sample.bin", 256))) > 0);
                Assert.False(File.Exists(unit.Full("sample.bin")));
                dev.Eject();
                Assert.False(dev.IsDeviceConnected);
            }
        }
    }

    /// <summary>A mass-storage unit laid out in a temporary folder, its volume size set for the kernel32 stand-in.</summary>
    internal sealed class DeviceUnit : IDisposable
    {
        /// <summary>
        /// Map and Addon are the part numbers of the gmapsupp.img and addon.img update-file
        /// entries; Firmware is the model part number and that of Update.GCD.
        /// </summary>
        public const string Map = "006-D1234-00", Addon = "006-D2222-00", Firmware = "006-B0001-00";
        /// <summary>
        /// The trailing slash matters: SetFree appends ".capacity" straight to Root, placing that
        /// file inside the unit folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "unit" + Guid.NewGuid().ToString("N")) + "/";

        /// <summary>Writes Dorleren\DorlerenDevice.xml from data types, update files and further Device children.</summary>
        public DeviceUnit(string dataTypes, string updateFiles, string extra = "")
        {
            // Software version 350 and the id written here are the values D1 reads back; extra
            // goes between the id and the mass-storage section.
            Write(@"Dorleren\DorlerenDevice.xml", "<Device xmlns=\"http://www.dorleren.com/xmlschemas/DorlerenDevice/v2\"><Model><PartNumber>"
                + Firmware + "</PartNumber><SoftwareVersion>350</SoftwareVersion><Description>Unit One</Description></Model><Id>3816001234</Id>"
                + extra + "<MassStorageMode>" + dataTypes + updateFiles + "</MassStorageMode></Device>");
        }

        /// <summary>The usual unit: maps and 3D maps in Dorleren, the 3D type also on the SD card when sd is set.</summary>
        public static DeviceUnit Standard(bool sd = false, string extra = "", string moreFiles = "")
        {
            // The 3D type has no base name, and its SD path equals its internal path when sd is
            // set; update-file paths are given both with and without a leading slash.
            return new DeviceUnit(DataType("PreProgrammedMaps", "/Dorleren", "img", "gmapsupp")
                + DataType("3DBuildingMaps", "/Dorleren/3D", "img", null, sd ? "/Dorleren/3D" : null),
                UpdateFile(Firmware, "Dorleren", "Update.GCD") + UpdateFile(Map, "/Dorleren", "gmapsupp.img")
                + UpdateFile(Addon, "Dorleren", "addon.img") + moreFiles, extra);
        }

        public static string DataType(string name, string path, string ext, string baseName = null, string sdPath = null)
        {
            // The base-name and SD-path elements appear only when those arguments are not null.
            return "<DataType><Name>" + name + "</Name><File><Location><Path>" + path + "</Path>"
                + (baseName == null ? "" : "<BaseName>" + baseName + "</BaseName>") + "<FileExtension>" + ext + "</FileExtension>"
                + (sdPath == null ? "" : "<Extensions><DataTypeLocationExtension><ExternalPath>" + sdPath + "</ExternalPath></DataTypeLocationExtension></Extensions>")
                + "</Location><TransferDirection>InputToUnit</TransferDirection></File></DataType>";
        }

        public static string UpdateFile(string pn, string path, string name)
        {
            return "<UpdateFile><PartNumber>" + pn + "</PartNumber><Path>" + path + "</Path><FileName>" + name + "</FileName></UpdateFile>";
        }

        public string Full(string relative)
        {
            // Tests give Windows-style relative paths; the backslashes become forward slashes to
            // match the separator at the end of Root.
            return Path.Combine(Root, relative.Replace('\\', '/'));
        }

        public string Write(string relative, string text)
        {
            var path = Full(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A file of kb kilobytes, every byte the given value.</summary>
        public string Put(string relative, int kb, byte value = 1)
        {
            var path = Full(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // kb × 1024 bytes, all set to value, so files of equal size can still be told apart by
            // their content.
            File.WriteAllBytes(path, Enumerable.Repeat(value, kb * 1024).ToArray());
            return path;
        }

        /// <summary>Sizes the volume (or, for the WPD stand-in, the storage folder) so that kb kilobytes are free.</summary>
        public void SetFree(long kb, string storage = "")
        {
            // The old capacity file is deleted first so that its bytes are not counted as used.
            File.Delete(Root + storage + ".capacity");
            // Used space is the total of every file under the folder now, so files placed later
            // are not allowed for.
            long used = Directory.CreateDirectory(Full(storage)).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            // Capacity is used + kb × 1024; for example, used bytes U and kb 300 give U + 307,200,
            // which leaves exactly 300 KB free.
            File.WriteAllText(Root + storage + ".capacity", (used + kb * 1024).ToString());
        }

        public MassStorageDevice Open()
        {
            // Each call builds a new device object over the same folder; D2 opens a fresh one for
            // each plan.
            return new MassStorageDevice(Root, false);
        }

        public void Dispose()
        {
            // Both the root and its .ejected sibling are removed, whichever of them exists.
            foreach (var dir in new[] { Root, Root.TrimEnd('/') + ".ejected" })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
