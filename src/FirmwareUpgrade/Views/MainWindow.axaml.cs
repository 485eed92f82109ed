using Avalonia.Controls;
using FirmwareUpgrade.ViewModels;
using Ursa.Controls;

namespace FirmwareUpgrade.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hands the view model this window's notification manager, so its notifications show here.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.NotificationManager = new WindowNotificationManager(this) { MaxItems = 3 };
        }
    }
}
