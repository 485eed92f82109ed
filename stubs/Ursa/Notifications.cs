// Stand-in for the Ursa controls library: its notification manager and notification, handed on to
// Avalonia's own WindowNotificationManager and Notification.
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

namespace Ursa.Controls;

public class Notification : Avalonia.Controls.Notifications.Notification
{
    public Notification(string? title, string? content) : base(title, content)
    {
    }
}

public class WindowNotificationManager : Avalonia.Controls.Notifications.WindowNotificationManager
{
    public WindowNotificationManager(TopLevel? host) : base(host)
    {
    }

    /// <summary>
    /// Styled by the theme of Avalonia's own manager.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Notifications.WindowNotificationManager);

    /// <summary>
    /// Shows the content as a card of the given type; Avalonia's card always shows its icon.
    /// </summary>
    public void Show(object content, NotificationType type, TimeSpan? expiration = null, bool showIcon = true)
    {
        base.Show(content, type, expiration);
    }
}
