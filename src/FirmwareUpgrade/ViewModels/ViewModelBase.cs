/*
 * Base class for the view models, built on the toolkit's ObservableObject for change notification;
 * it adds an empty language-change hook, a property-change overload forwarding to the base, and a
 * dispose pattern.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FirmwareUpgrade.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
        protected ViewModelBase()
        {
        }

        protected virtual void OnGlobalLanguageChanged(object sender, EventArgs e)
        {
            
            // 子类重写
        }

        /// <summary>
        /// Called with no argument, this takes the caller's member name, so a property setter can
        /// raise its own change.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Override to release resources; Dispose() calls this with true and then suppresses
        /// finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
