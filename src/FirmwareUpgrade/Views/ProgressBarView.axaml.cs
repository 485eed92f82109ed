using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FirmwareUpgrade.Views
{
    public partial class ProgressBarView : UserControl
    {
        public ProgressBarView()
        {
            // Loads the paired XAML; the bar binds ProgressBarViewModel.CurrentProgress on a 0–100 scale.
            InitializeComponent();
        }
    }
}
