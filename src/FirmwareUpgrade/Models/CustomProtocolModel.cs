/*
 * Holds a fixed, ordered table of six protocol steps, each pairing a step kind with the frame to
 * send and the reply expected back. The list is a public static field that any caller can change,
 * so an edit is seen by every user of the table. The WriteData entry sets only ReceiveBytes, so
 * its SendBytes stays null; the bytes to send for that step must come from elsewhere.
 */
namespace FirmwareUpgrade.Models;

public class CustomProtocolModel
{
    public CustomType CustomType { get; set; }
    /// <summary>
    /// The default! initializer leaves the value null until a step sets it.
    /// </summary>
    public byte[] SendBytes { get; set; } = default!;
    public byte[] ReceiveBytes { get; set; } = default!;

    public static List<CustomProtocolModel> CustomProtocolStep = new()
    {
        new CustomProtocolModel()
        {
            CustomType=CustomType.StartLink,
            SendBytes=new byte[]{ 0x02, 0x23, 0xEB, 0xF0, 0x52, 0x45, 0x57, 0x52, 0x49, 0x54, 0x45, 0x0d },
            ReceiveBytes=new byte[]{ 0x02, 0x41, 0x43, 0x4b, 0x03 }
        },
        new CustomProtocolModel()
        {
            CustomType = CustomType.FlashRadioType,
            SendBytes=new byte[]{ 0x02, 0x23, 0xEB, 0xF0, 0x50, 0x0d },
            ReceiveBytes=new byte[]{ 0x02, 0x23, 0xEB, 0xF0, 0x56, 0x30, 0x31, 0x30, 0x30,0xff, 0xff, 0xff, 0xff,0x0d },
        },
        new CustomProtocolModel()
        {
            CustomType=CustomType.EarseCommand,
            SendBytes=new byte[]{ 0x02, 0x23, 0xEB, 0xF0, 0x45, 0x52, 0x41, 0x53, 0x45,0x0d },
            ReceiveBytes=new byte[]{ 0x02, 0x41, 0x43, 0x4b, 0x03, 0x45, 0x72, 0x61, 0x73, 0x65, 0x4f, 0x4b },
        },
        new CustomProtocolModel()
        {
            CustomType=CustomType.WriteData,
            ReceiveBytes=new byte[]{0x06}
        },
        new CustomProtocolModel()
        {
            CustomType=CustomType.ProgramEnd,
            SendBytes=new byte[]{ 0x02, 0x23, 0xEB, 0xF0, 0x45, 0x59, 0x0d },
            ReceiveBytes=new byte[]{ 0x06 },
        },
        new CustomProtocolModel()
        {
            CustomType=CustomType.StartFlashToWork,
            SendBytes=new byte[]{ 0x02, 0x23, 0xEB, 0xF0, 0x46, 0x4C, 0x41, 0x53, 0x48,0x0d },
            ReceiveBytes=new byte[]{ 0x06 },
        }
    };

}
