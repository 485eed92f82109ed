/*
 * The updater's main window; the constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace FirmwareUpgrade.Updater.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
