/*
 * Backs a prompt that shows version and changelog text and lets the user accept or decline an
 * upgrade. Confirm runs OnUpgradeHandler before closing, while Cancel records an analytics event
 * and closes without invoking it.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaRo.Util;
using Irihi.Avalonia.Shared.Contracts;


namespace FirmwareUpgrade.ViewModels;

public partial class UpdaterNoticeMeaasgeViewModel : ViewModelBase, IDialogContext
{
    [ObservableProperty]
    private string _versionUpdateMsg;
    
    [ObservableProperty]
    private string _updateLog;
    
    /// <summary>
    /// Public field set by the caller; if it is left null, Confirm only closes the prompt.
    /// </summary>
    public Action  OnUpgradeHandler;
    
    public UpdaterNoticeMeaasgeViewModel(string versionUpdateMsg, string updateMsg)
    {
        _versionUpdateMsg   = versionUpdateMsg;
        _updateLog          = updateMsg;
    }

    [RelayCommand]
    private void Cancel()
    {
        GoogleAnalyticsService.TrackEventAsync("upgrade_pop_cancel_click", null);
        Close();
    }

    [RelayCommand]
    private void Confirm()
    {
        OnUpgradeHandler?.Invoke();
        Close();
    }

    public event EventHandler<object>? RequestClose;

    public void Close()
    {
        // Posting defers RequestClose to the UI thread, so it fires after the command handler
        // returns.
        if (RequestClose == null ) return;
            
        Dispatcher.UIThread.Post(() => RequestClose?.Invoke(this, null));
    }
}
