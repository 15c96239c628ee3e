// One test a job of shared/JOBS.md, through the service's routes where the job has one, then the
// error paths those jobs rest on.
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.Json;
using MarVis_Auth;
using Xunit;

namespace MantraSingleIrisService.Tests
{
    /// <summary>
    /// Each test builds its own Rig. Test parallelization is turned off because MARVIS_DEVICE_DIR
    /// is one process-wide variable, read by each SDK instance when it is created, and the SDK
    /// keeps its table of held devices in a static field.
    /// </summary>
    public class IrisServiceTests
    {
        private const string Capture = "/api/iris/capture";
        private const string DeviceInfo = "/api/iris/deviceinfo";

        /// <summary>
        /// Reads the error from an answer taken straight from CaptureIris rather than through a
        /// route. Plain JsonSerializer keeps the PascalCase name ErrorCode, while route answers are
        /// written with web defaults and carry it as errorCode.
        /// </summary>
        private static string ErrorCode(object answer)
        {
            return JsonSerializer.SerializeToElement(answer).GetProperty("ErrorCode").GetString();
        }

        /// <summary>
        /// The added event's initialization of an unapproved device clears the connected flag
        /// again; only the background initialization leaves it connected with its details.
        /// </summary>
        private static bool LeftConnectedByBackgroundInitialization(JsonElement status)
        {
            return status.GetProperty("status").GetString() == "Connected - Not Initialized"
                && status.GetProperty("data").GetProperty("manufacturer").GetString() == "TestMake";
        }

        [Fact]
        public async Task Start_ReadsSettingsHearsDevicesAndInitializesInBackground()
        {
            // Only the lower quality is configured here. UpperQuality is left unset, so the 90
            // asserted below is its default.
            using var rig = new Rig(null, ("FingerprintService:ImageQuality", "40"));
            rig.Attach("StartEye", serial: "NOT-APPROVED");

            await rig.Until(LeftConnectedByBackgroundInitialization);
            // Device info answers for an attached device even when it is not initialized; with no
            // device at all, this route is refused.
            var properties = (await rig.Send(DeviceInfo)).GetProperty("DeviceProperties");
            Assert.Equal(40, properties.GetProperty("ImageQuality").GetInt32());
            Assert.Equal(90, properties.GetProperty("UpperQuality").GetInt32());
        }

        [Fact]
        public async Task DeviceEvents_InitializeAddedDeviceAndClearItOnRemoval()
        {
            using var rig = new Rig();
            var status = await rig.AttachApproved("AddedEye");
            Assert.Equal("device ready", status.GetProperty("message").GetString());
            var data = status.GetProperty("data");
            Assert.Equal("AddedEye", data.GetProperty("model").GetString());
            Assert.Equal("TestMake", data.GetProperty("manufacturer").GetString());
            Assert.Equal(Rig.Serial, data.GetProperty("serialNumber").GetString());

            rig.Detach("AddedEye");
            // Removal clears the device's details, so model comes back as an empty string instead
            // of the old name.
            await rig.Until("Disconnected", "");
        }

        [Fact]
        public async Task Status_IgnoresRemovalOfOtherDeviceAndDiscoversItAfterCurrentIsRemoved()
        {
            using var rig = new Rig();
            // Attached one at a time, so that the last one added is the current device.
            foreach (var name in new[] { "EyeA", "EyeB", "EyeC" })
            {
                await rig.AttachApproved(name);
            }

            rig.Detach("EyeA");
            // About 1.5 s covers three of the SDK's 500 ms looks. By then the removal of EyeA has
            // surely been heard, and the status stays success the whole time.
            for (var end = DateTime.UtcNow.AddSeconds(1.5); DateTime.UtcNow < end; await Task.Delay(100))
            {
                Assert.Equal("success", (await rig.Send("/api/iris/status")).GetProperty("status").GetString());
            }

            rig.Detach("EyeC");
            // The first status call without a device starts a discovery; a later one sees its result.
            await rig.Until("Disconnected", "");
            // EyeA is already gone, so EyeB is the only device the discovery can find.
            await rig.Until("success", "EyeB");
        }

