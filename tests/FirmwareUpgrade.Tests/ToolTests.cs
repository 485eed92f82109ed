/*
 * Runs the Avalonia tool's main window headlessly against a local HTTP server that plays the
 * version service. The handler answers firmware and tool version queries from query parameters and
 * serves a fixed image for any file path. Each test creates a window through Start, changes
 * view-model properties or runs commands, and waits for the resulting state with WaitUntil. The
 * fields _toolVersion and _slowModel let a test change what the server answers; Dispose closes
 * every window and stops the server.
 */
extern alias device;
using System.IO.Ports;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FirmwareUpgrade.Models;
using FirmwareUpgrade.Util;
using FirmwareUpgrade.ViewModels;
using FirmwareUpgrade.Views;
using Xunit;
using ZentaRo.Util;
using static FirmwareUpgrade.Tests.TestSupport;

namespace FirmwareUpgrade.Tests;

/// <summary>
/// The tool's main window and view model, against a version server that the test starts.
/// </summary>
public class ToolTests : IDisposable
{
    private readonly TestHttpServer _server;
    private string _toolVersion = "1.0.0";
    /// <summary>
    /// Names a model whose version request is held back 1 s, to test answers that arrive after
    /// another model was chosen.
    /// </summary>
    private string _slowModel;
    /// <summary>
    /// Shared with UpgradeTests as the body of every file download.
    /// </summary>
    public static readonly byte[] ServedFirmware = Image(2500);

    public ToolTests()
    {
        _server = new TestHttpServer((request, response) =>
        {
            // Any path under /files/ returns the image, whatever the file name.
            if (request.Url!.AbsolutePath.StartsWith("/files/"))
            {
                return ServedFirmware;
            }
            var model = request.QueryString["modelName"];
            if (model == _slowModel)
            {
                Thread.Sleep(1000);
            }
            // scope=1 is the tool's own version query and is answered with _toolVersion. Any other
            // query gets the model's firmware list, in which only one entry has isCurrent set.
            var entries = request.QueryString["scope"] == "1"
                ? new object[] { new { modelName = model, version = _toolVersion, fileUrl = _server!.Url + "files/tool.zip", isCurrent = true, remark = "Faster upgrades." } }
                : model switch
                {
                    "EZTALK5" => new object[]
                    {
                        new { modelName = model, version = "1.0.1", fileUrl = _server!.Url + "files/a.bin", isCurrent = false },
                        new { modelName = model, version = "1.0.2", fileUrl = _server!.Url + "files/b.bin", isCurrent = true }
                    },
                    "H1" => new object[] { new { modelName = model, version = "1.1.0", fileUrl = _server!.Url + "files/h1.dpl", isCurrent = true } },
                    _ => Array.Empty<object>()
                };
            // An empty list answers with status false and Code 1.
            return JsonSerializer.SerializeToUtf8Bytes(new { status = entries.Length > 0, msg = "", Code = entries.Length > 0 ? 0 : 1, data = entries });
        });
        // Both download keys point at the server, so whichever one the tool reads, its requests
        // stay local.
        AppConfig.Configuration["SoftFileDownLoadUrl"] = _server.Url + "api";
        AppConfig.Configuration["testSoftFileDownLoadUrl"] = _server.Url + "api";
    }

    public void Dispose()
    {
        foreach (var window in TestSupport.Windows.ToList())
        {
            window.Close();
        }
        _server.Dispose();
    }

