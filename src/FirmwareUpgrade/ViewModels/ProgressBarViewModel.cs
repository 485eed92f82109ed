/*
 * Drives a firmware-upload progress dialog: the constructor immediately starts a background
 * transfer for the chosen port, file and device spec, using the custom protocol when ProtocolType
 * is 3 and YMODEM otherwise. The transfer helpers call DownloadProgress, which posts percentages
 * to CurrentProgress on the UI thread, and DownloadFinish, which raises OnUpgradeHandler and then
 * closes the dialog. Because work begins in the constructor, OnUpgradeHandler and RequestClose
 * should be subscribed right after creation, since a result or close raised with no subscriber is
 * skipped.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using FirmwareUpgrade.Models;
using FirmwareUpgrade.Util;
using Irihi.Avalonia.Shared.Contracts;
using System;
using System.Threading.Tasks;
using ZentaRo.Util;


                    
namespace FirmwareUpgrade.ViewModels;
public partial class ProgressBarViewModel : ViewModelBase, IDialogContext
{
    [ObservableProperty] private double _currentProgress = 0;

    public ProgressBarViewModel(VMItem port, string filePath, SpecModel specModel, bool isOnlineVersion = false, string userOption = "1111")
    {
        serial = new SerialPortUtil();
        Port = port;
        IsOnlineVersion = isOnlineVersion;
        FilePath = filePath;
        SpecItem = specModel;
        UserOption = userOption;
        // The saved analytics-consent setting is passed on to whichever protocol helper runs.
        IsAgreeTerms = SettingsService.LoadSettings().IsAnalyticsConsentGranted;
        
        // The task is discarded, so the constructor returns before any transfer work finishes.
        _ = Task.Run(async () =>
        {
            if (specModel.ProtocolType == 3)
            {
                await CustomProtocol();
            }
            else
            {
                await Ymodem();
            }
        });
    }
    public void SetProgressValue(double value)
    {
        CurrentProgress = value;
    }
    SerialPortUtil serial;
    private VMItem Port;
    private bool IsOnlineVersion;
    private string FilePath;
    private SpecModel SpecItem;
    
    private bool IsAgreeTerms;
    
    public event EventHandler<ReturnResult>? OnUpgradeHandler;
    public event EventHandler<object>? RequestClose;
    private string UserOption = "1111";
    private async Task Ymodem()
    {
        try
        {
            // Missing spec values fall back to Stx 1, 128-byte blocks and 115200 baud; the
            // EZTALK2S and EZTALK4S models get the end marker "4", every other model "4444".
            var ymodem = new Ymodem(SpecItem?.Stx ?? 1, SpecItem?.DataSize ?? 128, SpecItem?.HandShake, SpecItem?.Name, IsAgreeTerms)
            {
                UserOption = this.UserOption, 
                endSend = SpecItem.Id == "EZTALK2S" || SpecItem.Id == "EZTALK4S" ? "4" : "4444",
                Path = FilePath, 
                PortName = Port.Label,
                BaudRate = SpecItem?.BaudRate ?? 115200,
                DownloadProgress = DownloadProgress,
                DownloadResult = DownloadFinish
            };
            await Task.Run(async () =>
            {
                try
                {
                    // The helper receives the inverse of IsOnlineVersion.
                    await ymodem.YmodemUploadFile(!IsOnlineVersion);
                }
                catch (Exception e)
                {
                    // A YMODEM failure only logs and closes; unlike the custom protocol path, it
                    // does not raise OnUpgradeHandler.
                    LogsUtil.Error($"Ymodem:{ e.Message}");
                    Close();
                }
            });
        }
        catch (Exception e)
        {
            LogsUtil.Error($"Ymodem:{ e.Message}");
            Close();
        }
    }
    
    private async Task CustomProtocol()
    {
        // This path opens Port.Value, while the YMODEM path uses Port.Label.
        CustomProtocol customProtocol = new CustomProtocol(SpecItem?.BaudRate ?? 115200, FilePath, Port.Value, IsAgreeTerms);
        customProtocol.SpecName = SpecItem?.Id;
        customProtocol.DownloadProgress = DownloadProgress;
        customProtocol.DownloadResult = DownloadFinish;
        await Task.Run(async () =>
        {
            // Transfer errors are reported as the result, which also closes the dialog.
            try
            {
                await customProtocol.CustomProtocolUploadFile(!IsOnlineVersion);
            }
            catch (Exception e)
            {
                LogsUtil.Error($"CustomProtocol:{ e.Message}");
                await DownloadFinish(new ReturnResult { Success = false, ResultMessage = e.Message });
            }
        });
    }

    private async Task DownloadProgress(int prog)
    {
        // Background priority lets frequent progress updates yield to input and rendering; the
        // method itself has no await, so it completes as soon as the update is posted.
        Dispatcher.UIThread.Post(() =>
        {
            CurrentProgress = prog;
        }, DispatcherPriority.Background);
    }
    private async Task DownloadFinish(ReturnResult result)
    {
        // Send is the highest dispatcher priority, and the finally ensures the dialog closes even
        // if an OnUpgradeHandler subscriber throws.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                OnUpgradeHandler?.Invoke(this, result);
            }
            finally
            {
                Close();
            }
        }, DispatcherPriority.Send);
    }
    
    public void Close()
    {
        if (RequestClose == null) return;
        // On the UI thread, such as when called from DownloadFinish, the event fires immediately
        // within that dispatch; from a worker thread it is marshalled to the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            RequestClose.Invoke(this, null);
        }
        else
        {
            Dispatcher.UIThread.InvokeAsync(() => RequestClose?.Invoke(this, null));
        }
    }
}
