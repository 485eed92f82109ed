/*
 * Gives view models a shared base with property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FirmwareUpgrade.Updater.Views;
using Serilog;

namespace FirmwareUpgrade.Updater.ViewModels;

public class ViewModelBase : ObservableObject
{
    public ViewModelBase() { }
}
