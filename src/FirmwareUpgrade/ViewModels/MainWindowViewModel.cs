/*
 * Backs the main firmware-upgrade window. It lists serial ports, holds the chosen device spec and
 * either an online version or a local file, and starts an upgrade in a modal progress dialog. The
 * constructor picks the default spec and port, then starts a background check for a newer app
 * version. Choosing a spec raises ShowAlertMsg, whose getter reloads the alert text, clears the
 * local file and fetches that spec's online versions. Upgrade validates the port, the spec and the
 * firmware source, builds a ProgressBarViewModel, and relies on its OnUpgradeHandler event to
 * reach ShowUpgradeResult, which re-enables upgrading and shows the outcome. Every analytics event
 * passes through UploadGA, which sends nothing without the user's consent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FirmwareUpgrade.Enum;
using FirmwareUpgrade.Models;
using FirmwareUpgrade.Util;
using FirmwareUpgrade.Views;
using ZentaRo.Models;
using ZentaRo.Util;
using Ursa.Controls;

namespace FirmwareUpgrade.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// File-picker filter for .bin firmware images; OpenFile offers it for every spec except the
    /// two Ids that switch to DplFile.
    /// </summary>
    private static FilePickerFileType BinFile { get; } = new("Bin Files")
    {
        Patterns = new[] { "*.bin" },
        AppleUniformTypeIdentifiers = new[] { "public.bin" },
        MimeTypes = new[] { "application/x-binary" }
    };

    /// <summary>
    /// Alternative picker filter, offered only when the selected spec Id is one of the two that
    /// OpenFile checks.
    /// </summary>
    private static FilePickerFileType DplFile { get; } = new("Dpl Files")
    {
        Patterns = new[] { "*.dpl" },
        AppleUniformTypeIdentifiers = new[] { "public.dpl" },
        MimeTypes = new[] { "application/x-binary" }
    };

    /// <summary>
    /// Rebuilt on each LoadPortList call; each item carries the port name as both its text and its
    /// value.
    /// </summary>
    [ObservableProperty] private ObservableCollection<VMItem> _portList;
    [ObservableProperty] private VMItem _port;

    /// <summary>
    /// A change here also raises ShowAlertMsg, and reading ShowAlertMsg is what refreshes the alert
    /// text, the local file path and the online version list for the new spec.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAlertMsg))]
    private SpecModel _specModel;

    [ObservableProperty] private double _currentProgress;
    [ObservableProperty] private bool _showProgressBar;
    /// <summary>
    /// Upgrade clears this before opening a dialog; only the unsupported-platform branch and
    /// ShowUpgradeResult set it back to true.
    /// </summary>
    [ObservableProperty] private bool _canUpgrade;
    [ObservableProperty] private bool _supportRefashData;

    /// <summary>
    /// Its Value is the data-type code that Upgrade passes on; a Value of "2222" turns
    /// IsLocalUpload on through OnUpdateFileDataTypeChanged.
    /// </summary>
    [ObservableProperty] private VMItem _updateFileDataType;
    [ObservableProperty] private bool _isLocalUpload;

    /// <summary>
    /// Replaced as a whole by GetOnlineVersionList when a fetch succeeds; left unchanged when the
    /// fetch fails.
    /// </summary>
    [ObservableProperty] private ObservableCollection<OnlineVersionModel> _onlineVerList;

    [ObservableProperty] private OnlineVersionModel _onlineVer;

    // true when a new version is available (drives the upgrade icon)
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(UpgradeIcon))]
    private bool _haveNewVer;

    [ObservableProperty] private string _softVersion;

    /// <summary>
    /// In local mode this is the firmware source that Upgrade hands to the progress dialog; it is
    /// emptied whenever ShowAlertMsg is read.
    /// </summary>
    [ObservableProperty] public string _filePath;

    [ObservableProperty] public List<VMItem> _updateFileDataTypeList;

    [ObservableProperty] private string _alertMsg = "";

    /// <summary>
    /// Recomputed on every read, so each read runs _IsShowAlertMsg together with all of its side
    /// effects.
    /// </summary>
    public bool ShowAlertMsg => _IsShowAlertMsg();

    /// <summary>
    /// Starts true, so Upgrade uses the selected online version as the firmware source until the
    /// user switches to local.
    /// </summary>
    [ObservableProperty] private bool _isOnlineVersion = true;

    /// <summary>
    /// 升级图标：有新版本时显示 IconUpgrade_New，否则显示 IconUpgrade
    /// </summary>
    public Bitmap UpgradeIcon
    {
        get
        {
            // The lookup uses the app's current theme variant, so a theme-specific bitmap wins
            // when one is defined. The getter returns null when there is no application, the key
            // is missing, or the resource is not a Bitmap.
            string resourceKey = HaveNewVer ? "IconUpgrade_New" : "IconUpgrade";
            if (Application.Current != null &&
                Application.Current.TryFindResource(resourceKey, Application.Current.ActualThemeVariant,
                    out var resource))
            {
                return resource as Bitmap;
            }

            return null;
        }
    }

    public ICommand RefreshPortCommand { get; set; }

    public List<SpecModel> SpecList { get; }

    public MainWindowViewModel()
    {
        if (UpdateWorkflow.CurrentLocalVersion.Major == 0)
        {
            SoftVersion = UpdateWorkflow.CurrentLocalVersion.ToString();
        }
        else
        {
            SoftVersion =
                $"{UpdateWorkflow.CurrentLocalVersion.Major}.{UpdateWorkflow.CurrentLocalVersion.Minor}.{UpdateWorkflow.CurrentLocalVersion.Build}";
        }
        RefreshPortCommand = new RelayCommand(LoadPortList);
        CanUpgrade = true;
        SpecList = GetSpecList();
        // When no spec has that Id, an empty SpecModel is used, so SpecModel is never null once
        // construction finishes.
        SpecModel = SpecList?.Find(l => l.Id == "EZTALK5") ?? new SpecModel();
        UpdateFileDataTypeList = new List<VMItem>
        {
            new ("Download Application to the Flash", "1111"),
        };
        UpdateFileDataType = UpdateFileDataTypeList.First();
        SupportRefashData = false;
        // Set through the field, not the property, so OnIsAgreeTermsChanged does not fire and
        // rewrite settings at startup. It must come before the first UploadGA call, which reads
        // consent.
        _isAgreeTerms = SettingsService.LoadSettings().IsAnalyticsConsentGranted;
        UploadGA("screen_view", new { Spec = SpecModel?.Name ?? "" });
        LoadPortList();
        // Not awaited: the constructor returns while the check runs, and HaveNewVer is updated
        // later.
        CheckNewVersionAsync();
    }

    /// <summary>
    /// 检查是否有新版本
    /// </summary>
    private async Task CheckNewVersionAsync()
    {
        try
        {
            var workflow = new UpdateWorkflow();
            var info = await workflow.GetUpdateInfo();
            // A reply with no version or no download URL counts as no update.
            if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.FileUrl))
            {
                HaveNewVer = false;
                return;
            }
            if (Version.TryParse(info.Version, out var latest))
                HaveNewVer = latest > UpdateWorkflow.CurrentLocalVersion;
            else
                HaveNewVer = false;
        }
        catch
        {
            HaveNewVer = false;
        }
    }

    /// <summary>
    ///使用在线版本
    /// </summary>
    [RelayCommand]
    private void GetOnlineVersion()
    {
        // Only records analytics events; no state of this view model changes.
        UploadGA("upgrade_mode_select", new { Spec = SpecModel?.Name ?? "" });
        UploadGA("upgrade_mode_online_select", new { Spec = SpecModel?.Name ?? "" });
    }

    /// <summary>
    /// 使用本地升級檔
    /// </summary>
    [RelayCommand]
    private void SetLocalUpload()
    {
        // Only records analytics events; no state of this view model changes.
        UploadGA("upgrade_mode_select", new { Spec = SpecModel?.Name ?? "" });
        UploadGA("upgrade_mode_local_select", new { Spec = SpecModel?.Name ?? "" });
    }

    /// <summary>
    /// 打开用户协议页面
    /// </summary>
    [RelayCommand]
    public void OpenTerms()
    {
        string url = "https://app.vendor.example/app/single/terms-of-use-privacy-policy";
        try
        {
            // Each platform's own launcher opens the page: shell execute on Windows, xdg-open on
            // Linux, open on macOS. Other platforms do nothing, and a failed launch is swallowed.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
            }
        }
        catch
        {
            // 忽略无浏览器场景
        }
    }

    /// <summary>
    /// 刷新版本
    /// </summary>
    [RelayCommand]
    private async Task RefreshSoftVer()
    {
        var workflow = new UpdateWorkflow();
        // Delegates the whole check to UpdateWorkflow; no property of this view model changes
        // here.
        await workflow.CheckAndPerformUpdateAsync();
    }

    /// <summary>
    /// 更新
    /// </summary>
    [RelayCommand]
    private async Task Upgrade()
    {
        await UploadGA("bottom_start_upgrade_btn_click", new { Spec = SpecModel?.Name ?? "" });
        await UploadGA(IsOnlineVersion ? "online_upgrade_btn_click" : "local_upgrade_btn_click",
            new { Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "" });
        // The checks run in order: port, spec, online version, local file. Each failure shows a
        // notification, logs two analytics events and returns before CanUpgrade is touched, so
        // upgrading stays enabled.
        if (Port == null || string.IsNullOrEmpty(Port.Value))
        {
            await ShowNotificationMsg("Please select serial port", NotificationType.Error);
            await UploadGA("local_upgrade_file_read_fail",
                new { Spec = SpecModel?.Name ?? "", Result_msg = SpecModel?.Name + " Serial port not selected" });
            await UploadGA(IsOnlineVersion ? "online_upgrade_firmware_fail" : "local_upgrade_firmware_fail",
                new
                {
                    Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "",
                    Result_msg = SpecModel?.Name + " Serial port not selected"
                });
            return;
        }

        // Checked after the port, so a missing port is the first problem reported.
        if (SpecModel == null)
        {
            await ShowNotificationMsg("Operation aborted: No Spec specified", NotificationType.Error);
            await UploadGA("local_upgrade_file_read_fail",
                new { Spec = SpecModel?.Name ?? "", Result_msg = SpecModel?.Name + " No Spec specified" });
            await UploadGA(IsOnlineVersion ? "online_upgrade_firmware_fail" : "local_upgrade_firmware_fail",
                new
                {
                    Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "",
                    Result_msg = SpecModel?.Name + " No Spec specified"
                });
            return;
        }

        if (IsOnlineVersion)
        {
            // Online mode needs a selected version that carries a download URL.
            if (OnlineVer == null || OnlineVer.FileUrl == null)
            {
                await ShowNotificationMsg("No Online firmware to upgrade has been selected", NotificationType.Error);
                await UploadGA("local_upgrade_file_read_fail",
                    new
                    {
                        Spec = SpecModel?.Name ?? "",
                        Result_msg = SpecModel?.Name + " No Online firmware to upgrade has been selected"
                    });
                await UploadGA(IsOnlineVersion ? "online_upgrade_firmware_fail" : "local_upgrade_firmware_fail",
                    new
                    {
                        Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "",
                        Result_msg = SpecModel?.Name + " No Online firmware to upgrade has been selected"
                    });
                return;
            }
        }

        // Applies only when IsLocalUpload is set, independently of the online check above.
        if (IsLocalUpload && string.IsNullOrWhiteSpace(FilePath))
        {
            await ShowNotificationMsg("No firmware to upgrade has been selected", NotificationType.Error);
            await UploadGA("local_upgrade_file_read_fail",
                new
                {
                    Spec = SpecModel?.Name ?? "",
                    Result_msg = SpecModel?.Name + " No firmware to upgrade has been selected"
                });
            await UploadGA(IsOnlineVersion ? "online_upgrade_firmware_fail" : "local_upgrade_firmware_fail",
                new
                {
                    Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "",
                    Result_msg = SpecModel?.Name + " No firmware to upgrade has been selected"
                });
            return;
        }

        // The type code is the selected data type's Value, or "1111" when nothing is selected. For
        // the two spec Ids below it is remapped to "1", or to "2" when "2222" is selected, so the
        // default "1111" entry on those specs yields "1".
        var type = "1111";
        if (UpdateFileDataType != null)
        {
            type = UpdateFileDataType.Value;
        }

        if (SpecModel.Id == "EZTALK2S" || SpecModel.Id == "EZTALK4S")
        {
            type = "1";
            if (UpdateFileDataType is { Value: "2222" })
            {
                type = "2";
            }
        }

        // By this point online mode is known to have a URL, so online uses OnlineVer.FileUrl and
        // any other case uses FilePath.
        var filePath = IsOnlineVersion && OnlineVer != null && !string.IsNullOrEmpty(OnlineVer.FileUrl)
            ? OnlineVer.FileUrl
            : FilePath;

        var progressBarViewModel = new ProgressBarViewModel(Port, filePath, SpecModel, IsOnlineVersion, type);
        // Cleared before any dialog opens; every exit from this method after this point has to
        // restore it, directly or through ShowUpgradeResult.
        CanUpgrade = false;
        // Browser, Android and iOS get an overlay message instead of the window dialog. The
        // upgrade is abandoned and CanUpgrade is restored at once.
        if (System.OperatingSystem.IsBrowser() || System.OperatingSystem.IsAndroid() ||
            System.OperatingSystem.IsIOS())
        {
            await MessageBox.ShowOverlayAsync(
                "Window dialogs are not supported on this platform. Please use overlay dialogs instead.",
                icon: MessageBoxIcon.None, button: MessageBoxButton.OK);
            await UploadGA(IsOnlineVersion ? "online_upgrade_firmware_fail" : "local_upgrade_firmware_fail",
                new
                {
                    Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "",
                    Result_msg = "Window dialogs are not supported on this platform. Please use overlay dialogs instead"
                });
            CanUpgrade = true;
            return;
        }

        // The progress dialog has no buttons and hides its close button.
        var options = new DialogOptions()
        {
            Title = "New Version",
            Mode = DialogMode.None,
            Button = DialogButton.None,
            IsCloseButtonVisible = false,
            ShowInTaskBar = false
        };
        // Subscribed before ShowModal, which waits until the progress dialog closes.
        // ShowUpgradeResult is the only place that sets CanUpgrade back to true after an upgrade
        // starts.
        progressBarViewModel.OnUpgradeHandler += ShowUpgradeResult;


        await Dialog.ShowModal<ProgressBarView, ProgressBarViewModel>(progressBarViewModel,
            options: options);
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="returnResult"></param>
    public async void ShowUpgradeResult(object sender, ReturnResult returnResult)
    {
        // CanUpgrade is restored before anything else, so the button is usable again whatever the
        // outcome. On failure, the logged message is the spec name, a space, then ResultMessage.
        CanUpgrade = true;
        if (returnResult.Success)
        {
            UploadGA("firmware_upgrade_success", new { Spec = SpecModel?.Name ?? "" });
            UploadGA(IsOnlineVersion ? "online_upgrade_firmware_success" : "local_upgrade_firmware_success",
                new { Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "" });
        }
        else
        {
            UploadGA(IsOnlineVersion ? "online_upgrade_firmware_fail" : "local_upgrade_firmware_fail",
                new
                {
                    Spec = SpecModel?.Name ?? "", Version = OnlineVer?.Version ?? "",
                    Result_msg = SpecModel?.Name + " " + returnResult.ResultMessage
                });
        }

        // Posting to the UI thread lets the result dialog open no matter which thread raised
        // OnUpgradeHandler.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Success selects the success image; any other result selects the failure image.
            var resultMessageViewModel = new MessageShowViewModel(returnResult.ResultMessage, true,
                returnResult.Success ? MessageImageEnum.Success : MessageImageEnum.Failure);
            var options = new DialogOptions()
            {
                Title = "New Version",
                Mode = DialogMode.None,
                Button = DialogButton.None,
                IsCloseButtonVisible = true,
                ShowInTaskBar = false
            };
            await Dialog.ShowModal<MessageShowView, MessageShowViewModel>(resultMessageViewModel, options: options);
        });
    }

    /// <summary>
    /// 显示消息
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public async Task ShowNotificationMsg(string msg, NotificationType type)
    {
        try
        {
            // Does nothing while no NotificationManager is assigned, and exceptions are swallowed,
            // so callers can await it without guarding.
            if (NotificationManager != null)
            {
                NotificationManager.Position = NotificationPosition.TopCenter;
            }

            // The title is empty and the text goes in the body; the notification disappears after
            // 10 seconds.
            NotificationManager?.Show(
                new Ursa.Controls.Notification("", msg),
                type: type,
                expiration: TimeSpan.FromSeconds(10),
                showIcon: true
            );
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Assigned from outside this class; until then every notification is dropped.
    /// </summary>
    public Ursa.Controls.WindowNotificationManager NotificationManager { get; set; }

    /// <summary>
    /// show default alert msg
    /// </summary>
    /// <returns></returns>
    private bool _IsShowAlertMsg()
    {
        // Clearing the path means a file chosen under one spec is not carried over to the next.
        FilePath = "";
        // The alert text is read from a config key per spec: a spec with Id "X1" reads
        // "UpdateFirmwareMode:UpdateFirmwareAlert-X1", and a spec with no Id uses the generic key.
        AlertMsg = SpecModel is { Id: not null }
            ? AppConfig.GetValue("UpdateFirmwareMode:UpdateFirmwareAlert-" + SpecModel.Id)
            : AppConfig.GetValue("UpdateFirmwareMode:UpdateFirmwareAlert");
        // The two entries in the spec list with ProtocolType 3 set this to false.
        if (SpecModel is { ProtocolType: 0 })
        {
            SupportRefashData = true;
        }
        else
        {
            SupportRefashData = false;
        }

        // Not awaited: the version list arrives after this getter returns, and
        // GetOnlineVersionList drops answers for a spec that is no longer selected.
        GetOnlineVersionList();

        UploadGA("device_model_select", new { Spec = SpecModel?.Name ?? "" });
        // True for any non-null spec.
        return SpecModel != null;
    }

    [RelayCommand]
    private async Task Selected(IReadOnlyList<string> paths)
    {
        // Reads the whole file at FilePath as text into fileContent when a path is set.
        if (!string.IsNullOrEmpty(FilePath))
        {
            fileContent = await System.IO.File.ReadAllTextAsync(FilePath);
        }
    }

    [RelayCommand]
    private async Task OpenFile()
    {
        await UploadGA("local_upgrade_select_file_click", new { Spec = SpecModel?.Name ?? "" });
        // Only a classic desktop lifetime has a main window to own the picker; in any other case
        // the method returns silently.
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (lifetime?.MainWindow is not { } owner)
        {
            return;
        }

        var firmwareFileType = BinFile;
        var fileDes = "select bin file";
        if (SpecModel != null)
        {
            // These two spec Ids get the dpl filter and picker title; every other spec, and a null
            // spec, gets bin.
            if (SpecModel.Id == "H1" || SpecModel.Id == "NR40")
            {
                firmwareFileType = DplFile;
                fileDes = "select dpl file";
            }
        }

        try
        {
            var topLevel = lifetime!.MainWindow!;
            var files = await topLevel.StorageProvider!.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = new[] { firmwareFileType },
                Title = fileDes
            });
            var file = files.FirstOrDefault();
            if (file is not null)
            {
                // TryGetLocalPath returns null for a picked item that has no local file-system
                // path.
                var fullName = file.TryGetLocalPath();
                if (!string.IsNullOrEmpty(fullName) && System.IO.File.Exists(fullName))
                {
                    try
                    {
                        // The file is opened and closed only to prove it can be read before it is
                        // accepted. An access error goes to HandlePermissionDeniedAsync, which on
                        // macOS opens the privacy settings.
                        using (var stream = System.IO.File.OpenRead(fullName))
                        {
                        }

                        FilePath = fullName;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        await HandlePermissionDeniedAsync(lifetime.MainWindow);
                    }
                    catch (Exception ex)
                    {
                        // Any other read failure clears the previous file, so it cannot be flashed,
                        // and tells why.
                        FilePath = "";
                        await ShowNotificationMsg(ex.Message, NotificationType.Error);
                    }
                }
                else
                {
                    // A null or missing path is stored as it is, without the read probe.
                    FilePath = fullName;
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Access errors raised by the picker itself get the same handling; all other errors
            // here are swallowed.
            await HandlePermissionDeniedAsync(lifetime.MainWindow);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// 获取串口列表
    /// </summary>
    private void LoadPortList()
    {
        var sUtil = new SerialPortUtil();
        // Remembers the previous selection by value. If COM3 was selected and the rescan finds
        // COM1 and COM3, COM3 stays selected; if it is gone, the first port is selected, or null
        // when no ports are found.
        var portTemp = Port?.Value ?? "";
        var portList = sUtil.SerialCheck();
        PortList = new ObservableCollection<VMItem>(portList.Select(l => new VMItem(l, l)));
        if (!string.IsNullOrEmpty(portTemp) && PortList.Any(l => l.Value == portTemp))
        {
            Port = PortList.First(l => l.Value == portTemp);
        }
        else
        {
            Port = PortList.FirstOrDefault();
        }

        UploadGA("port_get_success", new { Spec = SpecModel?.Name ?? "" });
    }

    /// <summary>
    /// Specs that leave out Stx, DataSize, ProtocolType or HandShake keep SpecModel's defaults. The
    /// Id strings are what the constructor, Upgrade, OpenFile and the config lookup compare
    /// against.
    /// </summary>
    private List<SpecModel> GetSpecList() => new List<SpecModel>
    {
        new SpecModel { Name = "Mivazo HA2", Id = "HA2", Stx = 2, DataSize = 1024 },
        new SpecModel { Name = "Mivazo HD2", Id = "HD2", Stx = 2, DataSize = 1024 },
        new SpecModel { Name = "EZTalk 2S", Id = "EZTALK2S" },
        new SpecModel { Name = "EZTalk 4S/EZTalk 64S", Id = "EZTALK4S" },
        new SpecModel { Name = "EZTalk 5/EZTalk 65", Id = "EZTALK5", Stx = 2, DataSize = 1024 },
        new SpecModel { Name = "H1", Id = "H1", ProtocolType = 3 },
        new SpecModel { Name = "HA1G", Id = "HA1G", Stx = 2, DataSize = 1024 },
        new SpecModel { Name = "HA1UV", Id = "HA1UV", Stx = 2, DataSize = 1024 },
        new SpecModel { Name = "MateTalk C3/C63", Id = "C3" },
        new SpecModel { Name = "NR40", Id = "NR40", ProtocolType = 3 },
        new SpecModel { Name = "RB48D", Id = "RB48D", Stx = 2, DataSize = 1024 },
        new SpecModel { Name = "RB58/RB658", Id = "RB58" },
        new SpecModel { Name = "RM15", Id = "RM15", HandShake = 0 },
    };

    /// <summary>
    /// Saved by OnIsAgreeTermsChanged and checked by UploadGA before any event is sent.
    /// </summary>
    [ObservableProperty] private bool _isAgreeTerms;
    public string fileContent;

    partial void OnUpdateFileDataTypeChanged(VMItem value)
    {
        // Choosing "2222" turns IsLocalUpload on; any other value leaves both mode flags as they
        // are.
        if (value != null && value.Value == "2222")
        {
            IsLocalUpload = true;
        }
    }

    partial void OnIsOnlineVersionChanged(bool value)
    {
        // 修改默认值 用改成本地升级 选本地文件的时候 切换本地直接切换到在线升级了
        if (value && UpdateFileDataType != null && UpdateFileDataType.Value == "2222")
        {
            // Setting false runs this handler again with false, which changes nothing, so the
            // handlers do not loop.
            IsOnlineVersion = false;
            IsLocalUpload = true;
        }
    }

    partial void OnOnlineVerChanged(OnlineVersionModel value)
    {
        // This also fires when GetOnlineVersionList preselects the IsCurrent entry, so that
        // automatic choice is logged too; a null selection logs nothing.
        if (value != null)
        {
            UploadGA("firmware_version_select", new { Spec = SpecModel?.Name ?? "", Version = value.Version });
        }
    }

    private async Task GetOnlineVersionList()
    {
        if (SpecModel is null)
        {
            return;
        }

        var httpUtil = new HttpUtil();
        // Versions are fetched per spec Id. A Code of 0 means success. The entry flagged IsCurrent
        // is preselected, and OnlineVer becomes null when no entry has the flag, which Upgrade
        // then rejects in online mode. An answer for a model that is no longer chosen is dropped.
        var spec = SpecModel;
        var onlineVersionData = await httpUtil.GetVersionDataAsync<OnlineVersionData>(spec.Id ?? "", 0);
        if (spec != SpecModel)
        {
            return;
        }
        if (onlineVersionData is { Code: 0 })
        {
            OnlineVerList = new ObservableCollection<OnlineVersionModel>(onlineVersionData.data);
            OnlineVer = OnlineVerList.FirstOrDefault(l => l.IsCurrent);
        }
        else
        {
            await ShowNotificationMsg("No online version found", NotificationType.Error);
        }
    }

    partial void OnIsAgreeTermsChanged(bool value)
    {
        // The settings are loaded, changed and saved, so other fields of the loaded settings are
        // written back as they were.
        var appSettings = SettingsService.LoadSettings();
        appSettings.IsAnalyticsConsentGranted = IsAgreeTerms;
        SettingsService.SaveSettings(appSettings);
    }

    private async Task UploadGA(string eventName, object paramItems)
    {
        // Events are dropped, not queued, while consent is off.
        if (IsAgreeTerms)
        {
            await GoogleAnalyticsService.TrackEventAsync(eventName, paramItems);
        }
    }

    /// <summary>
    /// Handles permission-related errors by prompting the user to visit system settings.
    /// </summary>
    private async Task HandlePermissionDeniedAsync(Avalonia.Controls.Window ownerWindow)
    {
        // On platforms other than macOS this completes without doing anything.
        OpenMacPrivacySettings();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Opens macOS privacy settings (where user can adjust “Files & Folders” permissions).
    /// </summary>
    private static void OpenMacPrivacySettings()
    {
        // Runs only on macOS; any failure to launch the settings is swallowed.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = "x-apple.systempreferences:com.apple.preference.security?Privacy_AllFiles",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
            }
        }
    }
}
