/*
 * Stand-in for the MarVis_Auth scanner SDK and its device, written from the calls IrisService
 * makes; it is not the maker's SDK. The device is simulated from files: the folder named by the
 * MARVIS_DEVICE_DIR environment variable holds one <name>.ini per attached device, with key=value
 * lines Make, Model, SerialNo, Firmware and Image (the eye in front of the sensor: an image file,
 * relative to the folder). A timer raises the added and removed events as those files come and go.
 * A capture rates each frame by the contrast of its grey levels and completes once the quality
 * reaches the minimum it was given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MarVis_Auth
{
    public enum DEVICE_DETECTION_EVENT { MARVIS_DEVICE_ADDED, MARVIS_DEVICE_REMOVED }

    public enum IMAGE_FORMAT { MARVIS_BITMAP_IMAGE }

    public enum MARVIS_AUTH_LOG_LEVEL { MARVIS_AUTH_LOG_LEVEL_OFF }

    public class MARVIS_DEVICE_INFO
    {
        public string Make { get; set; }
        public string Model { get; set; }
        public string SerialNo { get; set; }
        public string Firmware { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class CaptureData
    {
        public Bitmap AutoCaptureBitmap { get; set; }
        public int Quality { get; set; }
        public int ErrorCode { get; set; }
    }

    public class IrisData
    {
        public byte[] BitmapImage { get; set; }
        public int BitmapImageLen { get; set; }
    }

    public class MarVisAuth
    {
        private const int DEVICE_NOT_FOUND = -2001;
        private const int DEVICE_NOT_READY = -2002;
        private const int NO_IMAGE = -2003;
        private const int CAPTURE_TIMEOUT = -2004;
        private const int DEVICE_ALREADY_OPENED = -2055;
        private static readonly Dictionary<int, string> _descriptions = new Dictionary<int, string>
        {
            [0] = "Success",
            [DEVICE_NOT_FOUND] = "Device not found",
            [DEVICE_NOT_READY] = "Device is not initialized or no longer attached",
            [NO_IMAGE] = "No image captured",
            [CAPTURE_TIMEOUT] = "Capture timed out",
            [DEVICE_ALREADY_OPENED] = "Device already opened",
        };
        /// <summary>
        /// The instance holding each device, by the path of its .ini file, across the process; a
        /// device is held from a successful Init until its file is removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MarVisAuth> _holders = new ConcurrentDictionary<string, MarVisAuth>();
        private readonly string _folder = Environment.GetEnvironmentVariable("MARVIS_DEVICE_DIR");
        private readonly HashSet<string> _attached = new HashSet<string>();
        private readonly Timer _timer;
        private string _device;
        private CancellationTokenSource _capture;
        private Bitmap _captured;

        public delegate void OnDeviceDetectionHandler(string deviceName, DEVICE_DETECTION_EVENT detectionEvent);
        public delegate void OnCaptureCompletedDataHandler(CaptureData captureData);
        public delegate void OnPreviewDataHandler(CaptureData captureData);
        public event OnDeviceDetectionHandler OnDeviceDetection;
        public event OnCaptureCompletedDataHandler OnCaptureCompleted;
        public event OnPreviewDataHandler OnPreview;

        public MarVisAuth()
        {
            // The first look comes after the constructor has returned, so handlers attached right
            // after creation hear the devices already attached.
            _timer = new Timer(Look, null, 500, 500);
        }

        public int GetConnectedDevices(List<string> devices)
        {
            devices.AddRange(ListDevices());
            return 0;
        }

        public int Init(string deviceName, ref MARVIS_DEVICE_INFO deviceInfo)
        {
            if (!ListDevices().Contains(deviceName))
            {
                return DEVICE_NOT_FOUND;
            }
            string path = IniPath(deviceName);
            if (_holders.GetOrAdd(path, this) != this)
            {
                return DEVICE_ALREADY_OPENED;
            }
            var settings = ReadIni(path);
            using (var eye = LoadEye(settings))
            {
                deviceInfo = new MARVIS_DEVICE_INFO
                {
                    Make = settings.GetValueOrDefault("Make"),
                    Model = settings.GetValueOrDefault("Model"),
                    SerialNo = settings.GetValueOrDefault("SerialNo"),
                    Firmware = settings.GetValueOrDefault("Firmware"),
                    Width = eye.Width,
                    Height = eye.Height
                };
            }
            _device = path;
            return 0;
        }

        /// <summary>
        /// Returns at once; a background task then takes a frame about every 100 ms, raising
        /// OnPreview for each, until one reaches minQuality, the time runs out, StopCapture is
        /// called or the device goes away.
        /// </summary>
        public int StartCapture(int timeoutMs, int minQuality)
        {
            if (!Holds())
            {
                return DEVICE_NOT_READY;
            }
            var stop = _capture = new CancellationTokenSource();
            string path = _device;
            Task.Run(() =>
            {
                var clock = Stopwatch.StartNew();
                do
                {
                    int error = !Holds() ? DEVICE_NOT_READY : clock.ElapsedMilliseconds >= timeoutMs ? CAPTURE_TIMEOUT : 0;
                    if (error != 0)
                    {
                        OnCaptureCompleted?.Invoke(new CaptureData { ErrorCode = error });
                        return;
                    }
                    Bitmap eye;
                    try
                    {
                        eye = LoadEye(ReadIni(path));
                    }
                    catch (IOException)
                    {
                        // The device went away between the check above and this read.
                        OnCaptureCompleted?.Invoke(new CaptureData { ErrorCode = DEVICE_NOT_READY });
                        return;
                    }
                    int quality = Rate(eye);
                    OnPreview?.Invoke(new CaptureData { AutoCaptureBitmap = eye, Quality = quality });
                    if (quality >= minQuality)
                    {
                        _captured?.Dispose();
                        _captured = eye;
                        OnCaptureCompleted?.Invoke(new CaptureData { AutoCaptureBitmap = eye, Quality = quality });
                        return;
                    }
                    eye.Dispose();
                }
                while (!stop.Token.WaitHandle.WaitOne(100));
            });
            return 0;
        }

        public int StopCapture()
        {
            _capture?.Cancel();
            return 0;
        }

        /// <summary>
        /// Gives the last captured image as BMP bytes, the only format the callers ask for.
        /// </summary>
        public int GetImage(ref byte[] image, IMAGE_FORMAT format, int compressionRatio)
        {
            if (_captured == null)
            {
                return NO_IMAGE;
            }
            using (var stream = new MemoryStream())
            {
                _captured.Save(stream, ImageFormat.Bmp);
                image = stream.ToArray();
            }
            return 0;
        }

        public string GetErrDescription(int errorCode)
        {
            return _descriptions.TryGetValue(errorCode, out var text) ? text : "Unknown error";
        }

        /// <summary>
        /// The stand-in keeps no log.
        /// </summary>
        public int EnableLogs(MARVIS_AUTH_LOG_LEVEL level, string logFolder)
        {
            return 0;
        }

        private void Look(object state)
        {
            lock (_attached)
            {
                var devices = ListDevices();
                foreach (var name in devices.Except(_attached).ToList())
                {
                    _attached.Add(name);
                    OnDeviceDetection?.Invoke(name, DEVICE_DETECTION_EVENT.MARVIS_DEVICE_ADDED);
                }
                foreach (var name in _attached.Except(devices).ToList())
                {
                    _attached.Remove(name);
                    _holders.TryRemove(IniPath(name), out _);
                    OnDeviceDetection?.Invoke(name, DEVICE_DETECTION_EVENT.MARVIS_DEVICE_REMOVED);
                }
            }
        }

        private bool Holds()
        {
            return _device != null && File.Exists(_device) && _holders.TryGetValue(_device, out var holder) && holder == this;
        }

        private List<string> ListDevices()
        {
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(_folder, "*.ini").Select(Path.GetFileNameWithoutExtension).OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        private string IniPath(string deviceName)
        {
            return Path.Combine(_folder, deviceName + ".ini");
        }

        private static Dictionary<string, string> ReadIni(string path)
        {
            return File.ReadAllLines(path).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        }

        private Bitmap LoadEye(Dictionary<string, string> settings)
        {
            return new Bitmap(Path.Combine(_folder, settings["Image"]));
        }

        /// <summary>
        /// The standard deviation of the grey levels, scaled so that half black and half white
        /// gives 100, rounded and capped at 100.
        /// </summary>
        private static int Rate(Bitmap eye)
        {
            var greys = new List<double>();
            for (int y = 0; y < eye.Height; y++)
            {
                for (int x = 0; x < eye.Width; x++)
                {
                    Color pixel = eye.GetPixel(x, y);
                    greys.Add(0.299 * pixel.R + 0.587 * pixel.G + 0.114 * pixel.B);
                }
            }
            double mean = greys.Average();
            double deviation = Math.Sqrt(greys.Average(grey => (grey - mean) * (grey - mean)));
            return (int)Math.Min(100, Math.Round(deviation * 100 / 127.5));
        }
    }
}
