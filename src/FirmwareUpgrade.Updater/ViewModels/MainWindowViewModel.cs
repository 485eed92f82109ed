/*
 * Replaces an installed copy of the main program with a downloaded package and reports each stage
 * through observable properties. Initialize stores the four arguments and starts
 * ExecuteUpdateFlowAsync, which runs in order: wait for the main process to exit, download the zip
 * to a temporary folder, extract and install it, then show the result. The download and install
 * steps share _tempZipPath, and both run with no retries. macOS .app bundles are swapped whole,
 * while other layouts are copied file by file over the install folder, skipping the updater's own
 * executable. LaunchMainApp starts the installed program for the current platform and then ends
 * this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FirmwareUpgrade.Updater.Enum;
using System.Runtime.InteropServices;
using System.IO.Compression;
using Serilog;
using FirmwareUpgrade.Updater.Util;

namespace FirmwareUpgrade.Updater.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    [ObservableProperty]
    private string _statusMessage = "Downloading update package...";

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private double _installProgress;

    [ObservableProperty]
    private bool _isUpdateComplete;

    /// <summary>
    /// Starts true so the busy state shows from the first frame; both outcomes of
    /// ExecuteUpdateFlowAsync set it to false.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateing = true;
    [ObservableProperty]
    private MessageImageEnum _imageMessageType;
    [ObservableProperty]
    private string? _showMessage;
    /// <summary>
    /// Process id of the main program, which WaitForMainAppExitAsync polls before any file is
    /// touched.
    /// </summary>
    private int _mainAppPid;
    private string _downloadUrl;
    private string _installDirectory;
    /// <summary>
    /// Set only by Initialize, so the download and install steps need Initialize to have run first.
    /// </summary>
    private string _tempZipPath;
    private string? _version;

    /// <summary>
    /// Empty placeholders keep the string fields non-null until Initialize supplies the real
    /// values.
    /// </summary>
    public MainWindowViewModel()
    {
        _downloadUrl = ""; 
        _installDirectory = "";
        _version = "";
    }

    public void Initialize(int mainAppPid, string downloadUrl, string installDirectory,string version)
    {
        _mainAppPid = mainAppPid;
        _downloadUrl = downloadUrl;
        _installDirectory = installDirectory;
        // Each run gets a fresh temporary subdirectory, so a leftover zip from another run cannot
        // share this path.
        _tempZipPath = Path.Combine(Directory.CreateTempSubdirectory("FirmwareUpgrade").FullName, "update_package.zip");
        _version = version;

        // Not awaited; ExecuteUpdateFlowAsync turns exceptions from every step into the failure
        // message instead of letting them escape.
        _ = ExecuteUpdateFlowAsync();
    }

    private async Task ExecuteUpdateFlowAsync()
    {
        try
        {
            // Files of the main program are only replaced after it has exited or the wait has
            // ended.
            await WaitForMainAppExitAsync();

            StatusMessage = "Downloading update package...";
            await DownloadUpdateAsync();

            StatusMessage = "Replacing files...";
            await InstallUpdateAsync();

            StatusMessage = "Update complete, starting up...";
            // The one-second pause keeps the last status text on screen before the result view
            // takes over.
            await Task.Delay(1000);
            IsUpdateing = false;
            ImageMessageType = MessageImageEnum.Success;
            ShowMessage = "Software upgrade succeeded";
            // Set last, after the image and message, so the completed view appears with its
            // content already filled in.
            IsUpdateComplete = true;
        }
        catch (Exception ex)
        {
            // Any exception from waiting, downloading or installing ends here, and its message is
            // shown with the "Update failed: " prefix.
            IsUpdateComplete = true;
            IsUpdateing = false;
            ImageMessageType = MessageImageEnum.Failure;
            ShowMessage = "Update failed: " + ex.Message;
            Log.Error(ex.ToString());
            GoogleAnalyticsService.TrackEventAsync("top_right_upgrade_new_version_fail",
                new { new_version = _version, fail_cause = ex.Message });
        }
    }

    private async Task WaitForMainAppExitAsync()
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, and the catch
            // below treats that as already exited.
            var mainProcess = Process.GetProcessById(_mainAppPid);
            // If the process is still running after 15 seconds, Task.Delay throws a cancellation
            // exception that is not caught here, so the flow ends in its failure branch.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)); // 等待15秒
            while (!mainProcess.HasExited)
            {
                StatusMessage = "Waiting for the main program to exit...";
                // Polls every 500 ms, so at most about 30 checks happen before the 15-second token
                // cancels.
                await Task.Delay(500, cts.Token);
            }
        }
        catch (ArgumentException) { /* 进程不存在，直接放行 */ }
    }

    private async Task DownloadUpdateAsync()
    {
        // 确保开始下载前，旧的临时压缩包已被彻底删除
        if (File.Exists(_tempZipPath))
        {
            File.Delete(_tempZipPath);
        }
        Log.Information("开始下载");
        using var client = new HttpClient();
        // One hour leaves room for large packages on slow links.
        client.Timeout = TimeSpan.FromHours(1);

        // ResponseHeadersRead returns once the headers arrive, so the body can be streamed in
        // chunks and progress updated as it comes.
        using var response = await client.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // ContentLength is null when the server sends no length; progress and the length check
        // below then stay inactive.
        long? totalBytes = response.Content.Headers.ContentLength;
        Log.Information($"下载总长度{totalBytes}");
        await using var stream = await response.Content.ReadAsStreamAsync();

        // 使用 FileShare.None 确保文件独占，FileMode.Create 会清空类型为之前崩掉产生的残缺文件
        await using var fileStream = new FileStream(_tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        long totalRead = 0;
        int read;

        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, read);
            totalRead += read;
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                // Percent of the announced length; for example 524,288 of 2,097,152 bytes gives
                // 25.
                DownloadProgress = ((double)totalRead / totalBytes.Value) * 100;
            }
        }
        Log.Information($"下载实际长度{totalRead}");
        // A stream that ends early without an error still leaves a short file, so the byte count
        // is compared with the announced length and a mismatch fails the update before extraction.
        if (totalBytes.HasValue && totalBytes.Value > 0 && totalRead != totalBytes.Value)
        {
            throw new IOException($"Network transmission interrupted! Expected to download {totalBytes.Value} bytes, but only {totalRead} bytes were actually downloaded.");
        }
        await fileStream.FlushAsync();
        Log.Information("下载完成");
        // Forces 100 even when no length was announced and the bar never moved.
        DownloadProgress = 100;
    }

    private async Task InstallUpdateAsync()
    {
        Log.Information(_installDirectory);

        // Runs on a worker thread, since extraction and copying are blocking file operations.
        await Task.Run(() =>
        {
            // 安全保护：拦截 DMG 挂载目录触发底层权限错误，杜绝静默崩溃
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Paths under /Volumes/ and AppTranslocation are rejected before any extraction
                // work starts.
                if (_installDirectory.StartsWith("/Volumes/", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The app is currently running from a read-only disk image (DMG). Please drag the app to your Applications folder before updating.");
                }
                if (_installDirectory.Contains("/AppTranslocation/", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The app is currently running in system quarantine mode. Please restart the app from the Applications folder and try again.");
                }
            }
            // A macOS path containing ".app" is treated as a bundle, and the bundle root, not the
            // inner folder, becomes the target.
            bool IsMacBundle = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && _installDirectory.Contains(".app");
            var realInstallDir = IsMacBundle ? GetAppBundleRootPath(_installDirectory) : _installDirectory;
            // The "N" format gives 32 hex digits with no dashes, so each run extracts into its own
            // folder.
            var tempExtractPath = Path.Combine(Path.GetTempPath(), "UpdateExtract_" + Guid.NewGuid().ToString("N"));

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(_tempZipPath))
                {
                    int totalEntries = archive.Entries.Count;
                    int processed = 0;
                    bool isUnixSystem = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                    string extractRoot = Path.GetFullPath(tempExtractPath);
                    // The trailing separator keeps the prefix test exact: without it a sibling
                    // such as "UpdateExtract_ab2" would pass a check against "UpdateExtract_ab".
                    if (!extractRoot.EndsWith(Path.DirectorySeparatorChar))
                    {
                        extractRoot += Path.DirectorySeparatorChar;
                    }
                    // Windows paths compare without case; other systems compare exactly.
                    var pathComparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal;
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries have an empty Name and are skipped; their folders are
                        // created when a file inside them is extracted.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        // GetFullPath resolves ".." segments, so an entry like "../x" lands
                        // outside extractRoot and is refused by the check below.
                        var destinationPath = Path.GetFullPath(Path.Combine(tempExtractPath, entry.FullName));
                        if (!destinationPath.StartsWith(extractRoot, pathComparison))
                        {
                            throw new IOException($"Archive entry is outside the extraction folder: {entry.FullName}");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                        // A macOS bundle is replaced whole below, so it keeps the updater it brings.
                        if (IsMacBundle || !IsUpdaterExecutable(destinationPath))
                        {
                            entry.ExtractToFile(destinationPath, true);

                            if (isUnixSystem)
                            {
                                RestoreUnixExecutionPermission(destinationPath, entry);
                            }
                        }
                        processed++;
                        // Extraction fills 0 to 90 percent, leaving the rest for the final step;
                        // for example 45 of 50 entries gives 81.
                        InstallProgress = ((double)processed / totalEntries) * 90;
                    }

                    if (IsMacBundle)
                    {
                        // The first .app found anywhere in the extracted tree is used; with none,
                        // the whole extract folder is moved as the bundle.
                        var extractedApps = Directory.GetDirectories(tempExtractPath, "*.app", SearchOption.AllDirectories);
                        string sourceAppToMove = extractedApps.Length > 0 ? extractedApps[0] : tempExtractPath;
                        Log.Information(sourceAppToMove);
                        // Directory.Move throws when the destination exists, so the old bundle is
                        // deleted first.
                        if (Directory.Exists(realInstallDir))
                        {
                            Directory.Delete(realInstallDir, true);
                        }
                        Directory.Move(sourceAppToMove, realInstallDir);
                    }
                    else
                    {
                        Log.Information(realInstallDir);
                        Log.Information(tempExtractPath);

                        // Files in the install folder that the package does not contain are left
                        // in place.
                        CopyDirectoryRecursive(tempExtractPath, realInstallDir);
                        GoogleAnalyticsService.TrackEventAsync("top_right_upgrade_new_version_success",
                        new { new_version = _version });
                    }

                    // 检查并清除隔离标记，解决文件无反应/全白的问题
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // Both calls log their own failures and return, so the install still
                        // counts as done.
                        RemoveMacQuarantineAttribute(realInstallDir);
                        RefreshMacLaunchServices(realInstallDir);
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike; a failed delete is ignored and does not hide
                // the original exception.
                if (Directory.Exists(tempExtractPath))
                {
                    try { Directory.Delete(tempExtractPath, true); } catch { /* 清理缓存失败可忽略 */ }
                }
            }
        });

        // Set after the worker finishes, back on the calling context.
        InstallProgress = 100;
    }
    /// <summary>
    /// Copies every file under sourceDir to the same relative path under targetDir, overwriting
    /// existing files and skipping any file whose name matches the updater.
    /// </summary>
    private void CopyDirectoryRecursive(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        Log.Information("正在替换");
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            // For example "lib/a.so" under the source maps to targetDir/lib/a.so.
            string relativePath = Path.GetRelativePath(sourceDir, file);
            string targetFilePath = Path.Combine(targetDir, relativePath);
            if (IsUpdaterExecutable(targetFilePath)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
            File.Copy(file, targetFilePath, true);

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                EnsureUnixExecutablePermission(targetFilePath);
            }
        }
        Log.Information("正在结束");
    }

    /// <summary>
    /// Matches by file name only; on Windows the ".exe" names match without case, elsewhere the
    /// extensionless names match exactly.
    /// </summary>
    private bool IsUpdaterExecutable(string path)
    {
        string fileName = Path.GetFileName(path);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return fileName.Equals("Updater.exe", StringComparison.OrdinalIgnoreCase) || fileName.Equals("FirmwareUpgrade.Updater.exe", StringComparison.OrdinalIgnoreCase);
        }
        return fileName.Equals("Updater", StringComparison.Ordinal) || fileName.Equals("FirmwareUpgrade.Updater", StringComparison.Ordinal);
    }
    // 核心防御方法：安全地读取/还原 ZIP 中剔除的可执行权限
    private void RestoreUnixExecutionPermission(string filePath, ZipArchiveEntry entry)
    {
        try
        {
            // A zip made on Unix stores the file mode in the upper 16 bits of ExternalAttributes;
            // the mask keeps the permission bits. For example mode 0755 gives 0x1ED.
            var unixAttributes = (entry.ExternalAttributes >> 16) & 0xFFF;
            // 0x49 is octal 0111, the execute bits for user, group and other; 0x1ED & 0x49 is
            // 0x49, so the file counts as executable.
            bool hasExecBits = (unixAttributes & 0x49) != 0;

            // Extensionless files get execute rights even when the zip kept no mode, for archives
            // made on Windows.
            if (hasExecBits || string.IsNullOrEmpty(Path.GetExtension(filePath)))
            {
                // The mode set here is 0755.
                File.SetUnixFileMode(filePath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
        }
        catch
        {
            try
            {
                // The chmod fallback only covers extensionless files, and any failure is swallowed
                // so extraction goes on.
                if (string.IsNullOrEmpty(Path.GetExtension(filePath)))
                {
                    Process.Start(new ProcessStartInfo("chmod") { ArgumentList = { "+x", filePath } })?.WaitForExit();
                }
            }
            catch { /* 静默处理保护，即使权限初始化失败也不阻断核心程序覆盖 */ }
        }
    }
    private void RemoveMacQuarantineAttribute(string targetPath)
    {
        try
        {
            // Strips inner paths so xattr runs recursively over the whole bundle.
            string bundleRoot = GetAppBundleRootPath(targetPath);
            var startInfo = new ProcessStartInfo
            {
                FileName = "xattr",
                ArgumentList = { "-r", "-d", "com.apple.quarantine", bundleRoot },
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? proc = Process.Start(startInfo);
            proc?.WaitForExit();
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString());
        }
    }
    private void RefreshMacLaunchServices(string targetPath)
    {
        try
        {
            string bundleRoot = GetAppBundleRootPath(targetPath);

            // lsregister with -f re-registers the bundle with Launch Services.
            var lsRegisterPath = "/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister";
            var startInfo = new ProcessStartInfo
            {
                FileName = lsRegisterPath,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add(bundleRoot);

            using Process? proc = Process.Start(startInfo);
            proc?.WaitForExit();
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString());
        }
    }
    /// <summary>
    /// Cuts after the first ".app", ignoring case; for example
    /// "/Applications/FirmwareUpgrade.app/Contents/MacOS" gives
    /// "/Applications/FirmwareUpgrade.app". Paths without ".app" are returned unchanged.
    /// </summary>
    private string GetAppBundleRootPath(string path)
    {
        int index = path.IndexOf(".app", StringComparison.OrdinalIgnoreCase);
        if (index != -1)
        {
            // 精准截断到 .app 为止，丢弃后续所有内部子路径（如 /Contents/Frameworks/...）
            return path.Substring(0, index + 4);
        }
        return path;
    }
    [RelayCommand]
    private void LaunchMainApp()
    {
        // The launched program is looked up by this base name on every platform.
        string mainAppName = "FirmwareUpgrade";
        GoogleAnalyticsService.TrackEventAsync("upgrade_finish_start_use_click",
                   new { new_version = _version });
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var exePath = Path.Combine(_installDirectory, mainAppName + ".exe");
            // A missing executable throws out of the command after the failure event is sent, and
            // Environment.Exit is not reached.
            if (!File.Exists(exePath))
            {
                GoogleAnalyticsService.TrackEventAsync("top_right_upgrade_new_version_fail",
                new { new_version = _version, fail_cause = $"Main program file not found: {exePath}" });
                throw new FileNotFoundException($"Main program file not found: {exePath}");
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false
            });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // 唯一判定标准：文件路径或目标结构是否带有 .app 后缀
            // 如果探测到在 .app 包结构里运行（由参数带入或自身路径），杜绝二次拼接拿到空白容器：
            string appBundlePath = _installDirectory.Contains(".app")
                ? GetAppBundleRootPath(_installDirectory) // 已经是 .app 路径
                : Path.Combine(_installDirectory, mainAppName + ".app"); // 外部探测兜底

            // When the bundle folder is missing, the install folder is treated as holding a bare
            // executable named mainAppName.
            if (Directory.Exists(appBundlePath))
            {
                // ==== .app 场景调起指令 ====
                string internalExePath = Path.Combine(appBundlePath, "Contents", "MacOS", mainAppName);
                // Execute rights are set again before launch, in case the copy or move lost them.
                EnsureMacExecutablePermission(internalExePath);

                // "open -n" asks macOS to start a new instance of the bundle.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { "-n", appBundlePath }, // 标准 macOS 拉起包：用 open 瞬间拉起，脱离 Updater 的杀无判定
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(startInfo);
            }
            else
            {
                // ==== 纯绿色单文件包场景调起 ====
                string rawExePath = Path.Combine(_installDirectory, mainAppName);
                EnsureMacExecutablePermission(rawExePath);

                Process.Start(new ProcessStartInfo
                {
                    FileName = rawExePath,
                    WorkingDirectory = Path.GetDirectoryName(rawExePath),
                    UseShellExecute = false
                });
            }
        }
        else
        {
            // Linux and any other non-Windows, non-macOS system take this branch.
            if (string.IsNullOrEmpty(_installDirectory))
            {
                GoogleAnalyticsService.TrackEventAsync("upgrade_finish_start_use_click_fail",
                    new { new_version = _version, fail_cause = $"Install directory argument is missing or empty." });
                throw new InvalidOperationException("Install directory argument is missing or empty.");
            }

            // 1. 优先尝试不带后缀的标准拼接（兼容带有或不带有 Avalonia 的标准环境）
            var exePath = Path.Combine(_installDirectory, mainAppName);

            // 2. 如果标准拼接找不到（针对 Linux Avalonia 产物通常带 .Desktop 的情况），执行目录模式匹配探测
            if (!File.Exists(exePath))
            {
                // 获取安装目录下所有的顶层文件
                var files = Directory.GetFiles(_installDirectory, "*", SearchOption.TopDirectoryOnly);

                // 寻找与主程序同名（忽略大小写）的文件
                var candidateExe = files.FirstOrDefault(f =>
                    Path.GetFileName(f).Equals(mainAppName, StringComparison.OrdinalIgnoreCase));

                // The case-insensitive match accepts a file named, for example, "firmwareupgrade".
                if (candidateExe != null)
                {
                    exePath = candidateExe;
                }
                else
                {
                    GoogleAnalyticsService.TrackEventAsync("upgrade_finish_start_use_click_fail",
                    new { new_version = _version, fail_cause = $"[Linux] Main program file not found: {exePath}. Existing files in dir: {string.Join(", ", files.Select(Path.GetFileName))}" });
                    // The message lists the top-level files found, to show what the folder held.
                    throw new FileNotFoundException($"[Linux] Main program file not found: {exePath}. Existing files in dir: {string.Join(", ", files.Select(Path.GetFileName))}");
                }
            }

            // Only sets the Unix mode on the file, so it applies on Linux as well.
            EnsureMacExecutablePermission(exePath);

            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false
            });
        }

        // 执行完操作直接退出，释放安装文件锁
        Environment.Exit(0);
    }
    /// <summary>
    /// Returns the folder of this process's executable unless that path contains ".net", otherwise
    /// fallbackDir.
    /// </summary>
    private string GetRealInstallDir(string fallbackDir)
    {
        // 优先尝试通过 ProcessPath 自身所在绝对路径感知
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath))
        {
            var dir = Path.GetDirectoryName(processPath);
            // 如果路径不含 .net / dotnet 开发缓存特征，即视为用户真实传入的安装目录
            if (!string.IsNullOrEmpty(dir) && !dir.Contains(".net"))
            {
                return dir;
            }
        }
        return fallbackDir;
    }

    /// <summary>
    /// Gives a file mode 0755; if setting it directly fails, runs "chmod +x" and ignores any
    /// failure. Missing files are skipped.
    /// </summary>
    private void EnsureMacExecutablePermission(string filePath)
    {
        if (!File.Exists(filePath)) return;
        try
        {
            File.SetUnixFileMode(filePath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch
        {
            try
            {
                using Process? chmodProc = Process.Start(new ProcessStartInfo("chmod") { ArgumentList = { "+x", filePath } });
                chmodProc?.WaitForExit();
            }
            catch { /* 静默处理保护 */ }
        }
    }

    // 修复 Linux 环境下 UnauthorizedAccessException 权限不足的问题
    private void EnsureUnixExecutablePermission(string filePath)
    {
        // Only extensionless files and files named "FirmwareUpgrade" get mode 0755; others keep
        // what File.Copy gave them, and errors are swallowed.
        try
        {
            var fileName = Path.GetFileName(filePath);
            // 如果没有后缀名（即为 Linux 无后缀原生可执行文件），强制授予完整可执行位权限
            if (string.IsNullOrEmpty(Path.GetExtension(filePath)) || fileName.Equals("FirmwareUpgrade", StringComparison.OrdinalIgnoreCase))
            {
                File.SetUnixFileMode(filePath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
        }
        catch
        {
            // 静默处理保护
        }
    }
}
