using Avalonia;

namespace FirmwareUpgrade.Updater;

internal class Program
{
    /// <summary>
    /// Started by the tool with four arguments: its pid, the update package url, the install
    /// folder and the new version. App hands them to MainWindowViewModel.Initialize.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
