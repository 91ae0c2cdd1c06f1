/*
 * Drives AdbHelper against the StandInHeadset that each test creates, which points ADB_STUB_DEVICE
 * at a fresh folder before the AdbHelper is made. Each test first makes one adb call, because the
 * state file that Change edits is only written on that first run. It then alters the headset's
 * state and checks what AdbHelper reads or throws: device details, no device, a lost device,
 * another adb error, or a command that never answers.
 */
using System.Threading.Tasks;
using Xunit;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// AdbHelper as the program uses it (jobs 2, 10 to 15 rest on it), against the stand-in headset.
    /// </summary>
    [Collection("Adb")]
    public class AdbHelperTests
    {
        [Fact]
        public async Task GetDeviceInfoReadsTheHeadsetAndPrefersUsbOverWireless()
        {
            var headset = new StandInHeadset();
            var adb = new AdbHelper();
            // Besides checking the connection, this first call makes the headset write state.json,
            // which Change below reads and rewrites.
            Assert.True(await adb.IsDeviceConnected());
            headset.Change(s =>
            {
                s["tcpip_enabled"] = true;
                s["wireless_connected"] = true;
            });

            var info = await adb.GetDeviceInfo();

            // Both links are up, yet the USB serial is reported and IsWireless is false.
            Assert.Equal("2G0YC5ZF9K0421", info.Serial);
            Assert.False(info.IsWireless);
            Assert.Equal("Quest 3", info.Model);
            Assert.Equal("14", info.AndroidVersion);
            Assert.Equal("v74", info.FirmwareVersion);
            Assert.Equal(7, info.MemoryGB);
            Assert.Equal(85, info.BatteryLevel);
            Assert.Equal(119, info.StorageTotalGB);
            Assert.Equal(102, info.StorageAvailableGB);
        }

        [Fact]
        public async Task NothingPluggedInGivesNoDevice()
        {
            var headset = new StandInHeadset();
            var adb = new AdbHelper();
            // Called so the state file exists before Change edits it; the result is not needed
            // here.
            await adb.IsDeviceConnected();
            headset.Change(s => s["plugged"] = false);

            Assert.Null(await adb.GetDeviceInfo());
            Assert.False(await adb.IsDeviceConnected());
        }

        [Fact]
        public async Task AHeadsetThatGoesAwayRaisesDeviceDisconnected()
        {
            var headset = new StandInHeadset();
            var adb = new AdbHelper();
            Assert.NotNull(await adb.GetDeviceInfo());
            headset.Change(s => s["plugged"] = false);

            // A device that was seen earlier and is then unplugged must give
            // DeviceDisconnectedException, not AdbCommandException.
            await Assert.ThrowsAsync<DeviceDisconnectedException>(() => adb.ExecuteAdbCommandPublic("shell getprop ro.product.model"));
        }

        [Fact]
        public async Task AnotherAdbErrorRaisesAdbCommandExceptionWithItsMessage()
        {
            // Kept only for its constructor, which points ADB_STUB_DEVICE at a new folder for this
            // test.
            new StandInHeadset();
            var adb = new AdbHelper();
            await adb.GetDeviceInfo();

            var error = await Assert.ThrowsAsync<AdbCommandException>(() => adb.ExecuteAdbCommandPublic("shell ls -lh '/sdcard/missing/'"));

            Assert.Contains("ADB Error", error.Message);
            Assert.Contains("/sdcard/missing/: No such file or directory", error.Message);
        }

        [Fact]
        public async Task ACommandTheHeadsetDoesNotAnswerTimesOut()
        {
            new StandInHeadset();
            var adb = new AdbHelper();
            await adb.GetDeviceInfo();

            // The command sleeps for 30 seconds, and the call must end in TimeoutException rather
            // than wait that out.
            await Assert.ThrowsAsync<System.TimeoutException>(() => adb.ExecuteAdbCommandPublic("shell sleep 30"));
        }
    }
}
