/*
 * Computes a table-driven, MSB-first CRC-16 with polynomial 0x1021. The constructor fills a
 * 256-entry lookup table once. ComputeChecksum then folds in one input byte per step, starting
 * from the chosen initial value. An empty array returns the initial value unchanged.
 * ComputeChecksumBytes converts the result with BitConverter, so its byte order follows the
 * machine: low byte first on little-endian hosts.
 */
namespace FirmwareUpgrade.Util
{
    public class Crc16Ccitt
    {
        /// <summary>
        /// 4129 is 0x1021.
        /// </summary>
        const ushort poly = 4129;
        ushort initialValue = 0;
        ushort[] table = new ushort[256];

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = this.initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // Shifts the CRC left a byte and XORs in the table entry indexed by the old high
                // byte XOR the next input byte.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            return BitConverter.GetBytes(crc);
        }

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;

            ushort temp, a;
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                // Puts i in the high byte so that each of the 8 rounds tests its top bit against
                // the running remainder.
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (ushort)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }
    }

}
