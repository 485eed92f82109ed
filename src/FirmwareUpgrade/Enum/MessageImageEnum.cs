/*
 * Two-outcome enum; Success comes first, so it is the default zero value.
 */
namespace FirmwareUpgrade.Enum;

public enum MessageImageEnum
{
    Success,
    Failure
}
