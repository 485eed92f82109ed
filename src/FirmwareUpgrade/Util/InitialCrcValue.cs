/*
 * Three named initial values; Zeros is implicitly 0, the others fit 16 bits.
 */
namespace FirmwareUpgrade.Util;

public enum InitialCrcValue
{
    Zeros,
    NonZero1 = 0xffff,
    NonZero2 = 0x1d0f
}
