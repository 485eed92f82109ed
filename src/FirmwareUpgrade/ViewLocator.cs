/*
 * Avalonia data template that the framework asks about each view model: Match accepts only
 * ViewModelBase instances, and Build turns the instance's type name into a view type and creates
 * it.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using FirmwareUpgrade.ViewModels;

namespace FirmwareUpgrade;

/// <summary>
/// Builds the view of a view model by name: FirmwareUpgrade.ViewModels.XViewModel shows
/// FirmwareUpgrade.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control Build(object data)
    {
        if (data is null)
        {
            return null;
        }

        // Replace changes every occurrence, so the namespace part ViewModels becomes Views as well
        // as the class suffix.
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Without an assembly name, Type.GetType searches only the calling assembly and the core
        // library, so the view must live in this assembly.
        var type = Type.GetType(name);
        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        // An unmatched name yields a visible placeholder rather than an exception.
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data) => data is ViewModelBase;
}
