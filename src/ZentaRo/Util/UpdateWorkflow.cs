/*
 * Checks the version server for a newer build matching this OS and CPU architecture, asks the user
 * whether to update, and hands the work to a separate updater program before exiting.
 * CheckAndPerformUpdateAsync stores the fetched entry in the UpdateInfo field, and the dialog's
 * confirm callback StartUpdateNewUpdate then reads that same field and calls
 * ExecuteUpdateWorkflowAsync. The check must therefore run before the confirm path. The updater is
 * unpacked from a bundled zip into a fresh temporary folder and launched with this process's id,
 * the package URL, the install directory and the target version. Analytics events are fired
 * without awaiting at each decision point.
 */
using Avalonia.Controls;
using FirmwareUpgrade.Enum;
using FirmwareUpgrade.ViewModels;
using FirmwareUpgrade.Views;
using ZentaRo.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Ursa.Controls;
using Velopack;

namespace ZentaRo.Util;

public class UpdateWorkflow
{
    /// <summary>
    /// A 15 second client used only by DownloadFileAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The server entry from the most recent check, shared by the confirm callback and the launch
    /// step; it is null when the server returned nothing usable.
    /// </summary>
    private OnlineVersionModel UpdateInfo;
    public UpdateWorkflow()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    /// <summary>
    /// When isShowImage is true, the dialog always shows the failure image, whatever the message
    /// says.
    /// </summary>
    private async Task ShowMessage(string message, string title = "Updater", bool isShowImage = true, DialogButton button = DialogButton.None)
    {
        var msgVm = new MessageShowViewModel(message, isShowImage, MessageImageEnum.Failure);
        var options = new DialogOptions
        {
            Title = title,
            Mode = DialogMode.None,
            Button = button,
            IsCloseButtonVisible = true,
            ShowInTaskBar = false
        };
        await Ursa.Controls.Dialog.ShowModal<MessageShowView, MessageShowViewModel>(msgVm, null, options);
    }
    public async Task CheckAndPerformUpdateAsync()
    {
        try
        {
            UpdateInfo = await GetDownloadUrlByPlatform();
            // A missing entry, an empty version or an empty file URL is reported to the user as
            // already up to date, not as an error.
            if (UpdateInfo == null || string.IsNullOrEmpty(UpdateInfo.Version) || string.IsNullOrEmpty(UpdateInfo.FileUrl))
            {
                GoogleAnalyticsService.TrackEventAsync("upgrade_arrow_click_latest_tip", null);
                await ShowMessage($"This is the latest version.", "Updater", false);
                return;
            }

            var serverVersion = new Version(UpdateInfo.Version);
            if (serverVersion > CurrentLocalVersion)
            {
                GoogleAnalyticsService.TrackEventAsync("upgrade_arrow_click_pop_show", new
                {
                    Version = serverVersion.ToString(),
                });
                var messageVm = new UpdaterNoticeMeaasgeViewModel($"New version V{UpdateInfo.Version} is available. Would you like to update?", UpdateInfo.Remark);
                var options = new DialogOptions
                {
                    Title = "Update Notice",
                    Mode = DialogMode.None,
                    Button = DialogButton.None,
                    IsCloseButtonVisible = true,
                    ShowInTaskBar = false
                };
                // The dialog invokes this callback when the user confirms, which continues into
                // the download and launch path.
                messageVm.OnUpgradeHandler  = StartUpdateNewUpdate;
                await Ursa.Controls.Dialog.ShowModal<UpdaterNoticeMeaasgeView, UpdaterNoticeMeaasgeViewModel>(messageVm, null, options);
            }
            else
            {
                GoogleAnalyticsService.TrackEventAsync("upgrade_arrow_click_latest_tip", null);
                await ShowMessage($"This is the latest version.", "Updater", false);
            }
        }
        catch (Exception ex)
        {
            GoogleAnalyticsService.TrackEventAsync("top_right_upgrade_new_version_fail", new { ErrorMessage = ex.Message });
            await ShowMessage("Update check failed: " + ex.Message);
        }
    }
    /// <summary>
    /// Relies on UpdateInfo having been filled by CheckAndPerformUpdateAsync; without a file URL it
    /// only shows the latest-version message.
    /// </summary>
    public async void StartUpdateNewUpdate()
    {
        GoogleAnalyticsService.TrackEventAsync("upgrade_pop_confirm_click", new { Version = UpdateInfo?.Version?.ToString() });
        if (UpdateInfo == null || string.IsNullOrEmpty(UpdateInfo.FileUrl))
        {
            GoogleAnalyticsService.TrackEventAsync("upgrade_arrow_click_latest_tip", null);
            await ShowMessage("This is the latest version.", "Updater", true);
            return;
        }
        await ExecuteUpdateWorkflowAsync(UpdateInfo.FileUrl);
    }
    public async Task<OnlineVersionModel> GetUpdateInfo()
    {
        return await GetDownloadUrlByPlatform();
    }
    /// <summary>
    /// Chooses the server model name from the OS and process architecture with scope 1.
    /// Unrecognised Linux architectures use the X64 name and unrecognised macOS architectures use
    /// the Arm name. On any other OS no request is sent and the empty envelope, whose Code is null,
    /// makes the method return null.
    /// </summary>
    private async Task<OnlineVersionModel?> GetDownloadUrlByPlatform()
    {
        var util =new HttpUtil();
        OnlineVersionData versionData = new OnlineVersionData();
        // This overwrite of the field is replaced by the caller's assignment of the return value.
        this.UpdateInfo = new OnlineVersionModel();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_Windows",1);
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64:
                    versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_LinuxX64",1);
                    break;
                case Architecture.Arm64:
                    versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_LinuxArm",1);
                    break;
                default:
                    versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_LinuxX64", 1);
                    break;
            }
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64:
                    versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_MacIntel",1);
                    break;
                case Architecture.Arm64:
                    versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_MacArm",1);
                    break;
                default:
                    versionData = await util.GetVersionDataAsync<OnlineVersionData>("FirmwareUpgradeUpdate_MacArm",1);
                    break;
            }
        }
        // Only Code 0 with a data list counts as success, and only the first listed entry is used.
        if(versionData is not null && versionData.Code == 0 && versionData.data is not null)
        {
            return versionData.data.FirstOrDefault();
        }
        return null;
    }

    /// <summary>
    /// Streams the body straight to disk; FileMode.Create truncates any existing file, and a
    /// non-success status throws before the file is opened.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destinationPath)
    {
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using var streamToReadFrom = await response.Content.ReadAsStreamAsync();
        await using var streamToWriteTo = File.Open(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

        await streamToReadFrom.CopyToAsync(streamToWriteTo);
    }
    public async Task ExecuteUpdateWorkflowAsync(string zipUrl)
    {
        try
        {
            // The running application's directory is passed to the updater as the target
            // directory.
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string updaterFileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                                ? "FirmwareUpgrade.Updater.exe"
                                : "FirmwareUpgrade.Updater";
            // CreateTempSubdirectory makes a new uniquely named folder on every run, so the
            // existence check below normally finds it already present.
            string updaterDir = Directory.CreateTempSubdirectory("FirmwareUpgrade").FullName;
            string updaterExePath = Path.Combine(updaterDir, updaterFileName);

            string embeddedUpdaterPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Updater.zip");

            if (!File.Exists(embeddedUpdaterPath))
            {
                await ShowMessage("No upgrade assistant found, unable to update automatically.: " + embeddedUpdaterPath);
                return;
            }

            if (!Directory.Exists(updaterDir))
            {
                Directory.CreateDirectory(updaterDir);
            }
            // Unpacks the updater shipped in Assets/Updater.zip, overwriting any same-named files.
            System.IO.Compression.ZipFile.ExtractToDirectory(embeddedUpdaterPath, updaterDir, overwriteFiles: true);
            // On Linux and macOS every extracted file gets owner read, write and execute plus
            // group and other read and execute (mode 755), so the updater binary can be started.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                foreach (var file in Directory.GetFiles(updaterDir, "*", SearchOption.AllDirectories))
                {
                    File.SetUnixFileMode(file,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                        UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                }
            }

            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = updaterExePath,
            };

            // The argument order is positional for the updater: process id, package URL, target
            // directory, then version, which is empty when no entry is held.
            processInfo.ArgumentList.Add(Environment.ProcessId.ToString()); // %1 - pid
            processInfo.ArgumentList.Add(zipUrl); // %2 - zipUrl
            processInfo.ArgumentList.Add(currentDir);      // %3 - targetDir
            processInfo.ArgumentList.Add(UpdateInfo?.Version ?? "");
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Shell execution is needed for the runas verb to take effect; elevation is
                // requested only when the install path contains "Program Files".
                processInfo.UseShellExecute = true;
                if (currentDir.Contains("Program Files"))
                {
                    processInfo.Verb = "runas";
                }
            }
            else
            {
                processInfo.UseShellExecute = false;
            }

            System.Diagnostics.Process.Start(processInfo);

            // After an 800 ms pause, the application terminates with exit code 0 while the updater
            // keeps running with this process's id.
            await Task.Delay(800);
            System.Environment.Exit(0);
        }
        catch (Exception ex)
        {
            await ShowMessage("Unable to start the upgrade program: " + ex.Message, "Updater");
        }
    }
    /// <summary>
    /// Probes write access by creating and deleting a randomly named file; any exception, including
    /// a failed delete, yields false.
    /// </summary>
    private bool CanWriteDirectory(string path)
    {
        try
        {
            var testFile = Path.Combine(path, Path.GetRandomFileName());
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Read once from the executing assembly's version, falling back to 1.0.0 when none is set. A
    /// Major of 0 also switches HttpUtil to the test endpoint.
    /// </summary>
    public static Version CurrentLocalVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version("1.0.0");
    /// <summary>
    /// Requires Assets/Updater/resourceName to exist, otherwise it throws FileNotFoundException. It
    /// copies every file in that file's folder into targetDir, overwriting existing files, then
    /// recurses into each subfolder with a matching destination path.
    /// </summary>
    static void ExtractEmbeddedResource(string resourceName, string targetDir)
    {
        var basePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Updater", resourceName);
        if (!File.Exists(basePath))
        {
            throw new FileNotFoundException($"Embedded resource '{resourceName}' not found.");
        }
        var resourceDir = Path.GetDirectoryName(basePath);
        foreach (var file in Directory.GetFiles(resourceDir))
        {
            string destPath = Path.Combine(targetDir, Path.GetFileName(file));
            File.Copy(file, destPath, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(resourceDir))
        {
            string destPath = Path.Combine(targetDir, Path.GetFileName(dir));
            ExtractEmbeddedResource(dir, destPath);
        }
    }
}
