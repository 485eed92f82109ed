/*
 * Holds the message text, image flag and image kind for a message dialog, and closes the dialog by
 * raising RequestClose on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FirmwareUpgrade.Enum;
using Irihi.Avalonia.Shared.Contracts;
using System;
using Avalonia.Threading;


namespace FirmwareUpgrade.ViewModels;

public partial class MessageShowViewModel : ViewModelBase, IDialogContext
{
    [ObservableProperty]
    private MessageImageEnum _messageType;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    private bool _isShowImage;

    public MessageShowViewModel(string message = "", bool isShowImage = false, MessageImageEnum messageImageType = MessageImageEnum.Success)
    {
        // Backing fields are set directly, so construction raises no property-change
        // notifications.
        _messageType = messageImageType;
        _message = message;
        _isShowImage = isShowImage;
    }

    public event EventHandler<object>? RequestClose;

    public void Close()
    {
        // With no listener there is nothing to close; Post defers the event, so it fires after the
        // caller returns, even on the UI thread.
        if (RequestClose == null) return;
        Dispatcher.UIThread.Post(() => RequestClose?.Invoke(this, null));
    }
}