        [Fact]
        public async Task DeviceInfo_ReportsTheInitializedDevice()
        {
            using var rig = new Rig();
            await rig.AttachApproved("InfoEye");

            var info = await rig.Send(DeviceInfo);
            Assert.True(info.GetProperty("IsConnected").GetBoolean());
            Assert.True(info.GetProperty("IsInitialized").GetBoolean());
            Assert.Equal("InfoEye", info.GetProperty("DeviceName").GetString());
            var properties = info.GetProperty("DeviceProperties");
            Assert.Equal("2.1", properties.GetProperty("Firmware").GetString());
            Assert.Equal(Rig.Serial, properties.GetProperty("SerialNo").GetString());
            Assert.Equal("TestMake", properties.GetProperty("Make").GetString());
            Assert.Equal("TestModel", properties.GetProperty("Model").GetString());
            // 40 x 30 is the size of the eye Rig draws, taken from the image file when the device
            // is initialized.
            Assert.Equal(40, properties.GetProperty("Width").GetInt32());
            Assert.Equal(30, properties.GetProperty("Height").GetInt32());
            // This rig sets no quality, so 55 and 90 are the defaults.
            Assert.Equal(55, properties.GetProperty("ImageQuality").GetInt32());
            Assert.Equal(90, properties.GetProperty("UpperQuality").GetInt32());

            // A firmware string without a dot initializes as well.
            rig.Attach("PlainEye", firmware: "7");
            await rig.Until("success", "PlainEye");
            await Task.Delay(2500); // past the retries a failed attempt would start
            Assert.Equal("7", (await rig.Send(DeviceInfo)).GetProperty("DeviceProperties").GetProperty("Firmware").GetString());
        }

        [Fact]
        public async Task Capture_ReturnsTheEyeAsBmpWithItsQuality()
        {
            using var rig = new Rig(null, ("FingerprintService:CaptureTimeoutMs", "3000"));
            await rig.AttachApproved("CaptureEye");

            var capture = await rig.Send(Capture, post: true);
            Assert.Equal("success", capture.GetProperty("status").GetString());
            var data = capture.GetProperty("data");
            byte[] image = Convert.FromBase64String(data.GetProperty("lefteyeBase64").GetString());
            // A BMP file begins with the two ASCII bytes BM.
            Assert.Equal("BM", Encoding.ASCII.GetString(image, 0, 2));
            using (var bitmap = new Bitmap(new MemoryStream(image)))
            {
                Assert.Equal((40, 30), (bitmap.Width, bitmap.Height));
            }
            Assert.Equal(data.GetProperty("lefteyeBase64").GetString(), data.GetProperty("righteyeBase64").GetString());
            // Half of the eye is grey 0 and half is 255. The mean is 127.5 and the standard
            // deviation is 127.5, and 127.5 * 100 / 127.5 gives 100.
            Assert.Equal("100", data.GetProperty("qualityScore").GetString());
            Assert.Equal("CaptureEye", data.GetProperty("model").GetString());
            Assert.Equal("TestMake", data.GetProperty("manufacturer").GetString());
            Assert.Equal(Rig.Serial, data.GetProperty("serialNumber").GetString());

            // Two calls close together each get their own capture: both start on a dim eye, which
            // then turns bright.
            string eye = Path.Combine(rig.Folder, "CaptureEye.png");
            // The bright image is set aside first, because the Attach below overwrites the same
            // png with the dim 100 and 140 eye.
            File.Copy(eye, eye + ".bright");
            rig.Attach("CaptureEye", 100, 140);
            // Both requests start while the eye rates 16, below the minimum, so neither can
            // complete yet.
            var both = Task.WhenAll(rig.Send(Capture, post: true), rig.Send(Capture, post: true));
            await Task.Delay(500);
            // Each capture reloads the image file about every 100 ms. Once the bright eye is moved
            // back, both captures see it well within the 3000 ms timeout.
            File.Move(eye + ".bright", eye, true);
            Assert.All(await both, answer => Assert.Equal("success", answer.GetProperty("status").GetString()));
        }

        [Fact]
        public async Task Quality_IsClampedAndALowerMinimumLetsADimEyeBeCaptured()
        {
            using var rig = new Rig(null, ("FingerprintService:CaptureTimeoutMs", "1000"));
            // 100 and 140 give a mean of 120 and a standard deviation of 20, and 20 * 100 / 127.5
            // = 15.7, which rounds to 16. That is below the default minimum, so the first capture
            // times out after 1000 ms.
            await rig.AttachApproved("DimEye", 100, 140);

            Assert.Equal("CAPTURE_TIMEOUT", (await rig.Send(Capture, post: true)).GetProperty("errorCode").GetString());

            // The minimum of -5 is raised to 0, which the rating of 16 passes. The upper value of
            // 70 is kept as given.
            await rig.Client.PostAsync("/api/iris/quality?quality=-5&upperQuality=70", null);
            var properties = (await rig.Send(DeviceInfo)).GetProperty("DeviceProperties");
            Assert.Equal((0, 70), (properties.GetProperty("ImageQuality").GetInt32(), properties.GetProperty("UpperQuality").GetInt32()));
            var capture = await rig.Send(Capture, post: true);
            Assert.Equal("16", capture.GetProperty("data").GetProperty("qualityScore").GetString());

            // A minimum of 120 is brought down to 100, and an upper value of 40 comes back as 100
            // as well.
            await rig.Client.PostAsync("/api/iris/quality?quality=120&upperQuality=40", null);
            properties = (await rig.Send(DeviceInfo)).GetProperty("DeviceProperties");
            Assert.Equal((100, 100), (properties.GetProperty("ImageQuality").GetInt32(), properties.GetProperty("UpperQuality").GetInt32()));
        }

