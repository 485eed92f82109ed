using System.IO.Ports;

namespace FirmwareUpgrade.Util;

public class SerialPortUtil
{
    /// <summary>
    /// The names of the machine's serial ports.
    /// </summary>
    public List<string> SerialCheck() => SerialPort.GetPortNames().ToList();
}
