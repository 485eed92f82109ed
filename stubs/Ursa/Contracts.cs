// Stand-in for the Ursa controls library: the dialog contract of Irihi.Avalonia.Shared and the
// Semi theme entry of Ursa.Themes.Semi (the stand-in controls take Avalonia's own styles).
using System.Globalization;
using Avalonia.Styling;

namespace Irihi.Avalonia.Shared.Contracts
{
    /// <summary>
    /// A dialog view model raises RequestClose to close the dialog that hosts it.
    /// </summary>
    public interface IDialogContext
    {
        event EventHandler<object> RequestClose;
        void Close();
    }
}

namespace Ursa.Themes.Semi
{
    public class SemiTheme : Styles
    {
        public CultureInfo? Locale { get; set; }
    }
}
