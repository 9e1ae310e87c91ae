/*
 * Drives the device library's firmware update and asset upload on a unit laid out in a temporary
 * folder, with the test update server supplying the firmware file and its licence text and
 * receiving the uploads. Each test builds a unit, opens it as a mass-storage device, calls one
 * host operation and then checks both the unit's files and the server's data or upload folders.
 */
namespace Dorleren.Tests
{
    using System.IO;
    using System.Linq;
    using Dorleren.Cartography.DeviceInteraction;
    using Xunit;

    /// <summary>The device library's calls to the unit-update host (D4 firmware, D6 assets), answered by the stand-in.</summary>
    public class CoreDeviceHostTests
    {
        /// <summary>
        /// Calling the empty Start touches the server class, whose static constructor starts the
        /// server once per test run, before any test here reaches it.
        /// </summary>
        public CoreDeviceHostTests()
        {
            CoreServer.Start();
        }

        [Fact]
        public void D4_firmware_check_download_with_MD5_and_install()
        {
            using (var unit = DeviceUnit.Standard())
            {
                // 5000 bytes of counting values; the cast to byte wraps them every 256.
                var firmware = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                var served = CoreServer.Data("firmware/" + DeviceUnit.Firmware + "/3.60.gcd", firmware);
                CoreServer.Data("firmware/" + DeviceUnit.Firmware + "/license.txt", "Firmware licence");
                unit.SetFree(100);
                var device = unit.Open();
                Assert.False(device.IsFirmwareUpToDate);
                Assert.StartsWith("Firmware licence", device.EulaText);
                long received = 0;
                // Only the first callback records anything: the total it reports must equal the
                // 5000 bytes served.
                device.UpdateSystemSoftware((done, total) => received = total, (done, total) => { });
                Assert.Equal(firmware.Length, received);
                Assert.Equal(firmware, File.ReadAllBytes(unit.Full(@"Dorleren\Update.GCD")));

                // The file changes after the check: its MD5 no longer matches the one announced.
                File.WriteAllBytes(served, new byte[5000]);
                // The MD5 mismatch does not escape on its own but arrives as the inner exception
                // of a CannotUpdateFirmwareException.
                var error = Assert.Throws<CannotUpdateFirmwareException>(() => device.UpdateSystemSoftware(null, null));
                Assert.IsType<Md5ValidationException>(error.InnerException);
                // The failed second update leaves the unit's firmware file holding the first
                // download's bytes.
                Assert.Equal(firmware, File.ReadAllBytes(unit.Full(@"Dorleren\Update.GCD")));
            }
        }

        [Fact]
        public void D6_assets_are_uploaded_with_their_log_pointer()
        {
            using (var unit = DeviceUnit.Standard())
            {
                var csv = unit.Write(@".System\Diag\health.csv", "trip,120\n");
                var device = unit.Open();
                // The CSV holds 9 bytes ("trip,120" plus a newline), so the pointer file reads 9
                // after one collection and 18 after a second, advancing by the CSV's length each
                // time.
                device.CollectAssets();
                Assert.Equal("9", File.ReadAllText(unit.Full(@".System\Diag\3816001234.lpt")));
                device.CollectAssets();
                Assert.Equal("18", File.ReadAllText(unit.Full(@".System\Diag\3816001234.lpt")));
                // Exactly one file named RDS-9.bin may exist anywhere under the assets upload
                // folder, and it must hold the CSV byte for byte.
                var stored = Directory.GetFiles(Path.Combine(CoreServer.Uploads, "assets"), "RDS-9.bin", SearchOption.AllDirectories).Single();
                Assert.Equal(File.ReadAllBytes(csv), File.ReadAllBytes(stored));
            }
        }
    }
}
