/*
 * Sends Google Analytics 4 Measurement Protocol events over HTTP, each tagged with a per-machine
 * client id and basic system info. TrackEventAsync builds the event parameters from GetSystemInfo,
 * then adds the caller's own values. GetDeviceId keeps the client id in a static cache. On the
 * first call it reads the id from a JSON file under local application data, or generates a new
 * GUID and tries to save it. Send failures are logged, while errors in the id file are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using FirmwareUpgrade.Util;

using Newtonsoft.Json;

namespace ZentaRo.Util;

public class GoogleAnalyticsService
{
    /// <summary>
    /// A single static client is reused for every event rather than created per call.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();

    // 从应用程序配置中读取测量ID和API密钥
    private static readonly string _measurementId = AppConfig.GetValue("MeasurementId");
    private static readonly string _apiSecret = AppConfig.GetValue("ApiSecret");

    private static readonly string CompanyName = "Torbetro";
    private static readonly string AppName = "FirmwareUpgrade";
    private static readonly string ConfigFileName = "device_id.json";
    private static string _cachedDeviceId = null;

    /// <summary>
    /// Each public instance property of eventParams that has a non-null value is added under its
    /// property name. For example, new { Step = "flash" } adds "Step" = "flash" to the base OS,
    /// SoftVersion and engagement_time_msec entries.
    /// </summary>
    public static async Task TrackEventAsync(string eventName, object eventParams = null)
    {
        var url = $"https://www.google-analytics.com/mp/collect?measurement_id={_measurementId}&api_secret={_apiSecret}";

        // 基础参数
        var paramsDict = GetSystemInfo();

        // 合并自定义参数
        if (eventParams != null)
        {
            var properties = eventParams.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                var val = prop.GetValue(eventParams, null);
                if (val != null)
                {
                    // A property with the same name as a base key replaces it, so a caller's OS
                    // value overrides the detected one.
                    paramsDict[prop.Name] = val;
                }
            }
        }

        // 构建请求体
        var body = new
        {
            client_id = GetDeviceId(),
            events = new[]
            {
                new
                {
                    name = eventName,
                    @params = paramsDict
                }
            }
        };

        // Only serialization and the POST are guarded here. A non-success status code is neither
        // logged nor thrown.
        try
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            if (response.IsSuccessStatusCode)
            {
                LogsUtil.Info($"GA4 Event '{eventName}' sent successfully.");
            }
        }
        catch (Exception ex)
        {
            LogsUtil.Error($"Failed to send GA4 event: {ex.Message}");
        }
    }

    public static string GetDeviceId()
    {
        // After the first call the id comes from the cache with no file access.
        if (!string.IsNullOrEmpty(_cachedDeviceId))
        {
            return _cachedDeviceId;
        }

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyName, AppName);
        string filePath = Path.Combine(folder, ConfigFileName);

        // A missing file, unreadable or invalid JSON, or an empty DeviceId all fall through to
        // generating a fresh GUID.
        if (File.Exists(filePath))
        {
            try
            {
                var content = File.ReadAllText(filePath);
                var config = JsonConvert.DeserializeObject<DeviceConfig>(content);
                if (config != null && !string.IsNullOrEmpty(config.DeviceId))
                {
                    _cachedDeviceId = config.DeviceId;
                    return _cachedDeviceId;
                }
            }
            catch
            {
                // 读取失败则重新生成
            }
        }

        // 生成新 GUID
        _cachedDeviceId = Guid.NewGuid().ToString();

        // If the write fails, the new id lasts only for this process, and the next run generates
        // another one.
        try
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var config = new DeviceConfig { DeviceId = _cachedDeviceId };
            var json = JsonConvert.SerializeObject(config);
            File.WriteAllText(filePath, json);
        }
        catch (Exception)
        {
        }

        return _cachedDeviceId;
    }

    /// <summary>
    /// The id file holds a single JSON object such as {"DeviceId":"&lt;guid&gt;"}.
    /// </summary>
    private class DeviceConfig
    {
        public string DeviceId { get; set; }
    }

    private static Dictionary<string, object> GetSystemInfo()
    {
        string osName = "unknown";
        // The lower-cased architecture name, for example "x64" or "arm64".
        string arch = RuntimeInformation.OSArchitecture.ToString().ToLower();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            osName = $"windows_{arch}";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On Apple silicon this gives "macos_arm_arm64", and on an Intel Mac
            // "macos_intel_x64".
            osName = arch == "arm64" ? $"macos_arm_{arch}" : $"macos_intel_{arch}";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            osName = $"linux_{arch}";
        }

        // 使用 UpdateWorkflow 中的 CurrentLocalVersion 来做软件版本号
        var version = UpdateWorkflow.CurrentLocalVersion;
        var softVersion = $"{version.Major}.{version.Minor}.{version.Build}";

        return new Dictionary<string, object>
        {
            { "OS", osName },
            { "SoftVersion", softVersion },
            { "engagement_time_msec", 1000 }
        };
    }

    /// <summary>
    /// 获取当前操作系统大类（windows, macos_arm, macos_intel, linux）
    /// </summary>
    public static string GetCurrentOS()
    {
        // Unlike GetSystemInfo, no architecture suffix is added. Only macOS is split, into arm and
        // intel.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "windows";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var arch = RuntimeInformation.OSArchitecture.ToString().ToLower();
            return arch == "arm64" ? "macos_arm" : "macos_intel";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "linux";
        }

        return "unknown";
    }
}
