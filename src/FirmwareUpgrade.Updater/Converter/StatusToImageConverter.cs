/*
 * Maps a MessageImageEnum status to one of two bitmaps loaded once from the app's embedded assets,
 * for one-way bindings that show a success or failure image.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using FirmwareUpgrade.Updater.Enum;
using System;
using System.Globalization;

namespace FirmwareUpgrade.Updater.Converter
{
    public class StatusToImageConverter : IValueConverter
    {
        /// <summary>
        /// Both bitmaps are static, so every converter instance shares the same two decoded images,
        /// loaded when the class is first used.
        /// </summary>
        private static readonly Bitmap SuccessBitmap = new(
            AssetLoader.Open(new Uri("avares://FirmwareUpgrade.Updater/Assets/success.png")));
        private static readonly Bitmap FailureBitmap = new(
            AssetLoader.Open(new Uri("avares://FirmwareUpgrade.Updater/Assets/failure.png")));
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is null or not a MessageImageEnum skips this branch and falls through
            // to the success image.
            if (value is MessageImageEnum status)
            {

                // Only Failure selects the failure image; every other enum member shows success.
                if (status == MessageImageEnum.Failure)
                {
                    return FailureBitmap;
                }
                else
                {
                    return SuccessBitmap;
                }
            }
            return SuccessBitmap;
        }

        /// <summary>
        /// One-way only: a binding that tries to write back gets NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
