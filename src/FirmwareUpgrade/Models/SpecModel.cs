/*
 * Per-spec transfer settings. The default header byte 0x01 and block size 128 equal the Ymodem
 * constructor's own defaults.
 */
namespace FirmwareUpgrade.Models;
public class SpecModel
{
    public string Id { get; set; }

    public string Name { get; set; }

    public byte Stx { get; set; } = 0x01;

    public int DataSize { get; set; } = 128;

    public int BaudRate { get; set; } = 115200;

    public string SaveFileName { get; set; }

    /// <summary>
    /// Null leaves the port's handshake setting untouched once it is passed to Ymodem.
    /// </summary>
    public int? HandShake { get; set; }

    public int ProtocolType { get; set; }

}
