/*
 * Checks a Velopack release feed for a newer application version, downloads it while reporting
 * status text and percentage to the bound properties, then applies the update and restarts the
 * app.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Irihi.Avalonia.Shared.Contracts;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace FirmwareUpgrade.ViewModels
{
    public partial class UpdateViewModel : ViewModelBase ,IDialogContext
    {
        public event EventHandler<object>? RequestClose;
        
        [ObservableProperty]
        [NotNull]
        private string? _statusText = "检查更新...";

        [ObservableProperty]
        private int _downloadProgress = 0;

        public async  Task  StartUpdateAsync()
        {
            var mgr = new UpdateManager("https://my-storage.com/releases/");

            var updateInfo = await mgr.CheckForUpdatesAsync();

            // A null result means no newer release exists; ApplyUpdatesAndRestart exits the
            // running process, so nothing after it in this branch can be relied on.
            if (updateInfo != null)
            {
                StatusText = "正在下载更新...";
                // Velopack reports progress as an integer percentage from 0 to 100.
                await mgr.DownloadUpdatesAsync(updateInfo, progress => DownloadProgress = progress);

                StatusText = "下载完成，正在重启应用...";
                mgr.ApplyUpdatesAndRestart(updateInfo);
            }
            else
            {
                StatusText = "当前已是最新版本";
            }
        }

        public void Close()
        {
            RequestClose?.Invoke(this, null);
        }
    }
}
