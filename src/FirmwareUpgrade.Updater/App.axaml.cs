/*
 * Loads the updater's XAML and, under the desktop lifetime, shows the main window bound to a new
 * view model. The update itself starts only when the command line carries at least four arguments
 * and the first one parses as a number.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FirmwareUpgrade.Updater.ViewModels;
using FirmwareUpgrade.Updater.Views;

namespace FirmwareUpgrade.Updater;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            // Arguments: pid, download url, install folder, version.
            var args = desktop.Args ?? Array.Empty<string>();
            // With fewer than four arguments or a non-numeric first one, the window still shows
            // but Initialize is never called, so no update starts.
            if (args.Length >= 4 && int.TryParse(args[0], out var pid))
            {
                viewModel.Initialize(pid, args[1], args[2], args[3]);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
