/*
 * Code-behind for a message display control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace FirmwareUpgrade.Views
{
    public partial class MessageShowView : UserControl
    {
        public MessageShowView()
        {
            InitializeComponent();
        }
    }
}
