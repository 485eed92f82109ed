/*
 * Two-value enum separating success from failure.
 */
using System;

namespace FirmwareUpgrade.Updater.Enum
{
    public enum MessageImageEnum
    {
        /// <summary>
        /// Zero, so also the default value of this enum.
        /// </summary>
        Success,
        Failure
    }
}