        [Fact]
        public async Task Approval_OnlyAnApprovedSerialInitializesAndCaptures()
        {
            using var rig = new Rig();
            rig.Attach("UnapprovedEye");
            await rig.Until(LeftConnectedByBackgroundInitialization);

            // The serial is not approved, so the capture is refused even though the device is
            // attached and its details are known.
            Assert.Equal("DEVICE_NOT_INITIALIZED", (await rig.Send(Capture, post: true)).GetProperty("errorCode").GetString());

            // The device is not attached again: approving the serial alone lets the next capture
            // succeed.
            rig.Service.devicelistnonclientkey.Add(Rig.Serial);
            Assert.Equal("success", (await rig.Send(Capture, post: true)).GetProperty("status").GetString());
        }

        [Fact]
        public async Task ImageHelpers_GiveTheLastCaptureAndItsBase64()
        {
            using var rig = new Rig();
            await rig.AttachApproved("HelperEye");

            var irisData = new IrisData();
            // Before any capture there is no image, so GetImage returns an error code and leaves
            // BitmapImage unset.
            Assert.NotEqual(0, rig.Service.GetImage(ref irisData, IMAGE_FORMAT.MARVIS_BITMAP_IMAGE));
            Assert.Null(irisData.BitmapImage);

            var capture = await rig.Send(Capture, post: true);
            Assert.Equal(0, rig.Service.GetImage(ref irisData, IMAGE_FORMAT.MARVIS_BITMAP_IMAGE));
            Assert.Equal(irisData.BitmapImage.Length, irisData.BitmapImageLen);
            // GetImage gives the same BMP bytes that the capture route sent as base64.
            Assert.Equal(capture.GetProperty("data").GetProperty("lefteyeBase64").GetString(),
                rig.Service.BytesToBase64EncodedString(irisData.BitmapImage));
            // Null and empty input both give an empty string rather than an error.
            Assert.Equal("", rig.Service.BytesToBase64EncodedString(null));
            Assert.Equal("", rig.Service.BytesToBase64EncodedString(new byte[0]));
        }

        [Fact]
        public async Task NoDevice_StatusDisconnectedDeviceInfoRefusedCaptureNotConnected()
        {
            using var rig = new Rig();

            var status = await rig.Send("/api/iris/status");
            Assert.Equal(("Disconnected", "Disconnected"), (status.GetProperty("status").GetString(), status.GetProperty("message").GetString()));
            var info = await rig.Client.GetAsync(DeviceInfo);
            // Program turns the InvalidOperationException thrown by GetDeviceInfo into a 400
            // answer that carries the exception's message.
            Assert.Equal(HttpStatusCode.BadRequest, info.StatusCode);
            Assert.Contains("Device is not connected", await info.Content.ReadAsStringAsync());
            Assert.Equal("DEVICE_NOT_CONNECTED", (await rig.Send(Capture, post: true)).GetProperty("errorCode").GetString());
        }

        [Fact]
        public async Task Capture_FailsToStartOnAGoneDeviceAndErrsWhenItGoesMidCapture()
        {
            using var rig = new Rig();
            await rig.AttachApproved("LostEye", 100, 140);

            // Called at once, before the SDK's next look reports the removal to the service.
            rig.Detach("LostEye");
            // The ini file is gone but the service has not yet heard of the removal. The SDK's
            // StartCapture finds no file and returns its not-ready code, which the service reports
            // as a failed start.
            Assert.Equal("CAPTURE_START_FAILED", ErrorCode(await rig.Service.CaptureIris()));

            await rig.Until(info => !info.TryGetProperty("IsConnected", out _), DeviceInfo); // refused once the removal is heard
            // The heard removal freed the device in the SDK's process-wide table, so the same name
            // can be initialized again.
            await rig.AttachApproved("LostEye", 100, 140);
            // The dim eye never reaches the minimum, so the capture is still running when it goes.
            var capture = rig.Service.CaptureIris();
            rig.Detach("LostEye");
            // The running capture checks the device each round. Once the file is gone, it
            // completes with the not-ready error, which the service reports as CAPTURE_ERROR.
            Assert.Equal("CAPTURE_ERROR", ErrorCode(await capture));
        }

        [Fact]
        public async Task SecondService_OnAHeldDeviceReportsAlreadyOpened()
        {
            using var first = new Rig();
            await first.AttachApproved("SharedEye");

            // The second rig reuses the first rig's folder, so its SDK sees the same device files.
            // The process-wide table, however, already gives SharedEye to the first service.
            using var second = new Rig(first.Folder);
            second.Service.devicelistnonclientkey.Add(Rig.Serial);
            // Init therefore returns the already-opened code. The status passes on that code's
            // description as its message, and the device stays not initialized.
            await second.Until(status => status.GetProperty("status").GetString() == "Connected - Not Initialized"
                && status.GetProperty("message").GetString() == "Device already opened");
        }
    }
}
