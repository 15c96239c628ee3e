// Test helper: a host started on its own device folder for the SDK stand-in (MARVIS_DEVICE_DIR),
// with eye images drawn in code.
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MantraSingleIrisService.Tests
{
    sealed class Rig : IDisposable
    {
        /// <summary>
        /// The test device's serial; a test approves it itself where it needs an approved device.
        /// </summary>
        public const string Serial = "TEST-SERIAL-1";
        public readonly string Folder;
        public readonly HttpClient Client;
        public readonly IrisService Service;
        private readonly WebApplicationFactory<Program> _factory;

        public Rig(string folder = null, params (string key, string value)[] settings)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("MARVIS_DEVICE_DIR", Folder);
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                foreach (var (key, value) in settings)
                {
                    builder.UseSetting(key, value);
                }
            });
            Client = _factory.CreateClient();
            Service = _factory.Services.GetRequiredService<IrisService>();
        }

        /// <summary>
        /// Attaches a device whose eye is half dark and half light, 40 x 30 pixels; 0 and 255 rate
        /// 100, 100 and 140 rate 16.
        /// </summary>
        public void Attach(string name, int dark = 0, int light = 255, string serial = Serial, string firmware = "2.1")
        {
            using (var eye = new Bitmap(40, 30))
            {
                for (int x = 0; x < 40; x++)
                {
                    for (int y = 0; y < 30; y++)
                    {
                        int grey = x < 20 ? dark : light;
                        eye.SetPixel(x, y, Color.FromArgb(grey, grey, grey));
                    }
                }
                eye.Save(Path.Combine(Folder, name + ".png"), ImageFormat.Png);
            }
            File.WriteAllText(Path.Combine(Folder, name + ".ini"),
                $"Make=TestMake\nModel=TestModel\nSerialNo={serial}\nFirmware={firmware}\nImage={name}.png\n");
        }

        /// <summary>
        /// Approves the test serial in this service, attaches a device with it and waits until
        /// the service reports that device ready. It waits on the device info first, since a status
        /// call before the added event starts discoveries that clear the flags again later.
        /// </summary>
        public async Task<JsonElement> AttachApproved(string name, int dark = 0, int light = 255)
        {
            Service.devicelistnonclientkey.Add(Serial);
            Attach(name, dark, light);
            await Until(info => info.TryGetProperty("IsInitialized", out var ready) && ready.GetBoolean()
                && info.GetProperty("DeviceName").GetString() == name, "/api/iris/deviceinfo");
            return await Until("success", name);
        }

        public void Detach(string name)
        {
            File.Delete(Path.Combine(Folder, name + ".ini"));
        }

        public async Task<JsonElement> Send(string route, bool post = false)
        {
            var response = post ? await Client.PostAsync(route, null) : await Client.GetAsync(route);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// Polls the route until the check passes, for at most 20 seconds.
        /// </summary>
        public async Task<JsonElement> Until(Func<JsonElement, bool> check, string route = "/api/iris/status")
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                var answer = await Send(route);
                if (check(answer))
                {
                    return answer;
                }
                Assert.True(DateTime.UtcNow < deadline, route + " never reached the awaited state: " + answer);
                await Task.Delay(100);
            }
        }

        public Task<JsonElement> Until(string status, string model)
        {
            return Until(answer => answer.GetProperty("status").GetString() == status
                && answer.GetProperty("data").GetProperty("model").GetString() == model);
        }

        public void Dispose()
        {
            _factory.Dispose();
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
