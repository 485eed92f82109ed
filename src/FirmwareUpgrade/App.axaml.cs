/*
 * Loads the tool's XAML resources and registers file logging on a new service collection. Under
 * the desktop lifetime it then opens the main window with a fresh view model before the base
 * completion runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using FirmwareUpgrade.Util;
using FirmwareUpgrade.ViewModels;
using FirmwareUpgrade.Views;
using Microsoft.Extensions.DependencyInjection;
namespace FirmwareUpgrade
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            ConfigureServices();
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Under any other lifetime no window is created.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow
                {
                    DataContext = new MainWindowViewModel()
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
        private static void ConfigureServices()
        {
            // 创建 DI 容器
            var services = new ServiceCollection();
            services.AddFileLogging();
        }
    }
}
