/*
 * Drives the serial upgrade form directly through reflection: private handlers are invoked as if
 * clicked, and private fields are read back. The pure tests feed reply strings and numbers to
 * public members. The end-to-end test links two pseudo-terminals with socat and lets a background
 * task play the printer on one end while the form uses the other. It pumps the form's message loop
 * with DoEvents, so dialogs and cross-thread updates happen on the test thread. The Printer helper
 * keeps all received text and a cursor, so Await, Take and Pending each consume from where the
 * last call stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace FirmwareUpgrade.Tests
{
    /// <summary>
    /// The serial upgrade form under Mono, over a pty pair with the test answering as the printer.
    /// </summary>
    public class FormTests : IDisposable
    {
        private readonly Form1 _form = new Form1();

        public void Dispose() => _form.Dispose();

        /// <summary>
        /// Reads a private instance field of Form1 by name; with a wrong name GetField returns null
        /// and the call throws.
        /// </summary>
        private T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_form);

        /// <summary>
        /// Calls a private event handler the way a click would, with a null sender and empty event
        /// args.
        /// </summary>
        private void Click(string handler) =>
            typeof(Form1).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_form, new object[] { null, EventArgs.Empty });

        [Fact]
        public void Start_ListsTheSerialPorts()
        {
            Assert.Equal(SerialPort.GetPortNames(), Field<ComboBox>("PortNameBox").Items.Cast<string>());
        }

        [Fact]
        public void AnalyzeResponse_SetsTheUpgradeStatesFromExactReplies()
        {
            // check_ok is static, so it is reset first to keep state from other tests out.
            Form1.check_ok = 0;
            // Expected results: the reply that starts with the start-of-text byte gives check_ok
            // 2, FWOK sets the firmware flag, and CheckSumFail and CheckSumOK give 1 and 2. A b:
            // reply sets the protocol number even with text before it.
            _form.AnalyzeResponse("\u0002ok ");
            Assert.Equal(2, Form1.check_ok);

            _form.AnalyzeResponse("FWOK");
            Assert.True(_form.FwupdataFlag);

            _form.AnalyzeResponse("CheckSumFail");
            Assert.Equal(1, _form.CheckSum);
            _form.AnalyzeResponse("CheckSumOK");
            Assert.Equal(2, _form.CheckSum);

            _form.AnalyzeResponse("xb:1");
            Assert.Equal(1, _form.checkProtocolNumber);
            _form.AnalyzeResponse("b:3");
            Assert.Equal(3, _form.checkProtocolNumber);
        }

        [Fact]
        public void ChecksumAndVersionNumbers()
        {
            // The sum of 3 bytes from index 1 is 1 + 2 + 255 = 258. Versions pack two decimal
            // digits per part, so 1.2.3 gives 1·10000 + 2·100 + 3 = 10203. The expected 1001 for
            // 0.A.1 counts A as 10.
            Assert.Equal(258, _form.checksum(new byte[] { 9, 1, 2, 255, 9 }, 1, 3));
            Assert.Equal(10203, _form.GetVersionInt("1.2.3", 3));
            Assert.Equal(1001, _form.GetVersionInt("0.A.1", 3));
        }

        [Fact]
        public void ConnectShowsThePrinterAgainAfterDisconnectAndUpgradeSendsTheBuiltInImageInChunks()
        {
            // A fresh temporary folder holds the two link names, so separate runs never share
            // ports.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "form-pty-" + Guid.NewGuid().ToString("N"))).FullName;
            // socat joins two raw pseudo-terminals without echo and links them as form and
            // printer; the loop below waits until the printer link exists before opening it.
            using (var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/form pty,raw,echo=0,link={dir}/printer"))
            {
                try
                {
                    while (!File.Exists(dir + "/printer"))
                    {
                        Thread.Sleep(20);
                    }
                    using var printer = new Printer(dir + "/printer");
                    // The printer script gives two identical query answers, one for each connect,
                    // then acknowledges the 9000-byte firmware announcement. It then takes each
                    // chunk and acknowledges it before the next. 8 + 8192 + 4 and 8 + 808 + 4 are
                    // the exact byte counts taken, and 8192 + 808 = 9000 as announced.
                    var answers = Task.Run(() =>
                    {
                        printer.Await("XYZv3/query=a");
                        printer.Say("p:daVinciF20\nv:1.0.0\nb:3\ni:1.0.0\n");
                        printer.Await("XYZv3/query=a");
                        printer.Say("p:daVinciF20\nv:1.0.0\nb:3\ni:1.0.0\n");
                        printer.Await("XYZv3/firmware=_3F1SW_FW_V1_0_7,9000");
                        printer.Say("ok\n");
                        var first = printer.Take(8 + 8192 + 4);
                        printer.Say("ok\n");
                        var last = printer.Take(8 + 808 + 4);
                        printer.Say("ok\n");
                        printer.Await("XYZv3/uploadDidFinish");
                        return (first, last);
                    });

                    // As in the shown form, the receive thread's updates go through the UI thread.
                    Assert.NotEqual(IntPtr.Zero, _form.Handle);
                    Field<ComboBox>("PortNameBox").Text = dir + "/form";
                    Connect("daVinciF20", "1.0.0");
                    Disconnect();
                    Connect("daVinciF20", "1.0.0");
                    Click("btnStep1_Click");
                    // Waits up to 60 s for the whole printer script to finish.
                    Assert.True(answers.Wait(TimeSpan.FromSeconds(60)));
                    var (firstChunk, lastChunk) = answers.Result;

                    // The built-in image is a resource of the form's assembly; its first 16 bytes
                    // are not sent, so the image compared is the rest.
                    var resource = (byte[])typeof(Form1).Assembly.GetType("FirmwareUpgrade.Properties.Resources")
                        .GetProperty("_3F1SW_FW_V1_0_7", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                    var image = resource.Skip(16).ToArray();
                    // Each chunk begins with 8 bytes: a chunk index (0, then 1) and a length,
                    // 0x2000 = 8192 and 0x0328 = 808. The 4 trailing bytes of each chunk are not
                    // checked.
                    Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x20, 0 }, firstChunk.Take(8));
                    Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 3, 0x28 }, lastChunk.Take(8));
                    Assert.Equal(image, firstChunk.Skip(8).Take(8192).Concat(lastChunk.Skip(8).Take(808)));
                    Message("FW_UPGRAD_SUCCESS");
                    // After success, the printer box is expected to hold only a line break.
                    Assert.Equal("\r\n", Field<TextBox>("txtPrinter").Text);

                    // A new printer on the same line, after the upload closed the port. It answers
                    // the announcement of a second upload after 6 s, and not the last chunk.
                    answers = Task.Run(() =>
                    {
                        printer.Await("XYZv3/query=a");
                        printer.Say("p:daVinciF10\nv:1.0.1\nb:3\ni:1.0.0\n");
                        printer.Await("XYZv3/firmware=_3F1SW_FW_V1_0_7,9000");
                        Thread.Sleep(6000);
                        Assert.Equal("", printer.Pending());
                        printer.Say("ok\n");
                        var first = printer.Take(8 + 8192 + 4);
                        printer.Say("ok\n");
                        return (first, printer.Take(8 + 808 + 4));
                    });
                    // Connecting again must read the new model and version, so the port has to
                    // open again after the upload closed it.
                    Connect("daVinciF10", "1.0.1");
                    Click("btnStep1_Click");
                    // The form is expected to give up and show the failure box; by then the script
                    // has already finished, which Wait(0) checks without waiting.
                    Message("L_FW_UPGRAD_FAILED");
                    Assert.True(answers.Wait(0));
                    Disconnect();
                }
                finally
                {
                    // The pty pair goes away with socat, whatever the outcome of the test.
                    socat.Kill();
                }
            }
        }

        /// <summary>
        /// Waits for the upload's message box, checks its text and closes it with OK.
        /// </summary>
        private void Message(string text)
        {
            // Polls for up to 30 s for any open form other than Form1, pumping the message loop so
            // the box can be created.
            var end = DateTime.Now.AddSeconds(30);
            Form message;
            while ((message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is Form1))) == null)
            {
                Assert.True(DateTime.Now < end, "No message box.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One more pump runs pending UI work before the box's private msgbox_text field is
            // read.
            Application.DoEvents();
            Assert.Equal(text, message.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(message));
            // Close runs through Invoke on the box's own thread.
            message.Invoke((Action)message.Close);
        }

        private void Connect(string model, string version)
        {
            // DoEvents runs the queued updates from the receive thread, so the model and version
            // boxes are filled before they are read.
            Click("OpenPort_Click");
            Application.DoEvents();
            Assert.Equal(model + "\r\n", Field<TextBox>("txtPrinter").Text);
            Assert.Equal(version + "\r\n", Field<TextBox>("txtVersion").Text);
            Assert.True(Field<Button>("btnStep1").Enabled);
        }

        /// <summary>
        /// DisConnect clears the printer and prints nothing: ClosePort_Click prints a failed close.
        /// </summary>
        private void Disconnect()
        {
            // Console.Out is swapped for a StringWriter only during the click and is put back
            // before the asserts.
            var output = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            Click("ClosePort_Click");
            Console.SetOut(output);
            Assert.Equal("", printed.ToString());
            Assert.Equal("", Field<TextBox>("txtPrinter").Text);
            Assert.Equal("", Field<TextBox>("txtVersion").Text);
            Assert.False(Field<Button>("btnStep1").Enabled);
        }

        /// <summary>
        /// The printer's end of the line: waits for text, takes raw bytes and answers.
        /// </summary>
        private class Printer : IDisposable
        {
            /// <summary>
            /// ISO-8859-1 maps each byte 0–255 to one char and back, so string offsets in _seen
            /// equal byte offsets and Take returns the raw bytes sent.
            /// </summary>
            private readonly SerialPort _port = new SerialPort { BaudRate = 115200, Encoding = Encoding.GetEncoding("iso-8859-1") };
            /// <summary>
            /// _seen keeps everything received; _position marks the first char not yet consumed by
            /// Await or Take.
            /// </summary>
            private readonly StringBuilder _seen = new StringBuilder();
            private int _position;

            public Printer(string path)
            {
                _port.PortName = path;
                _port.Open();
            }

            /// <summary>
            /// Waits for the marker; the form's V2 query must not come first (a V3 printer answered).
            /// </summary>
            public void Await(string marker) => Wait(() =>
            {
                // Searches only from the cursor. The V2-query check covers just the text before
                // the match, or all pending text while nothing has matched.
                int found = _seen.ToString().IndexOf(marker, _position, StringComparison.Ordinal);
                Assert.DoesNotContain("XYZ_@3D:0", _seen.ToString(_position, (found >= 0 ? found : _seen.Length) - _position));
                // With no match the cursor stays put, so the next poll searches the grown text
                // again.
                _position = found >= 0 ? found + marker.Length : _position;
                return found >= 0;
            });

            public byte[] Take(int count)
            {
                // Waits until count chars past the cursor have arrived, then consumes exactly
                // those; any surplus stays for the next call.
                Wait(() => _seen.Length >= _position + count);
                _position += count;
                return _port.Encoding.GetBytes(_seen.ToString(_position - count, count));
            }

            public string Pending()
            {
                // Reads once without waiting, so it returns only what has already arrived.
                _seen.Append(_port.ReadExisting());
                return _seen.ToString(_position, _seen.Length - _position);
            }

            public void Say(string text) => _port.Write(text);

            public void Dispose() => _port.Dispose();

            private void Wait(Func<bool> found)
            {
                // The condition is checked before each read, so text already in _seen satisfies it
                // at once; otherwise it polls every 20 ms for up to 30 s.
                var end = DateTime.Now.AddSeconds(30);
                while (!found())
                {
                    Assert.True(DateTime.Now < end, "The form did not send what the printer waits for.");
                    Thread.Sleep(20);
                    _seen.Append(_port.ReadExisting());
                }
            }
        }
    }
}
