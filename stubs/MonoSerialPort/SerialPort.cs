// Stand-in for System.IO.Ports.SerialPort, compiled only into the non-Windows build of the serial
// upgrade form: Mono 6.8 raises no DataReceived, throws NotImplementedException on
// ReceivedBytesThreshold and cannot open a pty. In the form's own namespace it takes the place of
// Mono's class without a change to Form1, and does the work on the device file: the line is set raw
// at BaudRate with stty, a background thread reads it, and DataReceived is raised when
// ReceivedBytesThreshold bytes wait. A read returns after 0.1 s without data (stty min 0 time 1), so
// Close can wait for the read in flight and no reader outlives its port.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace FirmwareUpgrade
{
    public class SerialPort : IDisposable
    {
        private readonly object _lock = new object();
        private readonly object _readLock = new object();
        private readonly MemoryStream _waiting = new MemoryStream();
        private FileStream _reader;
        private FileStream _writer;

        public string PortName { get; set; } = "";
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public bool RtsEnable { get; set; }
        public bool DtrEnable { get; set; }
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;
        public int ReceivedBytesThreshold { get; set; } = 1;
        public Encoding Encoding { get; set; } = Encoding.ASCII;
        public bool IsOpen { get; private set; }

        public event SerialDataReceivedEventHandler DataReceived;

        public static string[] GetPortNames() => System.IO.Ports.SerialPort.GetPortNames();

        public void Open()
        {
            using (var stty = Process.Start(new ProcessStartInfo("stty", $"-F {PortName} raw -echo min 0 time 1 {BaudRate}") { UseShellExecute = false }))
            {
                stty.WaitForExit();
                if (stty.ExitCode != 0)
                {
                    throw new IOException($"Cannot open {PortName}");
                }
            }
            _reader = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _writer = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            IsOpen = true;
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            try
            {
                while (true)
                {
                    int count;
                    var reading = Stopwatch.StartNew();
                    lock (_readLock)
                    {
                        if (!IsOpen)
                        {
                            return;
                        }
                        count = _reader.Read(buffer, 0, buffer.Length);
                    }
                    if (count == 0)
                    {
                        // An idle line returns nothing after 0.1 s; a hung-up one at once.
                        if (reading.ElapsedMilliseconds < 50)
                        {
                            return;
                        }
                        continue;
                    }
                    long waiting;
                    lock (_lock)
                    {
                        _waiting.Write(buffer, 0, count);
                        waiting = _waiting.Length;
                    }
                    if (waiting >= ReceivedBytesThreshold)
                    {
                        DataReceived?.Invoke(this, null);
                    }
                }
            }
            catch (Exception)
            {
                // A closed or vanished line ends the read.
            }
        }

        public string ReadExisting()
        {
            lock (_lock)
            {
                var text = Encoding.GetString(_waiting.ToArray());
                _waiting.SetLength(0);
                return text;
            }
        }

        public void DiscardInBuffer()
        {
            lock (_lock)
            {
                _waiting.SetLength(0);
            }
        }

        public void Write(string text)
        {
            var bytes = Encoding.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            _writer.Write(buffer, offset, count);
            _writer.Flush();
        }

        public void Close()
        {
            lock (_readLock)
            {
                IsOpen = false;
                _reader?.Dispose();
                _writer?.Dispose();
                _reader = null;
                _writer = null;
            }
        }

        public void Dispose() => Close();
    }
}
