// Stand-in for the radio and the printer that the tool and the form upgrade over a serial line. It
// opens the far end of a pty pair (socat -d -d pty,raw,echo=0,link=A pty,raw,echo=0,link=B), answers
// one upgrade as the device does, and writes the image it received to the output file.
// Usage: SerialDevice ymodem <port> <output>
//        SerialDevice custom <port> <output> [--radio-type <hex bytes of the FlashRadioType reply>]
//        SerialDevice printer <port> <output> [--model daVinciF20] [--version 1.0.0]
using System.IO.Ports;
using FirmwareUpgrade.Stubs;

if (args.Length < 3)
{
    Console.WriteLine("Usage: SerialDevice ymodem|custom|printer <port> <output> [options]");
    return 2;
}
var options = new Dictionary<string, string> { ["--model"] = "daVinciF20", ["--version"] = "1.0.0" };
for (int i = 3; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

using var port = new SerialPort(args[1], 115200);
port.Open();
port.DiscardInBuffer();
Console.WriteLine($"{args[0]} device on {args[1]}");
byte[] image = args[0] switch
{
    "ymodem" => SerialDevice.ReceiveYmodem(port),
    "custom" => SerialDevice.ReceiveCustom(port, options.TryGetValue("--radio-type", out var hex) ? Convert.FromHexString(hex) : null),
    "printer" => SerialDevice.ServePrinter(port, options["--model"], options["--version"]),
    _ => throw new ArgumentException("Unknown mode " + args[0])
};
File.WriteAllBytes(args[2], image);
Console.WriteLine($"Received {image.Length} bytes into {args[2]}");
return 0;
