/*
 * Describes one downloadable release entry returned by the version server, with observable
 * properties so a view can bind to it directly. OnlineVersionData is the response envelope: the
 * update check treats Code 0 with a non-null data list as success and uses only the first entry's
 * Version, FileUrl and Remark.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace ZentaRo.Models
{
    public partial class OnlineVersionModel : ObservableObject
    {
        [ObservableProperty]
        private string _modelName;

        [ObservableProperty]
        private string _version;

        [ObservableProperty]
        private string _downloadUrl;
        [ObservableProperty]
        private string _hardwareComponent;
        [ObservableProperty]
        private string _fileUrl;
        [ObservableProperty]
        private string _fileMd5;
        [ObservableProperty]
        private bool _isCurrent;
        [ObservableProperty]
        private string _remark;
    }

    /// <summary>
    /// Lower-case property names bind straight to the server's JSON field names under default
    /// case-sensitive deserialization.
    /// </summary>
    public class OnlineVersionData
    {
        public bool status { get; set; }
        public string? msg { get; set; }
        public int? Code { get; set; }
        public List<OnlineVersionModel>? data { get; set; }
    }
}
