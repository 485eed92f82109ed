/*
 * Avalonia user control code-behind whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace FirmwareUpgrade.Views;

public partial class UpdaterNoticeMeaasgeView : UserControl
{
    public UpdaterNoticeMeaasgeView()
    {
        // Builds the controls declared in the paired XAML; without it the view stays empty.
        InitializeComponent();
    }
}
