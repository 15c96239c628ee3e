/*
 * Drives a single-iris scanner through an event-raising SDK object and keeps shared connection
 * flags, the device name and the device info that the SDK events, background tasks and public
 * calls all read and write. A device-added event records the device name and starts an
 * initialization on the thread pool. An initialization calls Init up to three times and accepts
 * the device only if its serial number is in the approved set. CaptureIris starts a capture and
 * waits on a completion source. OnCaptureCompleted resolves that source with a base64 image
 * response or an exception, and a timer fails the call first if it runs out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MarVis_Auth;

namespace MantraSingleIrisService
{
    public class IrisService
    {
        #region Private Fields
        private readonly ILogger<IrisService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Created in the constructor and used for every device call: listing devices, Init,
        /// capture, image retrieval and error descriptions.
        /// </summary>
        private readonly MarVisAuth _marvisEnroll;
        /// <summary>
        /// The two flags together decide the status string in CheckDeviceStatus and whether
        /// CaptureIris may start; they are reset together whenever the device is removed or a
        /// detection or initialization fails.
        /// </summary>
        private bool _isDeviceConnected;
        private bool _isInitialized;
        private string _deviceName = string.Empty;
        /// <summary>
        /// Taken only by CheckDeviceStatus, so it serializes status checks but not the event
        /// handlers or background tasks that write the same fields.
        /// </summary>
        private readonly object _lock = new object();
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
        /// <summary>
        /// Passed to StartCapture and also used as the length of the local timeout delay in
        /// CaptureIris; it is fixed after construction.
        /// </summary>
        private readonly int _captureTimeoutMs;
        /// <summary>
        /// The minimum quality passed to StartCapture. SetQuality keeps it within 0 to 100 and
        /// never above _upperQuality.
        /// </summary>
        private int _imageQuality;
        private int _upperQuality;
        private MARVIS_DEVICE_INFO _deviceInfo;
        private Bitmap _lastCapturedLeftIris;
        private Bitmap _lastCapturedRightIris;
        /// <summary>
        /// Non-null only while a CaptureIris call is waiting; OnCaptureCompleted completes it, and
        /// the null-conditional calls there do nothing once CaptureIris has cleared it.
        /// </summary>
        private TaskCompletionSource<object> _captureCompletionSource;
        /// <summary>
        /// Lets one CaptureIris call at a time use _captureCompletionSource.
        /// </summary>
        private readonly SemaphoreSlim _captureGate = new SemaphoreSlim(1, 1);
        private bool _disposed;
        /// <summary>
        /// Init result code treated as the device being already open: DiscoverConnectedDevices
        /// keeps retrying on it, while InitializeDeviceAsync stops retrying at once.
        /// </summary>
        private const int DEVICE_ALREADY_OPENED = -2055;
        /// <summary>
        /// PEM text that EncryptClientKey imports into an RSA instance.
        /// </summary>
        private readonly string _publicKeyPem = "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAr1Q1NkfC780XfHDMUR86\r\nL8lOTdwS13BDMy/wv4GOFDaqpbJG5a9pb2dZyFSOpfG+u4MXFnqhm765ahMguCsM\r\nzRYxyuHWx7oTg9HCLfym1ZFNL0nLunPP6wKmJo28ZuDsFCTF70JmNxso2Yn4eImE\r\nN6m5Sy6ilfwgFuhCvneY3/1ASoSWej7jPH2eloNfCclf8MjjzlKL8/QIAj8UWj0E\r\nNJwYXqEIVxO1DIWj44GO9Xlk8UrqQYTwkz9Gy/svU4zxD8aCEwTUpczvnq4/GZD6\r\nd4SN7l3+Vthj9tjIImqJSSx7NnidQabF5PfbnDTjEXrb70TEb7PH6xG/ykPRsPr6\r\n3QIDAQAB\r\n-----END PUBLIC KEY-----";
        private String clientkey = "YOUR_CLIENT_KEY";
        private String encclientkey = "";
        /// <summary>
        /// Holds the last Init result code and starts at -1 before any attempt; CheckDeviceStatus
        /// shows an error description only when this is neither 0 nor -1.
        /// </summary>
        private int initResult = -1;
        #endregion
        /// <summary>
        /// Approval test for a device serial number: an exact, case-sensitive match against
        /// devicelistnonclientkey, so a serial with extra spaces fails, and a null serial returns
        /// false because the set holds no null.
        /// </summary>
        public Boolean CheckProductExist(string input)
        {
            bool exists = devicelistnonclientkey != null && devicelistnonclientkey.Contains(input);
  
            return exists; // true or false
        }

        /// <summary>
        /// Public and mutable, so any caller holding the service can add or remove approved serial
        /// numbers. Both initialization paths consult it after a successful Init.
        /// </summary>
        public HashSet<string> devicelistnonclientkey = new HashSet<string>
{
    "10887670", "10886660", "10894314", "10888034", "10888035", "10887935", "10887634", "10888002", "10889935", "10887827"

};
        /// <summary>
        /// Builds the plaintext as the current Unix time in seconds followed directly by the key,
        /// with no separator. It encrypts that with RSA OAEP SHA-256 and returns the ciphertext as
        /// base64. Because the time prefix changes every second, two calls give different results
        /// even for the same key.
        /// </summary>
        private string EncryptClientKey(string clientKey)
        {
            try
            {
                using var rsa = System.Security.Cryptography.RSA.Create();
                rsa.ImportFromPem(_publicKeyPem);

                // Add timestamp to the data to be encrypted
                string textStr = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() + clientKey;
                var plainBytes = System.Text.Encoding.UTF8.GetBytes(textStr);

                var cipherBytes = rsa.Encrypt(plainBytes, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256);
                return Convert.ToBase64String(cipherBytes);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to encrypt client key");
                // A failure to import the key or to encrypt is logged and rethrown wrapped, so
                // callers inside the Init retry loops see it as an exception for that attempt.
                throw new InvalidOperationException("Failed to encrypt client key", ex);
            }
        }
        /// <summary>
        /// Throws only for a disposed service or a disconnected device. Once it has passed those
        /// checks, any later failure is returned inside the dictionary under an "Error" key instead
        /// of being thrown.
        /// </summary>
        public Dictionary<string, object> GetDeviceInfo()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(IrisService));
            }

            if (!_isDeviceConnected)
            {
                throw new InvalidOperationException("Device is not connected");
            }



            var deviceInfo = new Dictionary<string, object>();

            try
            {
                _logger.LogDebug("Retrieving device information");

                // Add basic device status
                deviceInfo["IsConnected"] = _isDeviceConnected;
                deviceInfo["IsInitialized"] = _isInitialized;
                deviceInfo["DeviceName"] = _deviceName;

                // Fixed keys come first and keep their original types; the reflection loop below
                // only adds names not already present.
                var deviceProperties = new Dictionary<string, object>
                {
                    // Always include these core properties
                    ["Firmware"] = _deviceInfo.Firmware,
                    ["SerialNo"] = _deviceInfo.SerialNo,
                    ["Make"] = _deviceInfo.Make,
                    ["Model"] = _deviceInfo.Model,

                    ["Width"] = _deviceInfo.Width,

                    ["Height"] = _deviceInfo.Height,

                    ["ImageQuality"] = _imageQuality,
                    ["UpperQuality"] = _upperQuality


                };
                // Try to get additional properties without direct reference
                var deviceInfoType = _deviceInfo.GetType();
                // Enumerates the public properties of the device info value. Each one not already
                // listed is stored as a string, with "N/A" for null. For example, if the type had
                // a property named Vendor holding null, the entry would be Vendor = "N/A".
                foreach (var prop in deviceInfoType.GetProperties())
                {
                    try
                    {
                        // Skip properties we've already added
                        if (deviceProperties.ContainsKey(prop.Name))
                            continue;

                        // Get the property value safely
                        var value = prop.GetValue(_deviceInfo);
                        deviceProperties[prop.Name] = value?.ToString() ?? "N/A";
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to read property " + prop.Name);
                        // A single unreadable property is marked "Error" and the loop continues,
                        // so one bad getter does not lose the rest of the dictionary.
                        deviceProperties[prop.Name] = "Error";
                    }
                }

                // Add all properties to device info
                deviceInfo["DeviceProperties"] = deviceProperties;
                _logger.LogInformation("Successfully retrieved device information");
                return deviceInfo;
            }

            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to retrieve device information");
                // The dictionary may already hold the status keys at this point, so callers can
                // get partial data along with the error text.
                deviceInfo["Error"] = "Failed to retrieve device information: " + ex.Message;
                return deviceInfo;
            }
        }
        /// <summary>
        /// Reads the settings, creates the SDK object, hooks its events and schedules a delayed
        /// device initialization without waiting for it. A failure in the first block aborts
        /// construction with InvalidOperationException. A failure while hooking the events is only
        /// logged, which leaves an object that may never receive device events.
        /// </summary>
        public IrisService(ILogger<IrisService> logger, IConfiguration configuration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            try
            {
                // Initialize properties
                _captureTimeoutMs = _configuration.GetValue<int>("FingerprintService:CaptureTimeoutMs", 30000);
                // Defaults apply when the keys are absent: a 30000 ms timeout, a minimum quality
                // of 55 and an upper quality of 90.
                _imageQuality = _configuration.GetValue<int>("FingerprintService:ImageQuality", 55);
                _upperQuality = _configuration.GetValue<int>("FingerprintService:UpperQuality", 90);
                _deviceInfo = new MARVIS_DEVICE_INFO();

                // Initialize the iris scanner
                _marvisEnroll = new MarVisAuth();

                _logger.LogInformation("IrisService initialized with CaptureTimeoutMs: {Timeout}ms, ImageQuality: {Quality}, UpperQuality: {UpperQuality}",
                    new object[] { _captureTimeoutMs, _imageQuality, _upperQuality });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize IrisService");
                throw new InvalidOperationException("Failed to initialize IrisService", ex);
            }

            // Set up event handlers
            _logger.LogInformation("Initializing IrisService...");
            // The SDK object and the device info are created again here, so the event handlers
            // below are attached to this second instance.
            _marvisEnroll = new MarVisAuth();
            _deviceInfo = new MARVIS_DEVICE_INFO();

            try
            {
                // Device detection, capture completion and preview all arrive through these
                // handlers, which is why the connection state is set outside the public methods.
                _marvisEnroll.OnDeviceDetection += new MarVisAuth.OnDeviceDetectionHandler(OnDeviceDetection);
                _marvisEnroll.OnCaptureCompleted += new MarVisAuth.OnCaptureCompletedDataHandler(OnCaptureCompleted);
                _marvisEnroll.OnPreview += new MarVisAuth.OnPreviewDataHandler(OnPreview);

                // The background task below is started and discarded, so its own catch block is
                // the only place its exceptions are observed.
                _logger.LogInformation("IrisService initialized successfully. Device discovery will be performed in background.");


                // Initialize device in background without blocking startup using Task.Run properly
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The 3-second wait gives a device-added event time to set _deviceName
                        // before InitializeDeviceInBackground checks it.
                        await Task.Delay(3000); // Give service time to fully start
                        await InitializeDeviceInBackground();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error during background device initialization");
                    }
                });
                // Turns the SDK's own logging off; only this service's logger reports activity.
                _marvisEnroll.EnableLogs(MARVIS_AUTH_LOG_LEVEL.MARVIS_AUTH_LOG_LEVEL_OFF, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during IrisService initialization");
            }
        }

        /// <summary>
        /// Does nothing unless a device-added event has already recorded a name and no
        /// initialization has succeeded yet; in that case it runs InitializeDeviceAsync once.
        /// </summary>
        private async Task InitializeDeviceInBackground()
        {
            _logger.LogInformation("Starting background device initialization...");

            // Skip the re-discovery since OnDeviceDetection already found and initialized the device
            // The device discovery happens via events in this SDK, not through polling
            _logger.LogInformation("Background discovery skipped - relying on device events for detection");



            // If device was found but not initialized, initialize it
            if (!string.IsNullOrEmpty(_deviceName) && !_isInitialized)
            {
                _logger.LogInformation("Device " + _deviceName + " detected but not initialized, attempting initialization...");
                if (await InitializeDeviceAsync())
                {
                    _logger.LogInformation("Device " + _deviceName + " initialized successfully in background");
                }
                else
                {
                    _logger.LogWarning("Failed to initialize device " + _deviceName + " in background");
                }
            }
        }

        /// <summary>
        /// Synchronous discovery used by CheckDeviceStatus. It clears both flags and the device
        /// info, takes the first device the SDK lists, and calls Init up to three times with
        /// one-second sleeps between attempts. It returns true only after Init succeeds and the
        /// serial number is approved.
        /// </summary>
        private bool DiscoverConnectedDevices()
        {
            try
            {
                _logger.LogInformation("Discovering connected devices...");
                // The flags are reset before the device list is read, so a failed discovery always
                // leaves the service marked as disconnected and uninitialized.
                _isDeviceConnected = false;
                _isInitialized = false;
                _deviceInfo = new MARVIS_DEVICE_INFO();

                var devices = new List<string>();
                int result = _marvisEnroll.GetConnectedDevices(devices);

                if (result != 0) // MARVIS_AUTH_RESULT.MARVIS_AUTH_SUCCESS
                {
                    _logger.LogError("Failed to get connected devices: " + _marvisEnroll.GetErrDescription(result));
                    return false;
                }

                if (devices.Count > 0)
                {
                    _logger.LogInformation("Found " + devices.Count + " connected device(s)");
                    // With several devices attached, only the first listed name is used.
                    _deviceName = devices[0]; // Use the first available device
                    _logger.LogInformation("Using device: " + _deviceName);



                    // Try to initialize the device a few times with delays between attempts
                    for (int i = 1; i <= 3; i++)
                    {
                        try
                        {
                            _logger.LogInformation($"Initialization attempt {i}/3 for device: {_deviceName}");

                            // Add delay between retry attempts
                            if (i > 1)
                            {
                                // Thread.Sleep blocks the pool thread this runs on; attempts are
                                // spaced one second apart, so three failures take about two
                                // seconds plus the Init calls.
                                Thread.Sleep(1000);
                            }

                            // Reset device info before each attempt
                            _deviceInfo = new MARVIS_DEVICE_INFO();
                            // The encrypted key is made once and cached in encclientkey; later
                            // attempts and later initializations reuse it.
                            if (string.IsNullOrEmpty(encclientkey))
                            {
                                encclientkey = EncryptClientKey(clientkey);
                            }

                            initResult = _marvisEnroll.Init(_deviceName, ref _deviceInfo);

                            if (initResult == 0) // MARVIS_AUTH_RESULT.MARVIS_AUTH_SUCCESS
                            {
                                // An unapproved serial returns false at once without retrying, and
                                // the flags stay false from the reset above, even though Init
                                // succeeded.
                                if (CheckProductExist(_deviceInfo.SerialNo) == false)
                                {
                                    _logger.LogInformation("Product is not a valid product : " + _deviceInfo.SerialNo);

                                    return false;
                                }
                                
                                _logger.LogInformation("Successfully initialized device: " + _deviceName);
                                _isDeviceConnected = true;
                                _isInitialized = true;
                                return true;
                            }
                            else if (initResult == DEVICE_ALREADY_OPENED)
                            {
                                // This is a recoverable error - log a warning and continue
                                _logger.LogWarning($"Device is already in use (attempt {i}/3). Will retry...");
                            }
                            else
                            {
                                _logger.LogInformation("intresult:" + initResult.ToString());
                                // Other error
                                _logger.LogWarning($"Failed to initialize device. Error: {_marvisEnroll.GetErrDescription(initResult)} (attempt {i}/3)");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Error during initialization attempt {i}/3");
                        }
                    }

                    // Reached when all three attempts failed or threw, including three "already
                    // opened" results in a row.
                    _logger.LogError("Failed to initialize device " + _deviceName + " after 3 attempts");
                    return false;
                }
                else
                {
                    _logger.LogInformation("No connected devices found, waiting for device connection...");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error discovering connected devices");
                return false;
            }
        }

        /// <summary>
        /// Async initialization used by the device event, the background start-up and CaptureIris.
        /// It marks the device connected first and then runs up to three Init attempts 1000 ms
        /// apart. An "already opened" result ends the retries at once. Returns true only when Init
        /// succeeds and the serial number is approved.
        /// </summary>
        private async Task<bool> InitializeDeviceAsync()
        {
            if (string.IsNullOrEmpty(_deviceName))
            {
                _logger.LogWarning("Cannot initialize device: No device name provided");
                return false;
            }

            try
            {
                _logger.LogInformation("Initializing iris device: " + _deviceName);

                // Step 1: Initialize properties and variables
                _isDeviceConnected = true;
                // _isDeviceConnected stays true on every failure path of this method; only the
                // OnDeviceDetection caller clears it again after a false result.
                _isInitialized = false;
                _deviceInfo = new MARVIS_DEVICE_INFO();

                // Step 2: Initialize with retry logic for device busy state
                for (int i = 1; i <= 3; i++)
                {
                    try
                    {
                        _logger.LogInformation($"Initialization attempt {i}/3 for device: {_deviceName}");

                        if (i > 1)
                        {
                            // The delay is awaited rather than slept, so the thread is free
                            // between attempts.
                            await Task.Delay(1000);
                        }
                        // Reset device info before each attempt
                        _deviceInfo = new MARVIS_DEVICE_INFO();
                        if (string.IsNullOrEmpty(encclientkey))
                        {
                            encclientkey = EncryptClientKey(clientkey);
                        }
                        _logger.LogInformation("InitializeDeviceAsync:encclientkey_1 length:" + encclientkey.Length);
                        // Init fills _deviceInfo through the ref argument, which is why a fresh
                        // value is assigned just before each attempt.
                        initResult = _marvisEnroll.Init(_deviceName, ref _deviceInfo);

                        if (initResult == 0) // MARVIS_AUTH_RESULT.MARVIS_AUTH_SUCCESS
                        {
                            if (CheckProductExist(_deviceInfo.SerialNo) == false)
                            {
                                _logger.LogInformation("Product is not a valid product : " + _deviceInfo.SerialNo);
                                return false;
                            }
                            _logger.LogInformation("Successfully initialized device: " + _deviceName);
                            _isInitialized = true;

                            // Safely log device info with validation
                            var firmware = _deviceInfo.Firmware?.Split('.');
                            _logger.LogInformation($"Device Info - Serial: {_deviceInfo.SerialNo}, Make: {_deviceInfo.Make}, " + 
                                $"Model: {_deviceInfo.Model}, Firmware: {firmware?[0]}.{firmware?.ElementAtOrDefault(1)}, " +
                                $"Resolution: {_deviceInfo.Width}x{_deviceInfo.Height}");
                            return true;
                        }
                        else
                        {
                            string errorMessage = _marvisEnroll.GetErrDescription(initResult);
                            _logger.LogWarning($"Initialization attempt {i} failed: {errorMessage}");

                            // Unlike DiscoverConnectedDevices, this path treats a busy device as
                            // final and leaves the loop after the first such result.
                            if (initResult == DEVICE_ALREADY_OPENED) // Use constant defined at the top
                            {
                                _logger.LogWarning("Device is already in use by another application");
                                break; // Exit the loop as this is a critical error that won't be resolved with retries
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error during initialization attempt {i}");
                    }
                }

                _logger.LogWarning("Failed to initialize device " + _deviceName + " after all attempts");

                // Any path that does not return true ends with _isInitialized cleared, so
                // CaptureIris will try to initialize again next time.
                _isInitialized = false;
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing device " + _deviceName);
                _isInitialized = false;
                return false;
            }
        }

        /// <summary>
        /// Returns an anonymous error object for a missing device, a failed initialization, a
        /// failed start, a timeout or an exception. On success it returns the irisresponse that
        /// OnCaptureCompleted places in the completion source. Overlapping calls share the single
        /// completion-source field, so each call waits for the previous one to finish with it.
        /// </summary>
        public async Task<object> CaptureIris()
        {
            _logger.LogInformation("Starting iris capture...");

            try
            {
                // Check if device is connected and initialized
                if (!_isDeviceConnected || string.IsNullOrEmpty(_deviceName))
                {
                    return new { status = "Error", message = "Device not connected", ErrorCode = "DEVICE_NOT_CONNECTED" };
                }

                // Initialize device if not already initialized
                if (!_isInitialized)
                {
                    // A connected but uninitialized device gets one full InitializeDeviceAsync
                    // run, up to three attempts, before capture is refused.
                    if (!await InitializeDeviceAsync())
                    {
                        return new { status = "Error", message = "Device is not properly initialized", ErrorCode = "DEVICE_NOT_INITIALIZED" };
                    }
                }

                // Set up completion source for async operation
                await _captureGate.WaitAsync();
                _captureCompletionSource = new TaskCompletionSource<object>();
                var captureTask = _captureCompletionSource.Task;
                // The timeout starts before StartCapture, so the time spent starting the capture
                // counts against the same budget; with the default this is 30000 ms in total.
                var timeoutTask = Task.Delay(_captureTimeoutMs);

                try
                {
                    _logger.LogInformation("Initiating iris capture...line 565");

                    // Start iris capture with timeout and quality settings
                    int result = _marvisEnroll.StartCapture(_captureTimeoutMs, _imageQuality);

                    // A non-zero start result returns immediately; the finally block still clears
                    // the completion source.
                    if (result != 0) // MARVIS_AUTH_RESULT.MARVIS_AUTH_SUCCESS
                    {
                        string errorDesc = _marvisEnroll.GetErrDescription(result);
                        _logger.LogError("Failed to start capture_programline_574: " + errorDesc);
                        return new { status = "Error", message = "Failed to start capture: " + errorDesc, ErrorCode = "CAPTURE_START_FAILED" };
                    }

                    _logger.LogInformation("Iris capture started, waiting for completion...");

                    // Wait for either capture completion or timeout
                    var completedTask = await Task.WhenAny(captureTask, timeoutTask);

                    // On timeout the SDK capture is stopped. The completion source is then
                    // cleared, so a completion event arriving later finds null and is ignored.
                    if (completedTask == timeoutTask)
                    {
                        _logger.LogWarning("Iris capture timed out after {TimeoutMs}ms", new object[] { _captureTimeoutMs });
                        _marvisEnroll.StopCapture();
                        return new { status = "Error", message = $"Iris capture timed out after {_captureTimeoutMs}ms", ErrorCode = "CAPTURE_TIMEOUT" };
                    }

                    // Return the capture result
                    return await captureTask;
                }
                finally
                {
                    // Clean up
                    _captureCompletionSource = null;
                    _captureGate.Release();
                }
            }
            catch (Exception ex)
            {
                // Exceptions set by OnCaptureCompleted surface from the awaited capture task and
                // end up here, returned as CAPTURE_ERROR with the full exception text.
                _logger.LogError(ex, "Error during iris capture");
                return new { status = "Error", message = "Iris capture failed: " + ex.Message, ErrorCode = "CAPTURE_ERROR", Details = ex.ToString() };
            }
        }

        #region Public Methods - Status and Checks

        /// <summary>
        /// Builds a status response from the current flags and, when no device name is known,
        /// starts a discovery on the thread pool and returns at once. That first call therefore
        /// still reports "Disconnected", and only later calls see the result of the discovery.
        /// </summary>
        public deviceresponse CheckDeviceStatus()
        {
            _logger.LogInformation("Checking device status...");

            lock (_lock)
            {
                try
                {
                    _logger.LogInformation("lock" + _lock?.ToString());
                    _logger.LogInformation("device_name" + _deviceName);
                    if (string.IsNullOrEmpty(_deviceName))
                    {

                        _logger.LogInformation("No device currently detected, attempting discovery...");
                        // Attempt to discover devices if none detected
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // The discovery runs after the lock has been released, because the
                                // lock covers only the synchronous body of this method.
                                await Task.Delay(500); // Give a moment for any recent connection
                                if (DiscoverConnectedDevices())
                                {
                                    _logger.LogInformation("Device discovered during status check");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error during status check discovery");
                            }
                        });
                    }
                    else if (!_isDeviceConnected && _isInitialized)
                    {
                        _logger.LogInformation("Device was initialized but not connected, attempting recovery...");
                        // A known device name plus an initialized flag is taken as proof of
                        // connection, and the flag is set back without asking the SDK.
                        _isDeviceConnected = true; // Assume still connected if we have a device name
                    }

                    string errorMessage = "";
                    // -1 means Init was never called and 0 means it succeeded, so only real
                    // failure codes get a description.
                    if (initResult != 0 && initResult != -1)
                    {
                        errorMessage = _marvisEnroll.GetErrDescription(initResult);
                    }
                    _logger.LogInformation("error message:" + errorMessage + "initresult:" + initResult.ToString());
                    // Status mapping: connected and initialized gives "success"; connected only
                    // gives "Connected - Not Initialized"; otherwise "Disconnected". For example,
                    // a failed Init with code -2055 and the connected flag still set gives
                    // "Connected - Not Initialized" with the SDK's description of -2055 as the
                    // message.
                    deviceresponse response = new deviceresponse
                    {
                        status = _isDeviceConnected && _isInitialized ? "success" :
                       _isDeviceConnected ? "Connected - Not Initialized" :
                       "Disconnected",
                        message = _isInitialized ? "device ready" : (errorMessage == "" ? "Disconnected" : errorMessage),
                        data = new data
                        {
                            deviceType = "Single Iris",
                            model = _deviceName,
                            manufacturer = _deviceInfo.Make,
                            serialNumber = _deviceInfo.SerialNo
                        }
                    };

                    _logger.LogInformation("Device status: " + response.status + ", Device: " + _deviceName);
                    return response;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error checking device status");
                    return new deviceresponse { status = "Error", message = ex.Message };
                }
            }
        }
        #endregion

        #region Private Methods - Device Management

        /// <summary>
        /// SDK callback declared async void; its exceptions are caught here because nothing awaits
        /// it.
        /// </summary>
        private async void OnDeviceDetection(string deviceName, DEVICE_DETECTION_EVENT status)
        {
            try
            {
                _logger.LogInformation($"Device event: {status} - {deviceName}");

                switch (status)
                {
                    case DEVICE_DETECTION_EVENT.MARVIS_DEVICE_ADDED:
                        _logger.LogInformation("Device connected: " + deviceName);
                        // The name and the connected flag are set before initialization, so
                        // CaptureIris and CheckDeviceStatus can see a connected but not yet
                        // initialized device during the 500 ms delay and the attempts.
                        _deviceName = deviceName;
                        _isDeviceConnected = true;

                        // Try to initialize the device in the background using proper async pattern
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(500); // Brief delay for device to stabilize
                                if (await InitializeDeviceAsync())
                                {
                                    _logger.LogInformation("Device initialized successfully via event: " + deviceName);
                                }
                                else
                                {
                                    _logger.LogWarning("Failed to initialize device via event: " + deviceName);
                                    // A failed initialization clears both flags but keeps
                                    // _deviceName, so CheckDeviceStatus will not start a new
                                    // discovery for this device.
                                    _isDeviceConnected = false;
                                    _isInitialized = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error initializing device via event " + deviceName);
                                _isDeviceConnected = false;
                                _isInitialized = false;
                            }
                        });
                        break;

                    case DEVICE_DETECTION_EVENT.MARVIS_DEVICE_REMOVED:
                        _logger.LogWarning("Device disconnected: " + deviceName);
                        // A removal clears the state only when it names the current device,
                        // compared without regard to case; the removal of any other device is only
                        // logged.
                        if (string.Equals(_deviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                        {
                            _deviceName = string.Empty;
                            _isDeviceConnected = false;
                            _isInitialized = false;
                            _deviceInfo = new MARVIS_DEVICE_INFO();
                        }
                        break;

                    default:
                        _logger.LogInformation($"Device status changed - Name: {deviceName}, Status: {status}");
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in device detection handler");
            }
        }

        /// <summary>
        /// Completes the pending capture. With no capture data it fails the source, using the SDK
        /// error description when a code is present. Otherwise it fetches the image in bitmap
        /// format and resolves the source with an irisresponse holding base64 image strings, the
        /// SDK quality score and the stored device details.
        /// </summary>
        private void OnCaptureCompleted(CaptureData captureData)
        {
            try
            {
                _logger.LogInformation("Iris capture completed");

                if (captureData == null || captureData.AutoCaptureBitmap == null)
                {
                    string errorMsg = "No iris data received";
                    // When captureData is null the null-conditional yields null, and null != 0 is
                    // true, so the message uses the SDK description of -1.
                    if (captureData?.ErrorCode != 0) // MARVIS_AUTH_RESULT.MARVIS_AUTH_SUCCESS
                    {
                        errorMsg = "Capture failed with error: " + _marvisEnroll.GetErrDescription(captureData?.ErrorCode ?? -1);
                    }
                    _logger.LogWarning(errorMsg);
                    _captureCompletionSource?.TrySetException(new Exception(errorMsg));
                    return;
                }

                try
                {
                    MarVis_Auth.IrisData marvisIrisData = new MarVis_Auth.IrisData { };
                    byte[] leftBytes = null;
                    byte[] rightBytes = null;
                    // An image is taken only when GetImage returns 0 and reports a positive
                    // length; otherwise the byte arrays stay null and the base64 fields below
                    // become empty strings.
                    if (GetImage(ref marvisIrisData, MarVis_Auth.IMAGE_FORMAT.MARVIS_BITMAP_IMAGE) == 0)
                    {
                        if (marvisIrisData.BitmapImageLen > 0)
                        {
                            leftBytes = marvisIrisData.BitmapImage;
                        }
                        if (marvisIrisData.BitmapImageLen > 0)
                        {
                            rightBytes = marvisIrisData.BitmapImage;
                        }
                    }

                    // Convert images to base64
                    string leftIrisBase64 = (leftBytes != null && leftBytes.Length > 0) ? Convert.ToBase64String(leftBytes) : "";
                    string rightIrisBase64 = (rightBytes != null && rightBytes.Length > 0) ? Convert.ToBase64String(rightBytes) : "";

                    // Prepare the final response
                    var result = new irisresponse
                    {
                        status = "success",
                        message = "Iris Captured Successfully",
                        data = new irisData
                        {
                            lefteyeBase64 = leftIrisBase64,
                            righteyeBase64 = rightIrisBase64,
                            qualityScore = captureData.Quality.ToString(),
                            model = string.IsNullOrEmpty(_deviceName) ? "" : _deviceName,
                            manufacturer = string.IsNullOrEmpty(_deviceInfo.Make) ? "" : _deviceInfo.Make,
                            serialNumber = _deviceInfo.SerialNo.ToString(),
                        }
                    };

                    _logger.LogInformation("Iris capture result prepared. " +
                        $"Left: {result.data.lefteyeBase64 != null}, Right: {result.data.righteyeBase64 != null}");

                    // TrySetResult and TrySetException leave an already completed source unchanged
                    // instead of throwing, and do nothing when no capture is waiting.
                    _captureCompletionSource?.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing captured iris data");
                    _captureCompletionSource?.TrySetException(new Exception("Error processing iris data: " + ex.Message));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OnCaptureCompleted");
                _captureCompletionSource?.TrySetException(ex);
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input, and null if encoding throws.
        /// </summary>
        public string BytesToBase64EncodedString(byte[] bytes)
        {
            try
            {
                return (bytes != null && bytes.Length > 0) ? Convert.ToBase64String(bytes) : "";
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the SDK's image bytes into irisData only on a 0 result; on any other code
        /// irisData is left as it was, the error description is logged, and the code is returned
        /// for the caller to test.
        /// </summary>
        public int GetImage(ref MarVis_Auth.IrisData irisData, MarVis_Auth.IMAGE_FORMAT format)
        {  
            byte[] bitmapData = null;

            int iResult = _marvisEnroll.GetImage(ref bitmapData, format, 10);

            if (iResult == 0) //MARVIS_AUTH_RESULT.MARVIS_AUTH_SUCCESS
            {
                irisData.BitmapImage = bitmapData;
                irisData.BitmapImageLen = bitmapData.Length;
            }
            if (iResult != 0)
            {
                _logger.LogError("Scanner.GetImage() : " + _marvisEnroll.GetErrDescription(iResult));
            }
            return iResult;

        }



        // Helper method to convert Bitmap to base64 string
        private string ConvertBitmapToBase64(Bitmap bitmap)
        {
            // Copies the bitmap, mirrors it horizontally, encodes it as PNG and returns the base64
            // text of those bytes, or null if any step throws.
            try
            {
                using (var ms = new MemoryStream())
                {
                    Image image = new Bitmap(bitmap);
                    image.RotateFlip(RotateFlipType.RotateNoneFlipX);

                    // Save with PNG format for lossless compression
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] imageBytes = ms.ToArray();
                    return Convert.ToBase64String(imageBytes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error converting bitmap to base64");
                return null;
            }
        }
        /// <summary>
        /// Keeps the most recent preview frame. Each stored bitmap is disposed before it is
        /// replaced, and a copy is made so the stored image does not depend on the SDK's own bitmap
        /// object.
        /// </summary>
        private void OnPreview(CaptureData captureData)
        {
            try
            {
                // A null preview leaves both stored bitmaps unchanged.
                if (captureData == null) return;

                // Process and store left iris preview
                if (captureData.AutoCaptureBitmap != null)
                {
                     _lastCapturedLeftIris?.Dispose();
                     _lastCapturedLeftIris = new Bitmap(captureData.AutoCaptureBitmap);
                    _logger.LogDebug($"Left iris preview: {_lastCapturedLeftIris.Width}x{_lastCapturedLeftIris.Height}");
                }

                // Process and store right iris preview
                if (captureData.AutoCaptureBitmap != null)
                {
                    _lastCapturedRightIris?.Dispose();
                    _lastCapturedRightIris = new Bitmap(captureData.AutoCaptureBitmap);
                    _logger.LogDebug($"Right iris preview: {_lastCapturedRightIris.Width}x{_lastCapturedRightIris.Height}");
                }
             }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in preview handler");
            }
        }

        /// <summary>
        /// Decodes encoded image bytes, such as BMP or PNG, from a memory stream and mirrors them
        /// horizontally. Raw pixel data without an image header cannot be decoded here and yields
        /// null after logging.
        /// </summary>
        private Bitmap ConvertRawDataToBitmap(byte[] rawData)
        {
            try
            {
                using (var ms = new MemoryStream(rawData))
                {
                    var bmp = new Bitmap(ms);
                    bmp.RotateFlip(RotateFlipType.RotateNoneFlipX); // flip the image
                    return bmp;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error converting raw data to bitmap");
                return null;
            }
        }

        /// <summary>
        /// Clamps both values to 0 to 100 and keeps the upper value at least the lower one. For
        /// example, (120, 40) becomes 100 and 100, and (-5, 70) becomes 0 and 70. The new minimum
        /// takes effect at the next StartCapture.
        /// </summary>
        public void SetQuality(int quality, int upperQuality)
        {
            _imageQuality = Math.Max(0, Math.Min(100, quality));
            // The lower bound of this clamp uses the already clamped _imageQuality, which is why
            // it is assigned first.
            _upperQuality = Math.Max(_imageQuality, Math.Min(100, upperQuality));
            _logger.LogInformation($"Quality settings updated - Min: {_imageQuality}, Max: {_upperQuality}");
        }
        #endregion
    }
}
