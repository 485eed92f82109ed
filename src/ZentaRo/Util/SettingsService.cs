/*
 * Persists AppSettings as indented JSON in settings.json under a FirmwareUpgrade folder in the
 * user's application-data directory. Both operations swallow errors after logging, so loading
 * always yields an object and saving never throws.
 */
using FirmwareUpgrade.Util;
using ZentaRo.Models;
using System;
using System.IO;
using System.Text.Json;

namespace ZentaRo.Util
{
    public class SettingsService
    {
        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FirmwareUpgrade"); private static readonly string FilePath = Path.Combine(FolderPath, "settings.json");

        /// <summary>
        /// Returns defaults when the file is missing, unreadable or malformed; a file containing
        /// JSON null also falls back to a new AppSettings.
        /// </summary>
        public static AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);

                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch (Exception ex)
            {
                LogsUtil.Error("Failed to load settings: " + ex.Message);
            }

            return new AppSettings();
        }

        /// <summary>
        /// Creates the folder on first save and overwrites the whole file each time.
        /// </summary>
        public static void SaveSettings(AppSettings settings)
        {
            try
            {
                if (!Directory.Exists(FolderPath))
                    Directory.CreateDirectory(FolderPath);

                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

                File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                LogsUtil.Error("Failed to load settings: " + ex.Message);
            }
        }
    }
}
