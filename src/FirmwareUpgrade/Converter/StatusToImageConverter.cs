/*
 * Picks one of two bitmaps for an Avalonia binding from a status value. Only
 * MessageImageEnum.Failure gives the failure image. Any other enum member, a value of another
 * type, or null gives the success image.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Globalization;

namespace FirmwareUpgrade.Converter
{
    public class StatusToImageConverter : IValueConverter
    {
        /// <summary>
        /// Both bitmaps are loaded from the app's embedded assets once, when the class is first
        /// used. Every converter instance then returns these same objects.
        /// </summary>
        private static readonly Bitmap SuccessBitmap = new Bitmap(AssetLoader.Open(new Uri("avares://FirmwareUpgrade/Assets/success.png")));
        private static readonly Bitmap FailureBitmap = new Bitmap(AssetLoader.Open(new Uri("avares://FirmwareUpgrade/Assets/failure.png")));
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Enum.MessageImageEnum state)
            {
                return state switch
                {
                    Enum.MessageImageEnum.Failure => FailureBitmap,
                    _ => SuccessBitmap
                };
            }
            return SuccessBitmap; // 默认值
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
