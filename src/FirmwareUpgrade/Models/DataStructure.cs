/*
 * Groups a target address, a length and a byte payload. It is marked serializable, with
 * byte-packed sequential layout.
 */
using System.Runtime.InteropServices;

namespace FirmwareUpgrade.Models
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DataStructure
    {
        public uint Addr { get; set; }
        public uint DataLenght { get; set; }
        public byte[] Data { get; set; } = default!;
    }
}
