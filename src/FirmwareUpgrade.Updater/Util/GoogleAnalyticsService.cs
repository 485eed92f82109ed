/*
 * Sends events to the GA4 Measurement Protocol endpoint and keeps a per-install device id in the
 * local application data folder. TrackEventAsync starts from a dictionary built by GetSystemInfo,
 * merges in the caller's properties, and tags the event with the id from GetDeviceId. GetDeviceId
 * caches the id in a static field, so the file is read or written at most once per process unless
 * it keeps failing. GetCurrentOS gives a shorter platform name with no architecture suffix.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace FirmwareUpgrade.Updater.Util
{
    public class GoogleAnalyticsService
    {
        private static readonly HttpClient _httpClient = new();
        /// <summary>
        /// Shared by all callers; null or empty means the id has not been resolved yet.
        /// </summary>
        private static string _cachedDeviceId;
        private static readonly string _measurementId = "YOUR_MEASUREMENT_ID";
        private static readonly string _apiSecret = "YOUR_API_SECRET";
        private static readonly string CompanyName = "Torbetro";
        private static readonly string AppName = "FirmwareUpgrade";
        private static readonly string ConfigFileName = "device_id.json";

        /// <summary>
        /// Send event
        /// </summary>
        public static async Task TrackEventAsync(string eventName, object? eventParams = null)
        {
            // The measurement id and API secret travel in the query string.
            string url = $"https://www.google-analytics.com/mp/collect?measurement_id={_measurementId}&api_secret={_apiSecret}";

            var systemParams = GetSystemInfo();

            if (eventParams != null)
            {
                // Reads the public properties of any object by reflection, so an anonymous object
                // such as new { step = "flash" } becomes the params entry step = "flash".
                var properties = eventParams.GetType().GetProperties();
                foreach (var prop in properties)
                {
                    var value = prop.GetValue(eventParams);
                    // Null properties are skipped so they don't add null entries to the params; a
                    // non-null property whose name matches a system key, such as OS, replaces that
                    // key's value.
                    if (value != null)
                    {
                        systemParams[prop.Name] = value;
                    }
                }
            }

            // client_id is the id that links events from one install; @params is the escaped
            // keyword that serializes as "params".
            var payload = new
            {
                client_id = GetDeviceId(),
                events = new[]
                {
                    new { name = eventName, @params = systemParams }
                }
            };

            // Network and serialization errors are caught and logged, so tracking never throws to
            // the caller.
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, content);

                // A non-success HTTP status is neither logged nor thrown.
                if (response.IsSuccessStatusCode)
                {
                    Log.Information($"GA4 Event '{eventName}' sent successfully.");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to send GA4 event: {ex.Message}");
            }
        }
        public static string GetDeviceId()
        {
            // Once an id is cached, no disk access happens again for the rest of the process.
            if (!string.IsNullOrEmpty(_cachedDeviceId)) return _cachedDeviceId;
            string baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyName, AppName);
            string filePath = Path.Combine(baseFolder, ConfigFileName);



            // If the file is missing, unreadable, not valid JSON, or holds an empty DeviceId,
            // control falls through and a new id is made.
            if (File.Exists(filePath))
            {
                try
                {
                    string json = File.ReadAllText(filePath);
                    var config = JsonConvert.DeserializeObject<DeviceConfig>(json);
                    if (config != null && !string.IsNullOrEmpty(config.DeviceId))
                    {
                        _cachedDeviceId = config.DeviceId;
                        return _cachedDeviceId;
                    }
                }
                catch { }
            }

            // The new GUID is cached before the write, so a failed write still returns a stable id
            // for this process, though the next run will make another.
            _cachedDeviceId = Guid.NewGuid().ToString();
            try
            {
                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                }

                var config = new DeviceConfig { DeviceId = _cachedDeviceId };
                string json = JsonConvert.SerializeObject(config);
                File.WriteAllText(filePath, json);
            }
            catch (Exception)
            {
            }

            return _cachedDeviceId;
        }

        /// <summary>
        /// Shape of the stored JSON, for example {"DeviceId":"…"}.
        /// </summary>
        private class DeviceConfig
        {
            public string DeviceId { get; set; }
        }
        /// <summary>
        /// 获取当前系统信息
        /// </summary>
        private static Dictionary<string, object> GetSystemInfo()
        {
            string osType = "unknown";
            // OSArchitecture.ToString() gives names such as X64 or Arm64, lowercased here to x64
            // or arm64.
            string arch = RuntimeInformation.OSArchitecture.ToString().ToLower();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                osType = $"windows_{arch}";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // On macOS an arm64 machine yields macos_arm_arm64 and an x64 machine yields
                // macos_intel_x64, so the architecture appears in both parts of the name.
                osType = arch == "arm64" ? $"macos_arm_{arch}" : $"macos_intel_{arch}";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                osType = $"linux_{arch}";
            }

            // engagement_time_msec is fixed at 1000 for every event; an event property with the
            // same name would override it.
            return new Dictionary<string, object>
            {
                { "OS", osType },
                { "engagement_time_msec", 1000 }
            };
        }

        /// <summary>
        /// Same platform checks as GetSystemInfo, but returns only the base name, for example
        /// macos_arm instead of macos_arm_arm64; any other platform stays unknown.
        /// </summary>
        public static string GetCurrentOS()
        {
            string osType = "unknown";
            string arch = RuntimeInformation.OSArchitecture.ToString().ToLower();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                osType = $"windows";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                osType = arch == "arm64" ? $"macos_arm" : $"macos_intel";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {

                osType = $"linux";
            }
            return osType;
        }
    }
}
