// Stand-in for the Ursa controls library: the dialog and message box members that FirmwareUpgrade
// calls, handed on to Avalonia's own Window.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Irihi.Avalonia.Shared.Contracts;

namespace Ursa.Controls;

public enum DialogMode { None }

public enum DialogButton { None }

public enum MessageBoxIcon { None }

public enum MessageBoxButton { OK }

public class DialogOptions
{
    public string? Title { get; set; }
    public DialogMode Mode { get; set; }
    public DialogButton Button { get; set; }
    public bool IsCloseButtonVisible { get; set; } = true;
    public bool ShowInTaskBar { get; set; } = true;
}

public static class Dialog
{
    /// <summary>
    /// Shows a new TView, with the view model as its DataContext, in a window owned by owner (the
    /// main window when null). The call completes when the window has closed; an IDialogContext
    /// view model closes it with RequestClose.
    /// </summary>
    public static Task ShowModal<TView, TViewModel>(TViewModel viewModel, Window? owner = null, DialogOptions? options = null)
        where TView : Control, new()
    {
        options ??= new DialogOptions();
        var window = new Window
        {
            Title = options.Title,
            Content = new TView { DataContext = viewModel },
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = options.ShowInTaskBar,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = options.IsCloseButtonVisible ? SystemDecorations.Full : SystemDecorations.BorderOnly
        };
        // Subscribed before the window shows: the view model may ask to close at once.
        if (viewModel is IDialogContext context)
        {
            context.RequestClose += (_, _) => window.Close();
        }
        return ShowWindow(window, owner);
    }

    internal static Task ShowWindow(Window window, Window? owner)
    {
        owner ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is { IsVisible: true })
        {
            return window.ShowDialog(owner);
        }
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }
}

public static class MessageBox
{
    /// <summary>
    /// Shows the message with an OK button that closes it.
    /// </summary>
    public static Task ShowOverlayAsync(string message, string? title = null, MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxButton button = MessageBoxButton.OK)
    {
        var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Center };
        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 15,
                Children = { new TextBlock { Text = message, MaxWidth = 360, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, ok }
            }
        };
        ok.Click += (_, _) => window.Close();
        return Dialog.ShowWindow(window, null);
    }
}