    /// <summary>
    /// The window becomes the lifetime's main window before Show, because Notifications reads its
    /// cards from there.
    /// </summary>
    private static MainWindowViewModel Start()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        Lifetime.MainWindow = window;
        window.Show();
        return (MainWindowViewModel)window.DataContext;
    }

    /// <summary>
    /// Collects the message text of every notification card currently in the main window's visual
    /// tree.
    /// </summary>
    private static IEnumerable<string> Notifications() =>
        Lifetime.MainWindow!.GetVisualDescendants().OfType<NotificationCard>().Select(c => ((INotification)c.Content!).Message!);

    /// <summary>
    /// Returns the content of the first open window whose content is of type T, or null if there is
    /// none.
    /// </summary>
    private static T Dialog<T>() where T : Control => TestSupport.Windows.Select(w => w.Content).OfType<T>().FirstOrDefault();

    [AvaloniaFact]
    public async Task Start_ShowsVersionModelPortsAlertAndCurrentOnlineVersion()
    {
        var vm = Start();
        // The online versions load in the background, so the test waits for them first.
        await WaitUntil(() => vm.OnlineVer != null);

        Assert.Equal("1.0.0", vm.SoftVersion);
        Assert.Equal("EZTALK5", vm.SpecModel.Id);
        Assert.Equal(SerialPort.GetPortNames().Order(), vm.PortList.Select(p => p.Value).Order());
        Assert.Equal(AppConfig.GetValue("UpdateFirmwareMode:UpdateFirmwareAlert-EZTALK5"), vm.AlertMsg);
        // Both listed versions are kept and the one marked isCurrent, 1.0.2, is chosen. The served
        // tool version 1.0.0 equals the running one, so no new version is flagged.
        Assert.Equal(new[] { "1.0.1", "1.0.2" }, vm.OnlineVerList.Select(v => v.Version));
        Assert.Equal("1.0.2", vm.OnlineVer.Version);
        Assert.False(vm.HaveNewVer);
        Assert.Same(Application.Current!.FindResource("IconUpgrade"), vm.UpgradeIcon);
    }

    [AvaloniaFact]
    public async Task NewerSoftware_TurnsTheIconAndOpensTheUpdateNoticeWithTheRemark()
    {
        // A served tool version of 9.1.0 is above the running 1.0.0, so the icon switches and the
        // refresh opens the notice with the server's remark.
        _toolVersion = "9.1.0";
        var vm = Start();
        await WaitUntil(() => vm.HaveNewVer);
        Assert.Same(Application.Current!.FindResource("IconUpgrade_New"), vm.UpgradeIcon);

        // Started without awaiting, because the command stays open until the notice is answered;
        // Cancel closes the notice and lets the command finish.
        var check = vm.RefreshSoftVerCommand.ExecuteAsync(null);
        await WaitUntil(() => Dialog<UpdaterNoticeMeaasgeView>() != null);
        var notice = (UpdaterNoticeMeaasgeViewModel)Dialog<UpdaterNoticeMeaasgeView>().DataContext!;
        Assert.Equal("New version V9.1.0 is available. Would you like to update?", notice.VersionUpdateMsg);
        Assert.Equal("Faster upgrades.", notice.UpdateLog);

        notice.CancelCommand.Execute(null);
        await check.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(Dialog<UpdaterNoticeMeaasgeView>());
    }

    [AvaloniaFact]
    public async Task SameSoftwareVersion_KeepsTheIconAndSaysItIsTheLatest()
    {
        var vm = Start();
        // With equal versions, the message has no image, and the command completes only after the
        // message is closed.
        var check = vm.RefreshSoftVerCommand.ExecuteAsync(null);
        await WaitUntil(() => Dialog<MessageShowView>() != null);

        var message = (MessageShowViewModel)Dialog<MessageShowView>().DataContext!;
        Assert.Equal("This is the latest version.", message.Message);
        Assert.False(message.IsShowImage);
        Assert.False(vm.HaveNewVer);
        message.Close();
        await check.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [AvaloniaFact]
    public async Task RefreshPorts_KeepsAPortThatStillExistsAndReplacesOneThatIsGone()
    {
        var vm = Start();
        // LastOrDefault is null on a machine with no serial ports; the asserts compare through ?.
        // so that case still holds.
        var last = vm.PortList.LastOrDefault();
        vm.Port = last;
        vm.RefreshPortCommand.Execute(null);
        Assert.Equal(last?.Value, vm.Port?.Value);

        // A port missing from the refreshed list is replaced by the first listed port, or by null
        // if none is listed.
        vm.Port = new VMItem("/dev/gone", "/dev/gone");
        vm.RefreshPortCommand.Execute(null);
        Assert.Equal(vm.PortList.FirstOrDefault()?.Value, vm.Port?.Value);
    }

    [AvaloniaFact]
    public async Task ChooseModel_ReloadsAlertDataTypeAndOnlineVersionsAndClearsTheFile()
    {
        var vm = Start();
        await WaitUntil(() => vm.OnlineVer != null);
        Assert.True(vm.SupportRefashData);

        // Each model switch clears the chosen file, reloads the alert text and versions, and sets
        // the data-type support flag for that model. A model the server has no entries for ends in
        // the no-version notification.
        vm.FilePath = "/tmp/chosen.bin";
        vm.SpecModel = vm.SpecList.Single(s => s.Id == "H1");
        await WaitUntil(() => vm.OnlineVer?.Version == "1.1.0");
        Assert.False(vm.SupportRefashData);
        Assert.Equal("", vm.FilePath);
        Assert.Equal(AppConfig.GetValue("UpdateFirmwareMode:UpdateFirmwareAlert-H1"), vm.AlertMsg);

        vm.FilePath = "/tmp/chosen.dpl";
        vm.SpecModel = vm.SpecList.Single(s => s.Id == "RM15");
        Assert.True(vm.SupportRefashData);
        Assert.Equal("", vm.FilePath);
        await WaitUntil(() => Notifications().Contains("No online version found"));

        // The versions of a model that was chosen before the last one come too late to count.
        _slowModel = "H1";
        // The delayed answer for the earlier choice arrives after the answer for the later one.
        // The wait with the shorter limit of 3 is expected to time out, so the late list never
        // replaces the newer one.
        vm.SpecModel = vm.SpecList.Single(s => s.Id == "H1");
        vm.SpecModel = vm.SpecList.Single(s => s.Id == "EZTALK5");
        await WaitUntil(() => vm.OnlineVer?.Version == "1.0.2");
        await Assert.ThrowsAsync<TimeoutException>(() => WaitUntil(() => vm.OnlineVer?.Version == "1.1.0", 3));
    }

    [AvaloniaFact]
    public async Task LocalOnlyDataType_ForcesLocalUpload()
    {
        var vm = Start();
        // Appends and chooses a data type with value 2222, which the test expects to switch the
        // source to a local file.
        vm.UpdateFileDataTypeList = vm.UpdateFileDataTypeList.Append(new VMItem("Download data to the Flash", "2222")).ToList();
        vm.UpdateFileDataType = vm.UpdateFileDataTypeList.Last();
        await WaitUntil(() => !vm.IsOnlineVersion);
        Assert.True(vm.IsLocalUpload);

        // Turning online back on is refused while that data type stays chosen.
        vm.IsOnlineVersion = true;
        Assert.False(vm.IsOnlineVersion);
        Assert.True(vm.IsLocalUpload);
    }

    [AvaloniaFact]
    public async Task Upgrade_IsRefusedWithANotificationWhenPortOnlineVersionOrFileIsMissing()
    {
        var vm = Start();
        await WaitUntil(() => vm.OnlineVer != null);

        // Each refusal removes one input: first the port, then the online version, then the file
        // in local mode. Each time the button stays usable and no progress dialog opens.
        vm.Port = null;
        await vm.UpgradeCommand.ExecuteAsync(null);
        await WaitUntil(() => Notifications().Contains("Please select serial port"));
        Assert.True(vm.CanUpgrade);

        vm.Port = new VMItem("/dev/ttyUSB9", "/dev/ttyUSB9");
        vm.OnlineVer = null;
        await vm.UpgradeCommand.ExecuteAsync(null);
        await WaitUntil(() => Notifications().Contains("No Online firmware to upgrade has been selected"));
        Assert.True(vm.CanUpgrade);

        vm.IsLocalUpload = true;
        await WaitUntil(() => !vm.IsOnlineVersion);
        await vm.UpgradeCommand.ExecuteAsync(null);
        await WaitUntil(() => Notifications().Contains("No firmware to upgrade has been selected"));
        Assert.True(vm.CanUpgrade);
        Assert.Null(Dialog<ProgressBarView>());
    }

    [AvaloniaFact]
    public async Task UpgradeFromLocalFile_ShowsProgressThenSuccessAndTheRadioGetsTheFile()
    {
        // A pty pair links the tool to a stub receiver running Ymodem on the far end, which
        // returns the bytes it got.
        using var pty = new PtyPair();
        using var devicePort = pty.OpenDevice();
        var device = Task.Run(() => device::FirmwareUpgrade.Stubs.SerialDevice.ReceiveYmodem(devicePort));
        var firmware = Image(3000);
        var vm = Start();
        vm.Port = new VMItem(pty.ToolEnd, pty.ToolEnd);
        vm.IsLocalUpload = true;
        await WaitUntil(() => !vm.IsOnlineVersion);
        vm.FilePath = TempFile(firmware);

        // Started unawaited, so the progress dialog and CanUpgrade can be checked while the
        // transfer runs.
        var upgrade = vm.UpgradeCommand.ExecuteAsync(null);
        await WaitUntil(() => Dialog<ProgressBarView>() != null);
        Assert.False(vm.CanUpgrade);
        await WaitUntil(() => Dialog<MessageShowView>() != null);

        var result = (MessageShowViewModel)Dialog<MessageShowView>().DataContext!;
        Assert.Equal("Download firmware successfully", result.Message);
        Assert.Equal(Enum.MessageImageEnum.Success, result.MessageType);
        Assert.True(vm.CanUpgrade);
        // The receiver must have got exactly the file content within 10 s.
        Assert.Equal(firmware, await device.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Null(Dialog<ProgressBarView>());
    }

    [AvaloniaFact]
    public async Task AnalyticsConsent_IsSavedAndReadBackAtTheNextStart()
    {
        var vm = Start();
        // Setting the flag writes the settings at once, and a new view model reads the value back.
        vm.IsAgreeTerms = true;
        Assert.True(ZentaRo.Util.SettingsService.LoadSettings().IsAnalyticsConsentGranted);
        Assert.True(new MainWindowViewModel().IsAgreeTerms);

        vm.IsAgreeTerms = false;
        Assert.False(new MainWindowViewModel().IsAgreeTerms);
    }

    [AvaloniaFact]
    public async Task TermsOfUse_OpensTheUrlWithThePlatformOpener()
    {
        var bin = Directory.CreateTempSubdirectory("opener-").FullName;
        var opened = Path.Combine(bin, "opened.txt");
        // A shell script named xdg-open, put first on PATH, writes its first argument to
        // opened.txt instead of opening a browser.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Start().OpenTermsCommand.Execute(null);
            await WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            Assert.Equal("https://app.vendor.example/app/single/terms-of-use-privacy-policy", File.ReadAllText(opened).Trim());
        }
        finally
        {
            // PATH is restored even when an assert fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task DownloadFile_NamesItFromContentDispositionElseFromTheUrlAndReportsAFailure()
    {
        // missing.bin answers 404 with no body, a path ending in named adds a Content-Disposition
        // file name, and anything else serves the image.
        using var server = new TestHttpServer((request, response) =>
        {
            if (request.Url!.AbsolutePath.EndsWith("missing.bin"))
            {
                response.StatusCode = 404;
                return Array.Empty<byte>();
            }
            if (request.Url.AbsolutePath.EndsWith("named"))
            {
                response.AddHeader("Content-Disposition", "attachment; filename=\"EZTALK5_V1.0.2.bin\"");
            }
            return ServedFirmware;
        });

        // The header's file name wins over the URL; without the header, the last URL segment is
        // used.
        var named = await HttpUtil.DownloadFileFromUrlAsync(server.Url + "download/named");
        Assert.Equal("EZTALK5_V1.0.2.bin", named.FileName);
        Assert.Equal(ServedFirmware, named.FileData);
        Assert.Equal("", named.Message);

        var fromUrl = await HttpUtil.DownloadFileFromUrlAsync(server.Url + "files/H1_V1.1.0.dpl");
        Assert.Equal("H1_V1.1.0.dpl", fromUrl.FileName);

        // A failed download gives an empty name, null data and a message that includes the status
        // code.
        var failed = await HttpUtil.DownloadFileFromUrlAsync(server.Url + "files/missing.bin");
        Assert.Equal("", failed.FileName);
        Assert.Null(failed.FileData);
        Assert.Contains("404", failed.Message);
    }
}
