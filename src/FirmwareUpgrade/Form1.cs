/*
 * Windows Forms tool that connects to a printer over a serial port, identifies its model, firmware
 * version and protocol generation from the replies, and uploads a firmware image in checksummed
 * chunks. OpenPort_Click opens the port, hooks received to DataReceived and sends a V3 query, then
 * sends a V2 query if no V3 answer came within three seconds. received runs on the port's event
 * thread, splits the stream into lines, shows model and version through myUI and passes each line
 * to AnalyzeResponse, which records acknowledgements in check_ok, CheckSum and FwupdataFlag. The
 * upload methods run on a worker thread and poll those fields to pace each chunk, so the receive
 * thread and the worker coordinate through this shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Security.AccessControl;

namespace FirmwareUpgrade
{
    /// <summary>
    /// Keeps connection, detection and upload state in fields, many public or static, which the
    /// receive thread writes and the upload thread reads.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Acknowledgement flag for the V3 upload: the upload thread sets it to 0 before it expects
        /// a reply, and AnalyzeResponse sets it to 2 when a line reads exactly "ok". Being static,
        /// all Form1 instances share it.
        /// </summary>
        public static int check_ok = 0;
        /// <summary>
        /// Static port shared by every instance and by the receive and upload threads; it is null
        /// after a disconnect, and OpenPort_Click replaces it with a new object on each connect.
        /// </summary>
        private static SerialPort serial = null;

        public Socket clientSock;
        /// <summary>
        /// Cleared by serialwrite when a write throws.
        /// </summary>
        public static bool usbconnect = true;
        /// <summary>
        /// Created anew on each successful connect and set by TrySendNextLine after every complete
        /// received line.
        /// </summary>
        private static AutoResetEvent writeEvent;
        #region pars

        /// <summary>
        /// Per-frame result for the V2 upload: 2 after "CheckSumOK" or "M2_OK", 1 after
        /// "CheckSumFail". V2FwUpgrade resends the frame while it reads 1 and resets it to 0 after
        /// each frame.
        /// </summary>
        public int CheckSum = 0;
        public int error_handel = 0;

        public string[] FWHeaddata;
        public string[] AESFWHeaddata;
        public string FWVersionHead;
        public string FWVersion_Aes_Head;
        public string file_name = "";
        public string file_data = "";
        public bool breakForLoop = false;

        public int sizenumber = 0;
        public int datalength = 0;
        public int test = 1;

        /// <summary>
        /// While it holds 2, which V3FwUpgrade sets, p: and mdu: replies no longer change
        /// machineModel.
        /// </summary>
        public int fw_upgrafe_flag = 1; //fw upgrade lock for download protocol
        public bool MachineModelString = false;

        public FWupdata Fwstate;

        /// <summary>
        /// Supplies the model identifier strings that machineModel is compared with.
        /// </summary>
        public Print_type Print_type_define = new Print_type();
        /// <summary>
        /// Turned true by a "FWOK" reply; V2FwUpgrade waits for it before sending the M1 command.
        /// </summary>
        public bool FwupdataFlag = false;

        #endregion

        /// <summary>
        /// A newly constructed SerialPort is not open, so both upgrade buttons start disabled, and
        /// the red OpenPort colour marks the disconnected state.
        /// </summary>
        public Form1()
        {
            try
            {
                serial = new SerialPort();
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            InitializeComponent();
            if ((serial != null) && (!serial.IsOpen))
            {
                btnStep1.Enabled = false;
                btnStep2.Enabled = false;
            }
            PortNameGet();
            OpenPort.BackColor = Color.Red;

        }
        #region fun
        /// <summary>
        /// Refills the port list from the names the system reports. Each name also becomes the box
        /// text, so the last one listed ends up selected; with no ports the loop sets no text.
        /// </summary>
        private void PortNameGet()
        {
            PortNameBox.Items.Clear();
            try
            {
                foreach (string port in SerialPort.GetPortNames())
                {
                    PortNameBox.Items.Add(port);
                    PortNameBox.Text = port;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Tears down the connection and returns the UI to the disconnected state. sender and e are
        /// not read, so the version checks call it with nulls. Errors while closing are only
        /// logged, and serial becomes null either way.
        /// </summary>
        private void ClosePort_Click(object sender, EventArgs e)
        {
            try
            {
                breakForLoop = true;
                if (serial != null)
                {
                    serial.Close();
                    serial.Dispose();
                }

            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            serial = null;
            // Reset so the next connect runs protocol detection from scratch.
            checkProtocolNumber = 1;

            btnStep1.Enabled = false;
            btnStep2.Enabled = false;
            OpenPort.Visible = true;
            ClosePort.Visible = false;
            this.txtPrinter.Text = "";
            this.txtVersion.Text = "";

            OpenPort.BackColor = Color.Red;
        }
        public string headcommand = "";
        public string FWcheckHead = "";
        /// <summary>
        /// Model identifier from the last p: or mdu: reply; compared by value with
        /// Print_type_define's strings and searched by V2FwUpgrade.
        /// </summary>
        public string machineModel = "";
        public string fw_aes128 = "";
        /// <summary>
        /// Configures 8 data bits, no parity and one stop bit at the rate in printFeedRateBox,
        /// opens the port and starts detection. If Open throws, the message is shown and the method
        /// returns with the buttons unchanged.
        /// </summary>
        private void OpenPort_Click(object sender, EventArgs e)
        {
            serial = new SerialPort();
            bool IsOpen;

            serial.WriteTimeout = 5000;
            serial.ReadTimeout = 2000;

            // ISO-8859-1 maps each byte value 0 to 255 to exactly one character, so string reads
            // and writes carry raw byte values unchanged.
            serial.Encoding = Encoding.GetEncoding("iso-8859-1");
            serial.PortName = PortNameBox.GetItemText(this.PortNameBox.Text);
            serial.BaudRate = Convert.ToInt32(printFeedRateBox.Text);
            serial.Parity = Parity.None;
            serial.DataBits = 8;
            serial.StopBits = StopBits.One;
            serial.RtsEnable = false;
            serial.DtrEnable = false;
            try
            {
                serial.Open();

            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                return;
            }

            // DTR is raised and dropped, and the input buffer is then emptied, so replies read
            // afterwards arrive after the queries below.
            serial.DtrEnable = true;
            serial.DtrEnable = false;
            serial.DiscardInBuffer();
            IsOpen = serial.IsOpen;
            ClosePort.Visible = true;
            OpenPort.Visible = false;
            if (IsOpen == true)
            {
                // Created before the handler is attached, because received calls TrySendNextLine,
                // which sets this event.
                writeEvent = new AutoResetEvent(false);
                // DataReceived fires once at least three bytes are waiting, so even a
                // two-character reply with a single line-ending byte raises it.
                serial.ReceivedBytesThreshold = 3;
                serial.DataReceived += received;   //set event handler
                queryV3();

            }
            else
            {
                ClosePort.BackColor = Color.Red;
            }

            #region fw_h_check
            // Blocks the UI thread for 3 s so the V3 reply can be processed on the receive thread
            // first. queryV2 is sent only if no "b:" line arrived in that time. myUI only posts its
            // updates, so the receive thread goes on during the wait and they show once it ends.
            Thread.Sleep(3000);
            if (checkProtocolNumber == 1)
            {
                queryV2();
            }
            #endregion
        }

        /// <summary>
        /// Text received but not yet ended by a line break, carried across DataReceived events.
        /// </summary>
        private string read = "";

        /// <summary>
        /// 1 until a reply containing "b:" is parsed, then 3; OpenPort_Click sends the V2 query
        /// only if it is still 1 after the wait.
        /// </summary>
        public int checkProtocolNumber = 1;
        /// <summary>
        /// Runs on the serial port's event thread. It appends everything waiting to read, turning
        /// CR into LF, then removes one complete line per pass. For example "ok\r\n" becomes
        /// "ok\n\n", giving "ok" and then an empty line, which skips AnalyzeResponse. Text without
        /// a line end stays in read for the next event.
        /// </summary>
        private void received(object sender, SerialDataReceivedEventArgs e)  //event return
        {

            string s = serial.ReadExisting();
            read += s.Replace('\r', '\n');
            while (true)
            {
                int n = read.IndexOf('\n');
                if (n < 0) break;
                string str = read.Substring(0, n);
                System.Console.WriteLine(str);
                #region fw_h
                // Each tag must start the line, since the test is IndexOf == 0. This tag, mdu: and
                // fw_v: ignore case, while v: and i: do not. The Length check makes sure text
                // follows the tag.
                if (str.ToLower().IndexOf("p:") == 0 && str.Length > 2)    //get printer model
                {
                    str = str.Remove(0, 2);

                    // Model updates are accepted only while no V3 upload is running and when the
                    // text holds no "$".
                    if (this.fw_upgrafe_flag == 1 && !string.IsNullOrEmpty(str) && str.IndexOf("$") == -1)
                    {
                        machineModel = str;  
                        myUI(machineModel, this.txtPrinter);
                    }

                }
                else if (str.IndexOf("v:") == 0 && str.Length > 2)  //get fw. version
                {
                    str = str.Remove(0, 2);
                    myUI(str, this.txtVersion);
                }
                else if (str.IndexOf("i:") == 0 && str.Length > 2)  //machineFirmwareVersion
                {

                    // An i: reply enables the upgrade button; the rest of its text is not used.
                    myUI("true", this.btnStep1);
                }
                else if (str.ToLower().IndexOf("mdu:") == 0 && str.Length > 4)   //get printer model
                {
                    str = str.Remove(0, 4);

                    if (this.fw_upgrafe_flag == 1 && !string.IsNullOrEmpty(str) && str.IndexOf("$") == -1)
                    {
                        // Unlike p:, an mdu: reply updates machineModel without showing it.
                        machineModel = str;
                    }

                }
                else if (str.ToLower().IndexOf("fw_v:") == 0 && str.Length > 5)  //get fw. version
                {
                    str = str.Remove(0, 5);
                    myUI(str, this.txtVersion);
                }
                #endregion

                // The consumed line and its LF are removed before dispatch. In the tagged branches
                // above str has already lost its tag, so AnalyzeResponse sees, for example, the
                // bare version text rather than the whole line.
                read = read.Substring(n + 1);
                if (str.Length > 0)
                {
                    AnalyzeResponse(str);
                }
                // Signals writeEvent once for every complete line, empty ones included.
                TrySendNextLine();

            }

        }
     
        #region fw_serial_res
        /// <summary>
        /// Drops leading control characters below 32 and surrounding white space, then compares the
        /// whole reply exactly and case-sensitively, so "OK" or "ok." set nothing. Only the final
        /// "b:" test looks for a substring.
        /// </summary>
        public void AnalyzeResponse(string res)
        {
            while (res.Length > 0 && res[0] < 32)
            {
                res = res.Substring(1);
            }
            res = res.Trim();

            if (res.Equals("ok"))
            {
                Form1.check_ok = 2;
            }
            if (res.Equals("FWOK"))
            {

                FwupdataFlag = true;
            }

            if ((res.Equals("M2_OK")))			//M2 command received (V3 firmware)
            {
                CheckSum = 2;
            }
            if (res.Equals("CheckSumOK"))  //response to gcode command
            {
                CheckSum = 2;
            }
            if (res.Equals("CheckSumFail"))  //response to gcode command
            {
                CheckSum = 1;
            }

            // Contains finds "b:" anywhere, but Query_Parse acts only when the text before the
            // first colon is exactly "b"; "xb:1" passes this test and changes nothing.
            if (res.Contains("b:"))
            {
                Query_Parse(res);
            }
        }
        #endregion

        /// <summary>
        /// Sets writeEvent; received calls it after each line it takes out.
        /// </summary>
        public void TrySendNextLine()
        {
            writeEvent.Set();
        }

        /// <summary>
        /// Split always yields at least one element, so Cmd_split[0] exists even without a colon. A
        /// first field of exactly "b" marks the printer as protocol 3, which stops OpenPort_Click
        /// from sending the V2 query.
        /// </summary>
        public void Query_Parse(string parse_data)
        {
            string[] Cmd_split = parse_data.Split(':');

            switch (Cmd_split[0])
            {
                case "b":
                    checkProtocolNumber = 3;
                    break;
            }

        }
       
        #region fun
        /// <summary>
        /// Chooses which upgrade step to enable from the model and the reported version. "0.A.1"
        /// counts as current: both buttons are disabled, a message is shown and the port is closed.
        /// A second listed version enables step 2, and any other version enables step 1. For the
        /// first model the step-2 version is "0.A.0", so "0.A.B" matches no branch there and leaves
        /// the buttons unchanged. Models outside the three change nothing.
        /// </summary>
        public void check_v_info_print_version(string version)
        {
            if (machineModel == Print_type_define.F10)
            {
                if (version == "0.A.1")
                {
                    #region latest
                    myUI("false", this.btnStep1);
                    myUI("false", this.btnStep2);
                    MessageBox.Show("da Vinci 1.0 already up to the latest version");
                    ClosePort_Click(null, null);
                    #endregion
                }
                else if (version == "0.A.0")
                {
                    myUI("false", this.btnStep1);
                    myUI("true", this.btnStep2);

                }
                else if ((version != "0.A.B") && (version != "0.A.1"))
                {
                    #region upgrade
                    myUI("true", this.btnStep1);
                    myUI("false", this.btnStep2);
                    #endregion
                }
            }
            else if (machineModel == Print_type_define.F20)
            {
                if (version == "0.A.1")
                {
                    #region latest
                    myUI("false", this.btnStep1);
                    myUI("false", this.btnStep2);
                    MessageBox.Show("da Vinci 2.0 already up to the latest version");
                    ClosePort_Click(null, null);
                    #endregion
                }
                else if (version == "0.A.B")
                {

                    #region V2
                    myUI("false", this.btnStep1);
                    myUI("true", this.btnStep2);
                    #endregion
                }

                else if ((version != "0.A.B") && (version != "0.A.1"))
                {
                    #region V3
                    myUI("true", this.btnStep1);
                    myUI("false", this.btnStep2);
                    #endregion
                }
            }
            else if (machineModel == Print_type_define.F1JS)
            {
                // This branch sets Enabled directly instead of going through myUI, so unlike the
                // other two it does not post to the UI thread.
                if (version == "0.A.1")
                {
                    #region V3
                    this.btnStep1.Enabled = false;
                    this.btnStep2.Enabled = false;
                    MessageBox.Show("da Vinci Jr. 3in1 already up to the latest version");
                    ClosePort_Click(null, null);
                    #endregion
                }
                else if (version == "0.A.B")
                {

                    #region V2
                    this.btnStep1.Enabled = false;
                    this.btnStep2.Enabled = true;
                    #endregion
                }

                else if ((version != "0.A.B") && (version != "0.A.1"))
                {
                    #region V3
                    this.btnStep1.Enabled = true;
                    this.btnStep2.Enabled = false;
                    #endregion
                }
            }
        }

        /// <summary>
        /// Maps the three Print_type identifiers and one literal identifier to display names in
        /// txtPrinter. Any other model shows "no support" and a message, then disconnects. The
        /// parameter hides the machineModel field, so the field itself is not read here.
        /// </summary>
        public void check_p_info_print_model(string machineModel)
        {
            if (machineModel == Print_type_define.F10)
            {
                myUI("da Vinci 1.0", this.txtPrinter);
            }
            else if (machineModel == Print_type_define.F20)
            {
                myUI("da Vinci 2.0", this.txtPrinter);
            }
            else if (machineModel == Print_type_define.F1JS)
            {
                myUI("da Vinci Jr. 3in1", this.txtPrinter);
            }
            else if (machineModel == "dvF10SA000")
            {
                myUI("da Vinci 1.0A", this.txtPrinter);
            }
            else  //not support
            {
                myUI("no support", this.txtPrinter);
                MessageBox.Show("Please connect:\r\nda Vinci 1.0/da Vinci 2.0/da Vinci Jr. 3in1");
                ClosePort_Click(null, null);
            }
        }


        /// <summary>
        /// Also sets fw_upgrafe_flag to 1 so model replies are accepted. The query goes out with no
        /// line terminator, and a write failure is only logged, so detection still ends with the
        /// three-second wait.
        /// </summary>
        public void queryV3()
        {
            fw_upgrafe_flag = 1;
            var buf = "XYZv3/query=a";
            try
            {
                serial.Write(buf);

            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Same as queryV3 with the V2 query string; OpenPort_Click sends it only when no "b:"
        /// reply arrived.
        /// </summary>
        public void queryV2()
        {
            fw_upgrafe_flag = 1;
            var buf = "XYZ_@3D:0";
            try
            {
                serial.Write(buf);

            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }
        #endregion

        #region UI
        /// <summary>
        /// Matches myUI's signature so BeginInvoke can call myUI again on the UI thread.
        /// </summary>
        private delegate void myUICallBack(string myStr, Control ctl);
        /// <summary>
        /// Re-enters itself on the UI thread via BeginInvoke, which returns at once, so the receive
        /// thread never waits for the UI thread. For buttons, "true"/"false" set Enabled and
        /// "true1"/"false1" set Visible; any other text is ignored. Text boxes get a CRLF appended.
        /// </summary>
        private void myUI(string myStr, Control ctl)
        {

            if (this.InvokeRequired)
            {
                myUICallBack myUpdate = new myUICallBack(myUI);
                BeginInvoke(myUpdate, new object[] { myStr, ctl });
            }
            else
            {
                if (ctl is TextBox)
                {
                    ctl.Text = myStr + "\r\n";
                }
                else if (ctl is Button)
                {


                    if (myStr == "false")
                    {
                        ctl.Enabled = false;
                    }
                    else if (myStr == "true")
                    {
                        ctl.Enabled = true;
                    }
                    else if (myStr == "false1")
                    {
                        ctl.Visible = false;
                    }
                    else if (myStr == "true1")
                    {
                        ctl.Visible = true;
                    }

                }
            }


        }
        #endregion

        #endregion

        #region upgrade
        /// <summary>
        /// Disabled first so a second click cannot start a parallel upload. The upload runs on its
        /// own thread, which leaves the UI thread free for the updates myUI posts. The resource is
        /// wrapped in a one-element object array, the shape V3FwUpgrade unpacks.
        /// </summary>
        private void btnStep1_Click(object sender, EventArgs e)
        {
            btnStep1.Enabled = false;

            object[] data = new object[1];
            data[0] = FirmwareUpgrade.Properties.Resources._3F1SW_FW_V1_0_7;
            Thread bgThreadV3 = new Thread(new ParameterizedThreadStart(V3FwUpgrade));
            bgThreadV3.Start(data);
        }

        private void btnStep2_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Upload worker for protocol 3. It strips a 16-character header from the image when one is
        /// found, announces a name and the length, and waits for "ok". It then sends frames of up
        /// to 8192 payload bytes, each only after the previous "ok", and ends with the done
        /// command. Each failure shows a message and returns; success closes the port and restores
        /// the disconnected UI.
        /// </summary>
        public void V3FwUpgrade(Object pArgs)
        {
            // Value 2 stops received from replacing machineModel during the upload.
            fw_upgrafe_flag = 2;
            object[] args = (object[])pArgs;
            byte[] UPdata = ((byte[])(args[0]));
            byte[] FWdata = new Byte[UPdata.Length - 16];

            // The image is decoded only to search its first 16 characters for a header tag;
            // IndexOf with start 0 and count 16 limits the search to that window.
            FWcheckHead = Encoding.UTF8.GetString(UPdata);
            int aesVersion = FWcheckHead.IndexOf("dvF", 0, 16);

            // The two fallback tags are tried only when the first tag is absent, and if both occur
            // the position of the one checked last is used.
            if (aesVersion == -1)
            {
                if (FWcheckHead.IndexOf("dv1", 0, 16) != -1)
                {
                    aesVersion = FWcheckHead.IndexOf("dv1", 0, 16);
                }
                if (FWcheckHead.IndexOf("dv2", 0, 16) != -1)
                {
                    aesVersion = FWcheckHead.IndexOf("dv2", 0, 16);
                }
            }
            if (aesVersion != -1)
            {
                try
                {

                    // The 16 characters from the tag onward are kept as the header and split on
                    // '+', and the payload is copied from byte 16 onward, dropping the first 16
                    // bytes. An exception in this block is swallowed.
                    FWVersion_Aes_Head = FWcheckHead.Substring(aesVersion, 16);

                    AESFWHeaddata = FWVersion_Aes_Head.Split('+');
                    FWcheckHead = FWcheckHead.Remove(aesVersion, 16);

                    Array.Copy(UPdata, 16, FWdata, 0, UPdata.Length - 16);


                    UPdata = new byte[FWdata.Length];

                    Array.Copy(FWdata, 0, UPdata, 0, UPdata.Length);
                   
                }
                catch
                {
                    //do not thing
                }

            }

            string PreCheckCommand = "XYZv3/firmware=";
            string DoneCommand = "XYZv3/uploadDidFinish";

            // With a header found, the stripped payload is sent; without one, the file named by
            // file_name is read instead and the resource bytes are not used.
            if (aesVersion != -1)
            {
                UPdata = FWdata;
            }
            else
            {
                UPdata = System.IO.File.ReadAllBytes(file_name);
            }

            #region preCheck
            // An "ok" left from an earlier upload must not count as the answer to this announcement.
            check_ok = 0;
            try
            {
                // Announces the upload as the command, a fixed name, a comma and the payload
                // length in decimal digits. A write failure is only logged, and the wait below
                // then runs to its limit unless an "ok" arrives anyway.
                serial.Write(PreCheckCommand + "_3F1SW_FW_V1_0_7" + "," + UPdata.Length.ToString());
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            #endregion
            // Chunking example: 20000 bytes gives count = 2 and remainder = 3616, so chunks 0 and
            // 1 carry 8192 bytes and chunk 2 carries 3616. Each frame adds 12 bytes: a 4-byte
            // index, a 4-byte length and a 4-byte trailer.
            int oneSize = 8192;
            int datalength = UPdata.Length;
            int count = datalength / oneSize;
            int remainder = datalength % oneSize;
            int plus = 12;
            byte[] Fsenddata = new byte[oneSize + plus];

            #region pre-fun

            int m = 0;
            int n = 0;
            int grp = 0;
            string number = "0000";

            byte[] numberstr = System.Text.Encoding.Default.GetBytes(number);
            byte[] bytecountsum = System.BitConverter.GetBytes(m);
            // n is not changed after this, so the trailer written after every chunk is four zero
            // bytes.
            byte[] bytecountsum2 = System.BitConverter.GetBytes(n);

            #endregion

            #region pars

            int sizenumber = 0;
            numberstr = new byte[4];
            // Length field for full chunks; the last chunk replaces it with remainder.
            byte[] byte2 = System.BitConverter.GetBytes(oneSize);
            DateTime date_star = System.DateTime.Now;

            #endregion

            #region wait check
            // Spins without sleeping until received sets check_ok to 2, or fails once the Seconds
            // part of the elapsed time exceeds 10.
            while (check_ok == 0)
            {
                DateTime t2 = DateTime.Now;
                TimeSpan span = t2 - date_star;
                if (span.Seconds > 10)
                {
                    MessageBox.Show("L_FW_UPGRAD_FAILED");
                    return;
                }

            }
            // The first chunk's timeout counts from the printer's "ok", not from the announcement.
            date_star = System.DateTime.Now;
            #endregion

            // Each pass first applies the five-second limit, then spins until check_ok is 2.
            // sizenumber grows by 8192 even after the short last chunk, which ends the loop. When
            // the length is an exact multiple of 8192, for example 16384, chunks 0 and 1 are sent,
            // the loop ends, and no short frame follows.
            while (sizenumber < datalength)
            {
                numberstr = System.BitConverter.GetBytes(grp);

                DateTime t2 = DateTime.Now;
                TimeSpan span = t2 - date_star;
                if (span.Seconds > 5)
                {
                    // On timeout the port is closed and the disconnected UI restored here, from
                    // the worker thread; errors in each step are only logged.
                    try
                    {
                        try
                        {
                            if (serial != null) { serial.Close(); serial.Dispose(); }
                        }
                        catch (System.Exception ex)
                        {
                            System.Console.WriteLine(ex.Message);
                        }

                        serial = null;
                        OpenPort.Visible = true;
                        ClosePort.Visible = false;

                        btnStep1.Enabled = false;
                        btnStep2.Enabled = false;
                        OpenPort.BackColor = Color.Red;
                    }
                    catch (System.Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }

                    MessageBox.Show("L_FW_UPGRAD_FAILED");
                    return;
                }

                if (check_ok != 2)
                {
                    continue;
                }
                // Clearing check_ok before the write makes the next chunk wait for a fresh "ok" from
                // the printer, so only one chunk is in flight at a time, and an "ok" that comes
                // while the write returns is kept.
                check_ok = 0;

                // grp == count marks the final, shorter chunk.
                if (grp == count)
                {
                    byte2 = System.BitConverter.GetBytes(remainder);
                    mem_copy(Fsenddata, 8, UPdata, sizenumber, remainder);
                    // Index and length bytes are written in reverse of BitConverter's order, which
                    // on a little-endian host puts the most significant byte first: chunk 1
                    // becomes 00 00 00 01 and length 8192 becomes 00 00 20 00.
                    Fsenddata[0] = numberstr[3];
                    Fsenddata[1] = numberstr[2];
                    Fsenddata[2] = numberstr[1];
                    Fsenddata[3] = numberstr[0];
                    Fsenddata[4] = byte2[3];
                    Fsenddata[5] = byte2[2];
                    Fsenddata[6] = byte2[1];
                    Fsenddata[7] = byte2[0];
                    // The trailer sits right after the data, so its position moves with remainder.
                    Fsenddata[remainder + 8] = bytecountsum2[3];
                    Fsenddata[remainder + 9] = bytecountsum2[2];
                    Fsenddata[remainder + 10] = bytecountsum2[1];
                    Fsenddata[remainder + 11] = bytecountsum2[0];

                    // Only remainder + 12 bytes are written, e.g. 3628 for a 3616-byte last chunk.
                    serial.Write(Fsenddata, 0, remainder + plus);
                }
                else
                {
                    mem_copy(Fsenddata, 8, UPdata, sizenumber, oneSize);
                    Fsenddata[0] = numberstr[3];
                    Fsenddata[1] = numberstr[2];
                    Fsenddata[2] = numberstr[1];
                    Fsenddata[3] = numberstr[0];
                    Fsenddata[4] = byte2[3];
                    Fsenddata[5] = byte2[2];
                    Fsenddata[6] = byte2[1];
                    Fsenddata[7] = byte2[0];
                    Fsenddata[oneSize + 8] = bytecountsum2[3];
                    Fsenddata[oneSize + 9] = bytecountsum2[2];
                    Fsenddata[oneSize + 10] = bytecountsum2[1];
                    Fsenddata[oneSize + 11] = bytecountsum2[0];

                    serial.Write(Fsenddata, 0, oneSize + plus);
                }
                sizenumber += oneSize;
                grp++;

                try
                {
                    for (int i2 = 0; i2 < Fsenddata.Length; i2++)
                        Fsenddata[i2] = 0;
                }
                catch (System.Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                t2 = DateTime.Now;
                span = t2 - date_star;
                // The span covers the wait for "ok" plus the write, since date_star was last set.
                // date_star is then restarted for the next chunk.
                if (span.Seconds > 5)
                {
                    MessageBox.Show("L_FW_UPGRAD_FAILED");
                    return;
                }
                date_star = System.DateTime.Now;
            }

            #region upgrade
            try
            {
                // The finish command is sent only once an "ok" follows the final chunk, and the
                // loop ends as soon as it is sent. Without that "ok" within 5 s the upload fails,
                // as for any other chunk.
                do
                {
                    Thread.Sleep(500);
                    if (check_ok == 2)
                    {
                        serial.Write(DoneCommand);
                    }
                    else if ((DateTime.Now - date_star).Seconds > 5)
                    {
                        MessageBox.Show("L_FW_UPGRAD_FAILED");
                        return;
                    }
                } while (check_ok != 2);
            }

            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

            #endregion

            // Back to 1 so p: and mdu: replies update machineModel again.
            fw_upgrafe_flag = 1;

            try
            {
                // Resets the connection and UI as ClosePort_Click does. Text boxes and button
                // visibility go through myUI, while Enabled and BackColor are set directly from
                // this worker thread.
                serial.Close();
                serial = null;
                checkProtocolNumber = 1;

                myUI("", this.txtPrinter);
                myUI("", this.txtVersion);
                btnStep1.Enabled = false;
                btnStep2.Enabled = false;
                myUI("true1", this.OpenPort);
                myUI("false1", this.ClosePort);
                OpenPort.BackColor = Color.Red;

                MessageBox.Show("FW_UPGRAD_SUCCESS");
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }

        }


        /// <summary>
        /// Upload worker for the older protocol. args[0] is the image, and the text of args[1]
        /// before its first '.' names the firmware in the M1 command. After the check command it
        /// waits for "FWOK", sends M1 with the name and the length, then streams frames of up to
        /// 10236 bytes, each followed by a 4-byte sum of its bytes, and resends a frame while the
        /// printer answers "CheckSumFail".
        /// </summary>
        public void V2FwUpgrade(Object pArgs)
        {
            object[] args = (object[])pArgs;
            byte[] data = ((byte[])(args[0]));
            string FWVersion = (string)args[1];
            FWupdata state = new FWupdata();

            #region pars
            string FW_Check_cmd = "XYZ_@3D:3";
            // Both header arrays start as three empty strings, so the model test below can index
            // them even when no header was found.
            FWHeaddata = new string[3] { "", "", "" };
            AESFWHeaddata = new string[3] { "", "", "" };
            sizenumber = 0;

            int i = 0;
            int count = 10236;
            int plus = 4;

            byte[] FW_CHECK_Command = System.Text.Encoding.Default.GetBytes(FW_Check_cmd);
            byte[] firmwarev2 = new byte[data.Length - 16];
            byte[] sendata = new byte[count + plus];

            #endregion

            FWcheckHead = Encoding.UTF8.GetString(data);


            // Only the first tag or the one fallback tag within the first 16 characters counts as
            // a header here.
            int aesVersion = FWcheckHead.IndexOf("dvF", 0, 16);
            if (aesVersion == -1)
            {
                if (FWcheckHead.IndexOf("dv1J", 0, 16) != -1)
                {
                    aesVersion = FWcheckHead.IndexOf("dv1J", 0, 16);
                }

            }

            #region head
            if (aesVersion != -1)
            {
                try
                {

                    FWVersion_Aes_Head = FWcheckHead.Substring(aesVersion, 16);

                    AESFWHeaddata = FWVersion_Aes_Head.Split('+');
                    FWcheckHead = FWcheckHead.Remove(aesVersion, 16);

                    Array.Copy(data, 16, firmwarev2, 0, data.Length - 16);

                    data = new byte[firmwarev2.Length];
                    Array.Copy(firmwarev2, 0, data, 0, data.Length);

                }
                catch
                {
                    //do not thing
                }

            }
            // The fingerprint field is searched in the header-stripped text. Its 28 characters are
            // split on '+'; if fewer than 28 remain, the exception is swallowed and FWHeaddata
            // keeps its empty entries.
            int fingerpringt = FWcheckHead.IndexOf("fingerprint");
            if (fingerpringt != -1)
            {
                try
                {

                    FWVersionHead = FWcheckHead.Substring(fingerpringt, 28);

                    FWHeaddata = FWVersionHead.Split('+');

                }
                catch
                {
                    //do not thing
                }

            }
            #endregion
            try
            {
                // True when the printer model contains any of these header fields that is not
                // empty. An exception during the check is swallowed, and MachineModelString keeps
                // its earlier value.
                MachineModelString = (FWHeaddata[1] != "" && machineModel.Contains(FWHeaddata[1]))
                                    || (AESFWHeaddata[0] != "" && machineModel.Contains(AESFWHeaddata[0]))
                    || machineModel.Contains(FWcheckHead[1]);
            }
            catch { }

            #region pre-fun
            // Chunking example: 25000 bytes gives count1 = 2 and remainder = 4528, so two frames
            // of 10240 bytes are followed by one of 4532.
            datalength = data.Length;
            int count1 = data.Length / count;
            int remainder = data.Length % count;


            byte[] bytecountsum = new byte[1];
            bool sericlreturn = true;
            #endregion
            int temp = 0;
            string[] filename = FWVersion.Split('.');
            #region Command
            // For a version "1.2.3" and 25000 bytes this is "M1:1,25000".
            string command = "M1:" + filename[0] + "," + datalength;
            #endregion
            // The check command is sent before M1, and FwupdataFlag, set by a "FWOK" reply, gates
            // everything after it.
            serial.Write(FW_CHECK_Command, 0, FW_CHECK_Command.Length);
            byte[] SendData = System.Text.Encoding.Default.GetBytes(command);

            DateTime date_star = System.DateTime.Now;

            #region wait ISP M1 feedback
            // Spins until FwupdataFlag equals state.FWOK (true). After more than ten seconds by
            // the Seconds part, the port is closed and the upload fails.
            while (FwupdataFlag == state.FWFAIL)
            {
                DateTime t2 = DateTime.Now;
                TimeSpan span = t2 - date_star;
                if (span.Seconds > 10)
                {
                    //timeout & error
                    try
                    {
                        serial.Close();
                        serial.Dispose();
                    }
                    catch { }
                    MessageBox.Show("L_FW_UPGRAD_FAILED");
                    return;
                }
            }
            #endregion
            // Once the wait above has ended, the flag is true, so M1 and the data frames follow.
            if (FwupdataFlag == state.FWOK)
            {
                #region send M1 pars

                sericlreturn = serialwrite(SendData, 0, SendData.Length);
                #endregion
                #region send M2 pars
                while (sizenumber < datalength)
                {

                    if (i == count1)
                    {
                        #region last group
                        Thread.Sleep(500);
                        mem_copy(sendata, 0, data, sizenumber, remainder);
                        // The checksum covers only this frame's payload. For bytes 0x01 and 0xFF
                        // it is 256, written most significant byte first as 00 00 01 00.
                        temp = checksum(data, sizenumber, remainder);
                        bytecountsum = System.BitConverter.GetBytes(temp);
                        sendata[remainder] = bytecountsum[3];
                        sendata[remainder + 1] = bytecountsum[2];
                        sendata[remainder + 2] = bytecountsum[1];
                        sendata[remainder + 3] = bytecountsum[0];
                        sericlreturn = serialwrite(sendata, 0, remainder + plus);
                        #endregion
                    }
                    else
                    {
                        #region not last
                        mem_copy(sendata, 0, data, sizenumber, count);
                        temp = checksum(data, sizenumber, count);
                        bytecountsum = System.BitConverter.GetBytes(temp);
                        sendata[count] = bytecountsum[3];
                        sendata[count + 1] = bytecountsum[2];
                        sendata[count + 2] = bytecountsum[1];
                        sendata[count + 3] = bytecountsum[0];
                        sericlreturn = serialwrite(sendata, 0, count + plus);
                        #endregion
                    }
                    //delay check
                    Thread.Sleep(80);
                    // No "CheckSumOK" is awaited. After 80 ms the frame is resent every 5 ms for
                    // as long as the receive thread holds CheckSum at 1, and the next frame
                    // follows as soon as it does not.
                    while (CheckSum == 1)
                    {
                        //cycle to check
                        if (i == count1)
                        {
                            sericlreturn = serialwrite(sendata, 0, remainder + plus);
                        }
                        else
                        {
                            sericlreturn = serialwrite(sendata, 0, count + plus);
                        }
                        Thread.Sleep(5);
                    }

                    //check timeout
                    if (sericlreturn == false)
                    {
                        try
                        {
                            serial.Close();
                            serial.Dispose();
                        }
                        catch { }

                        MessageBox.Show("L_FW_UPGRAD_FAILED");
                        return;
                    }

                    // Cleared so a result for this frame does not carry over to the next.
                    CheckSum = 0;
                    sizenumber += count;
                    i++;

                    try
                    {
                        for (int i2 = 0; i2 < sendata.Length; i2++)
                            sendata[i2] = 0;
                    }
                    catch { }

                }
                #endregion
            }

            #region FWupgrade

            // Runs after the last frame: closes and releases the port, resets protocol detection
            // and shows success. Any exception here is swallowed.
            try
            {
                serial.Close();
                serial.Dispose();
                serial = null;
                checkProtocolNumber = 1;
                btnStep1.Enabled = false;
                btnStep2.Enabled = false;
                myUI("true1", this.OpenPort);
                myUI("false1", this.ClosePort);
                OpenPort.BackColor = Color.Red;
                MessageBox.Show("FW_UPGRAD_SUCCESS");

            }
            catch { }
            #endregion
        }

        /// <summary>
        /// Returns true when the write completes. Any exception is caught, usbconnect is set to
        /// false, and false is returned, which V2FwUpgrade treats as a failed upload.
        /// </summary>
        public bool serialwrite(byte[] buffer, int offset, int bufferlength)
        {
            try
            {
                serial.Write(buffer, offset, bufferlength);
                return true;
            }
            catch
            {
                usbconnect = false;
            }
            return false;
        }

        /// <summary>
        /// Copies len bytes one at a time from src at src_offst to dst at dst_offst. A range past
        /// either array's end throws IndexOutOfRangeException after the earlier bytes have been
        /// copied; with len 0 nothing happens.
        /// </summary>
        public void mem_copy(byte[] dst, int dst_offst, byte[] src, int src_offst, int len)
        {
            for (int i = 0; i < len; i++)
            {
                dst[dst_offst++] = src[src_offst++];
            }
            return;
        }

        /// <summary>
        /// Returns a fixed comma-separated list of model tags ending in a comma, so Split(',') on
        /// it yields an empty last entry.
        /// </summary>
        public string Get_web_fw_model()
        {
            return "davincif10_V2,davincif20_V2,dv1JS0A000_V2,";
        }
        #region struct
        /// <summary>
        /// Instance fields, not constants, hold the model identifiers; string == compares them by
        /// value.
        /// </summary>
        public class Print_type
        {
            public string F10 = "daVinciF10";
            public string F20 = "daVinciF20";
            public string F1JS = "dv1JS0A000";
        }
        public class XYZFormat
        {
            public string latest_version { get; set; }
            public string download_url { get; set; }
            public string fingerprint { get; set; }
        }
        /// <summary>
        /// Names the two values of FwupdataFlag for V2FwUpgrade: false while waiting, true after
        /// "FWOK".
        /// </summary>
        public class FWupdata
        {
            public bool FWFAIL = false;
            public bool FWOK = true;
        }
        #endregion

        /// <summary>
        /// Adds the byte values FWdata[size] through FWdata[size + len - 1] into an int; size is a
        /// start offset. A full 10236-byte frame reaches at most 10236 * 255 = 2610180, well within
        /// int's range.
        /// </summary>
        public int checksum(byte[] FWdata, int size, int len)
        {
            int Value = 0;
            for (int i = size; i < size + len; i++)
            {
                Value = FWdata[i] + Value;
               
            }
            return Value;
        }
        #region version compare
        /// <summary>
        /// Turns a dotted version into one number by treating each part as a base-100 digit. A
        /// single letter counts as 10 to 35 by its place after 'a', and other parts go through
        /// Convert.ToInt32. For "0.A.1" the parts give 0, then 0 * 100 + 10 = 10, then 10 * 100 + 1
        /// = 1001. splitNumber caps the number of parts, so the last part keeps any further dots,
        /// and Convert.ToInt32 then throws FormatException.
        /// </summary>
        public int GetVersionInt(string str, int splitNumber)
        {
            int value = 0;
            string PatternToMatch = ".";
            char[] separator = PatternToMatch.ToCharArray();
            string[] splitInfo = str.Split(separator, splitNumber);
            int[] intArray = new int[splitInfo.Count()];
            for (int i = 0; i < splitInfo.Count(); i++)
            {
                if (splitInfo[i].Length == 1)//javescriptHex support
                {
                    char hex = Convert.ToChar(splitInfo[i]);
                    // 65 to 90 and 97 to 122 are 'A' to 'Z' and 'a' to 'z'; a single digit takes
                    // the else path.
                    if ((hex >= 65 && hex <= 90) || (hex >= 97 && hex <= 122))
                        intArray[i] = (char.ToLower(hex) - 'a') + 10;
                    else
                        intArray[i] = (Convert.ToInt32(splitInfo[i]));
                }
                else
                {
                    intArray[i] = (Convert.ToInt32(splitInfo[i]));
                }
                value += intArray[i];
                if (i < splitInfo.Count() - 1)
                    value = value * 100;

            }
            return value;
        }
        #endregion
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.ClosePort = new System.Windows.Forms.Button();
            this.printFeedRateBox = new System.Windows.Forms.ComboBox();
            this.PortNameBox = new System.Windows.Forms.ComboBox();
            this.OpenPort = new System.Windows.Forms.Button();
            this.btnStep1 = new System.Windows.Forms.Button();
            this.btnStep2 = new System.Windows.Forms.Button();
            this.txtPrinter = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.txtVersion = new System.Windows.Forms.TextBox();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.ClosePort);
            this.groupBox3.Controls.Add(this.printFeedRateBox);
            this.groupBox3.Controls.Add(this.PortNameBox);
            this.groupBox3.Controls.Add(this.OpenPort);
            this.groupBox3.Location = new System.Drawing.Point(18, 32);
            this.groupBox3.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox3.Size = new System.Drawing.Size(315, 86);
            this.groupBox3.TabIndex = 6;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Serial Port Set";
            // 
            // ClosePort
            // 
            this.ClosePort.Location = new System.Drawing.Point(184, 32);
            this.ClosePort.Margin = new System.Windows.Forms.Padding(4);
            this.ClosePort.Name = "ClosePort";
            this.ClosePort.Size = new System.Drawing.Size(122, 34);
            this.ClosePort.TabIndex = 3;
            this.ClosePort.Text = "DisConnect";
            this.ClosePort.UseVisualStyleBackColor = true;
            this.ClosePort.Visible = false;
            this.ClosePort.Click += new System.EventHandler(this.ClosePort_Click);
            // 
            // printFeedRateBox
            // 
            this.printFeedRateBox.FormattingEnabled = true;
            this.printFeedRateBox.Items.AddRange(new object[] {
            "2400",
            "4800",
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.printFeedRateBox.Location = new System.Drawing.Point(9, 87);
            this.printFeedRateBox.Margin = new System.Windows.Forms.Padding(4);
            this.printFeedRateBox.Name = "printFeedRateBox";
            this.printFeedRateBox.Size = new System.Drawing.Size(158, 26);
            this.printFeedRateBox.TabIndex = 2;
            this.printFeedRateBox.Text = "115200";
            this.printFeedRateBox.Visible = false;
            // 
            // PortNameBox
            // 
            this.PortNameBox.FormattingEnabled = true;
            this.PortNameBox.Location = new System.Drawing.Point(9, 36);
            this.PortNameBox.Margin = new System.Windows.Forms.Padding(4);
            this.PortNameBox.Name = "PortNameBox";
            this.PortNameBox.Size = new System.Drawing.Size(160, 26);
            this.PortNameBox.TabIndex = 1;
            this.PortNameBox.Text = "COM1";
            // 
            // OpenPort
            // 
            this.OpenPort.Location = new System.Drawing.Point(184, 32);
            this.OpenPort.Margin = new System.Windows.Forms.Padding(4);
            this.OpenPort.Name = "OpenPort";
            this.OpenPort.Size = new System.Drawing.Size(122, 36);
            this.OpenPort.TabIndex = 0;
            this.OpenPort.Text = "Connect";
            this.OpenPort.UseVisualStyleBackColor = true;
            this.OpenPort.Click += new System.EventHandler(this.OpenPort_Click);
            // 
            // btnStep1
            // 
            this.btnStep1.Location = new System.Drawing.Point(29, 153);
            this.btnStep1.Margin = new System.Windows.Forms.Padding(4);
            this.btnStep1.Name = "btnStep1";
            this.btnStep1.Size = new System.Drawing.Size(507, 152);
            this.btnStep1.TabIndex = 9;
            this.btnStep1.Text = "Upgrade";
            this.btnStep1.UseVisualStyleBackColor = true;
            this.btnStep1.Click += new System.EventHandler(this.btnStep1_Click);
            // 
            // btnStep2
            // 
            this.btnStep2.Location = new System.Drawing.Point(318, 153);
            this.btnStep2.Margin = new System.Windows.Forms.Padding(4);
            this.btnStep2.Name = "btnStep2";
            this.btnStep2.Size = new System.Drawing.Size(218, 152);
            this.btnStep2.TabIndex = 10;
            this.btnStep2.Text = "Step2";
            this.btnStep2.UseVisualStyleBackColor = true;
            this.btnStep2.Visible = false;
            this.btnStep2.Click += new System.EventHandler(this.btnStep2_Click);
            // 
            // txtPrinter
            // 
            this.txtPrinter.BackColor = System.Drawing.SystemColors.Info;
            this.txtPrinter.Enabled = false;
            this.txtPrinter.Location = new System.Drawing.Point(18, 21);
            this.txtPrinter.Margin = new System.Windows.Forms.Padding(4);
            this.txtPrinter.Name = "txtPrinter";
            this.txtPrinter.ReadOnly = true;
            this.txtPrinter.Size = new System.Drawing.Size(176, 29);
            this.txtPrinter.TabIndex = 11;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtPrinter);
            this.groupBox1.Location = new System.Drawing.Point(342, 18);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox1.Size = new System.Drawing.Size(208, 62);
            this.groupBox1.TabIndex = 13;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Printer";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.txtVersion);
            this.groupBox2.Location = new System.Drawing.Point(342, 81);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox2.Size = new System.Drawing.Size(208, 64);
            this.groupBox2.TabIndex = 14;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Version";
            // 
            // txtVersion
            // 
            this.txtVersion.Enabled = false;
            this.txtVersion.Location = new System.Drawing.Point(18, 20);
            this.txtVersion.Margin = new System.Windows.Forms.Padding(4);
            this.txtVersion.Name = "txtVersion";
            this.txtVersion.Size = new System.Drawing.Size(176, 29);
            this.txtVersion.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(585, 322);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.btnStep2);
            this.Controls.Add(this.btnStep1);
            this.Controls.Add(this.groupBox3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "Form1";
            this.groupBox3.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.GroupBox groupBox3;
        /// <summary>
        /// ClosePort and OpenPort share one location, and the code switches between them through
        /// Visible.
        /// </summary>
        private System.Windows.Forms.Button ClosePort;
        /// <summary>
        /// Starts hidden; its text, 115200 by default, is still read as the baud rate when
        /// connecting.
        /// </summary>
        private System.Windows.Forms.ComboBox printFeedRateBox;
        private System.Windows.Forms.ComboBox PortNameBox;
        private System.Windows.Forms.Button OpenPort;
        private System.Windows.Forms.Button btnStep1;
        private System.Windows.Forms.Button btnStep2;
        private System.Windows.Forms.TextBox txtPrinter;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox txtVersion;
    }
}
