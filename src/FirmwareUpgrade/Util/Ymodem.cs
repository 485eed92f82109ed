/*
 * Sends a firmware image over a serial port in a YMODEM-style exchange. First it loads the file,
 * either from disk or downloaded. Then it configures and opens the port and writes UserOption as
 * text. After a 'C' it sends block 0 with the file name and size, then CRC-16 data blocks with
 * retries. It ends with two EOTs and an empty final block. The outcome goes to DownloadResult and
 * percentages to DownloadProgress. Path, PortName, BaudRate, UserOption, endSend and
 * DownloadResult must be set before the call. Once the port stage is reached, the finally block
 * disposes the port and nulls the field, so each instance serves one upload.
 */
using FirmwareUpgrade.Models;
using ZentaRo.Util;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;

namespace FirmwareUpgrade.Util
{
    public class Ymodem
    {
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        /// <summary>
        /// 'C' is how the receiver asks for a block in CRC mode. It is awaited before block 0 and
        /// again after it.
        /// </summary>
        const byte C = 0x43;
        /// <summary>
        /// Two CRC bytes follow every data block.
        /// </summary>
        const int crcSize = 2;
        private bool IsAgreeTerms;
        private string SpecName;
        /// <summary>
        /// Both strings are written to the port as text: UserOption just after opening, and endSend
        /// in the finally on every exit past the open.
        /// </summary>
        public string UserOption;//发送选项，以及启动信息
        public string endSend;//中断选项

        /// <summary>
        /// Written as the first byte of every packet built by SendYmodemPacket. It is not derived
        /// from dataSize, so the two must be set consistently.
        /// </summary>
        private byte STX { get; set; }//报文头
        private string path;
        private string portName;
        private int baudRate;
        private int dataSize { get; set; }
        private int? handshake { get; set; }

        SerialPort serialPort;

        /// <summary>
        ///     Constructor creates the Ymodem object with the default values or with the given values
        /// </summary>
        public Ymodem(byte stx = 0x01, int dataSize = 128, int? handshake = null, string specName = "", bool isAgreeTerms = false)
        {
            this.STX = stx;
            this.dataSize = dataSize;
            this.handshake = handshake;
            serialPort = new SerialPort();
            this.IsAgreeTerms = isAgreeTerms;
            this.SpecName = specName;
        }

        public string Path { get { return path; } set { this.path = value; } }
        public string PortName { get { return portName; } set { portName = value; } }
        public int BaudRate { get { return baudRate; } set { baudRate = value; } }

        /// <summary>
        /// Invoked without await, so the Task it returns is not observed.
        /// </summary>
        public Func<int, Task> DownloadProgress { get; set; }
        public Func<ReturnResult, Task> DownloadResult { get; set; }

        /// <summary>
        /// With IsLocal true, Path is read as a local file. With IsLocal false, Path goes to
        /// HttpUtil.DownloadFileFromUrlAsync, which returns the name, the bytes and a url.
        /// </summary>
        public async Task YmodemUploadFile(bool IsLocal = true)
        {
            // packetNumber wraps at 256 for the wire, while sendPacketNumber keeps counting blocks
            // for the progress figure.
            int packetNumber = 0;
            int sendPacketNumber = 0;
            int invertedPacketNumber = 255;
            byte[] data = new byte[dataSize];

            byte[] fileData = null;
            string fileName = "";
            string fileSize = "0";
            string url = "";

            try
            {
                if (IsLocal)
                {
                    using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        fileData = new byte[fileStream.Length];
                        int bytesToRead = fileStream.Read(fileData, 0, fileData.Length);
                        // The size sent in block 0 is the count this single Read call returned, as
                        // decimal text.
                        fileSize = bytesToRead.ToString();
                        fileName = System.IO.Path.GetFileName(path);
                    }

                    if (fileData == null || fileData.Length == 0)
                    {
                        // Analytics events are sent only when the user has agreed to the terms.
                        // The event names separate local from online and success from failure.
                        if (IsAgreeTerms)
                        {
                            await GoogleAnalyticsService.TrackEventAsync("local_upgrade_file_read_fail", new { SpecName = SpecName ?? "", Message = fileName + " is empty file" });
                        }

                    }
                    else
                    {
                        if (IsAgreeTerms)
                        {
                            await GoogleAnalyticsService.TrackEventAsync("local_upgrade_file_read_success", new { SpecName = SpecName ?? "" });
                        }
                    }
                }
                else
                {
                    (fileName, fileData, url) = await HttpUtil.DownloadFileFromUrlAsync(path);
                    // A null download gives an empty size string.
                    fileSize = fileData?.Length.ToString() ?? "";

                    if (fileData == null || fileData.Length == 0)
                    {
                        if (IsAgreeTerms)
                        {
                            await GoogleAnalyticsService.TrackEventAsync("online_upgrade_file_read_fail", string.IsNullOrEmpty(url) ? new { SpecName = SpecName ?? "", Message = fileName + " is empty file" } : new { SpecName = SpecName ?? "", Message = fileName + " " + url });
                        }
                    }
                    else
                    {
                        if (IsAgreeTerms)
                        {
                            await GoogleAnalyticsService.TrackEventAsync("online_upgrade_file_read_success", new { SpecName = SpecName ?? "" });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Read and download errors are logged and tracked, not rethrown. The emptiness
                // check below decides whether to go on.
                LogsUtil.Error(ex.ToString());
                if (IsAgreeTerms)
                {
                    await GoogleAnalyticsService.TrackEventAsync(IsLocal ? "local_upgrade_file_read_fail" : "online_upgrade_file_read_fail", new { SpecName = SpecName ?? "", Message = fileName + " " + ex.Message });
                }
            }

            // With no data, FailedReturn is reported and the method returns. The port is never
            // opened on this path, and the finally block below does not run.
            if (fileData == null || fileData.Length == 0)
            {
                LogsUtil.Error("File is empty.");
                await DownloadResult.Invoke(ReturnResult.FailedReturn);
                serialPort.Close();
                return;
            }

            serialPort.PortName = portName;
            serialPort.BaudRate = baudRate;
            // Each ReadByte that receives nothing throws TimeoutException after 1000 ms.
            // GetReadByte counts these timeouts.
            serialPort.ReadTimeout = 1000;

            // Only the listed values change the port's handshake. Null or any other value leaves
            // the SerialPort default.
            if (handshake == (int)Handshake.None)
                serialPort.Handshake = System.IO.Ports.Handshake.None;
            if (handshake == (int)Handshake.XOnXOff)
                serialPort.Handshake = System.IO.Ports.Handshake.XOnXOff;
            if (handshake == (int)Handshake.RequestToSend)
                serialPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
            if (handshake == 6)
                serialPort.Handshake = System.IO.Ports.Handshake.RequestToSendXOnXOff;

            try
            {
                serialPort.Open();
                await Task.Delay(200);
                // The 200 ms settle and both discards keep stale bytes from being taken as
                // replies.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();

                serialPort.Write(UserOption);
                // Wait until the receiver sends the 'C' signal
                LogsUtil.Info("Begin getReadByte(C)");
                // Allows up to 100 non-'C' bytes, or 10 consecutive timeouts (about 10 s), before
                // giving up.
                if (!GetReadByte(C, 100))
                {
                    LogsUtil.Error("Can't begin the transfer (No 'C' received).");
                    // This is the only failure path that checks DownloadResult for null; every
                    // other path invokes it directly.
                    if (DownloadResult != null)
                    {
                        await DownloadResult.Invoke(ReturnResult.HandshakeFailedReturn);
                        return;
                    }
                    return;
                }
                LogsUtil.Info("Begin the transfer (Received 'C').");
                // Send the initial data package and wait for it to be ACK
                SendYmodemInitialPacket(fileName, fileSize);
                // The receiver must first ACK block 0 and then send 'C' again before data blocks
                // start.
                if (!GetReadByte(ACK, 20))
                {
                    LogsUtil.Error("Can't send the initial packet.");
                    await DownloadResult.Invoke(ReturnResult.FirstFeedbackMismatchReturn);
                    return;
                }
                if (!GetReadByte(C, 20))
                {
                    await DownloadResult.Invoke(ReturnResult.FirstFeedbackMismatchReturn);
                    return;
                }
                //开始发送文件
                int offset = 0;
                while (offset < fileData.Length)
                {
                    // A fresh, zeroed buffer pads the last short block. For example, a 300-byte
                    // file with dataSize 128 sends chunks of 128, 128 and 44 bytes, the last
                    // followed by 84 zeros.
                    data = new byte[dataSize];
                    int remainingBytes = fileData.Length - offset;
                    int chunkSize = Math.Min(dataSize, remainingBytes);
                    Array.Copy(fileData, offset, data, 0, chunkSize);
                    packetNumber++;
                    sendPacketNumber++;
                    // Block 256 gets number 0, block 257 gets 1, and so on.
                    if (packetNumber > 0xFF)
                    {
                        packetNumber = packetNumber - 256;
                    }
                    invertedPacketNumber = 255 - packetNumber;
                    // Computed before the block is sent. For a 300-byte file with 128-byte blocks
                    // this gives 42, 85, then 128, which is clamped to 100.
                    int progress = (int)(dataSize * (float)sendPacketNumber / fileData.Length * 100);
                    if (progress > 100)
                    {
                        progress = 100;
                    }
                    if (DownloadProgress != null)
                    {
                        DownloadProgress.Invoke(progress);
                    }
                    int tries = 0;
                    bool sendStatus = false;
                    // Each block is sent at most 5 times. When the fifth try gets no ACK,
                    // DataFeedbackMismatch is reported and the finally block ends the session.
                    while (tries < 5 && !sendStatus)
                    {
                        // The whole packet is resent on every try.
                        SendYmodemPacket(packetNumber, invertedPacketNumber, data);
                        try
                        {
                            //CRC Check: fails packet resent
                            tries++;
                            var acked = GetReadByte(ACK, 20);
                            LogsUtil.Info($"第{packetNumber}包接收回复{ACK}：{acked}");
                            if (!acked && tries == 5)
                            {
                                await DownloadResult.Invoke(ReturnResult.DataFeedbackMismatchReturn);
                                return;
                            }
                            if (acked)
                            {
                                sendStatus = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogsUtil.Error($"Block {packetNumber}: {ex}");
                            tries = 5 - 1;
                        }
                    }
                    offset = offset + chunkSize;
                }
                //End of Sending
                //EOT指令1 读取的第一个字节是ACK响应
                serialPort.Write(new byte[] { EOT }, 0, 1);
                serialPort.ReadByte();
                //EOT指令2 读取的第一个字节是C响应
                serialPort.Write(new byte[] { EOT }, 0, 1);
                serialPort.ReadByte();
                //Send the final data package
                packetNumber = 0;
                invertedPacketNumber = 255;
                // Builds a 133-byte closing block: header 0x01, number 0, inverse 255, and 128
                // zero data bytes. It uses neither STX nor dataSize. The CRC bytes stay zero,
                // which equals the CRC-16 of all-zero data when the initial value is zero.
                data = new byte[128 + crcSize + 3];
                data[0] = 0x01;
                data[1] = (byte)packetNumber;
                data[2] = (byte)invertedPacketNumber;

                serialPort.Write(data, 0, data.Length);
                // Either 'C' or ACK counts as confirmation, within 20 reads, where timeouts count
                // as reads here.
                if (!GetReadByte(C, ACK, 20))
                {
                    LogsUtil.Error("Can't complete the transfer.");
                    await DownloadResult.Invoke(ReturnResult.LastFeedbackMismatchReturn);
                    return;
                }
            }
            catch (TimeoutException ex)
            {
                // The failure is reported, and then a new exception is thrown. The finally block
                // runs before it reaches the caller, so the caller must handle it.
                LogsUtil.Error("Eductor does not answering");
                await DownloadResult.Invoke(ReturnResult.FailedReturn);
                throw new Exception("Eductor does not answering");
            }
            catch (Exception ex)
            {
                
                LogsUtil.Error("升级出错：" + ex.ToString());
                await DownloadResult.Invoke(new ReturnResult { Success = false, ResultMessage = ex.Message });
                throw new Exception("Eductor does not answering");
            }
            finally
            {
                // Runs on every exit from the try: early returns, failures and normal completion.
                // If Open failed, the Write below throws and is caught, and Dispose still runs.
                if (serialPort != null)
                {
                    try
                    {
                        await Task.Delay(200);
                        serialPort.Write(endSend);
                        await Task.Delay(100);
                        if (serialPort.IsOpen)
                        {
                            serialPort.DiscardInBuffer();
                            serialPort.DiscardOutBuffer();
                            serialPort.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogsUtil.Error("Close SerialPort Error: " + ex.Message);
                    }
                    finally
                    {
                        serialPort.Dispose();
                        serialPort = null!;
                    }
                }
                await Task.Delay(300);
            }
            //File transfer is successful
            await Task.Delay(1200);
            LogsUtil.Error("File transfer is succesful");
            await DownloadResult.Invoke(ReturnResult.SuccessReturn);
            return;
        }


        /// <summary>
        /// Reads single bytes until one equals flag. count counts non-matching bytes received.
        /// noReadCount counts consecutive timeouts, and any received byte resets it. The method
        /// returns false after maxCount mismatches or 10 timeouts in a row, about 10 s at the 1000
        /// ms ReadTimeout. Exceptions other than timeouts propagate to the caller.
        /// </summary>
        bool GetReadByte(int flag, int maxCount = 20)
        {
            var count = 0;
            var noReadCount = 0;
            byte buffer = 0x0;
            while (count < maxCount && noReadCount < 10)
            {
                try
                {
                    buffer = (byte)serialPort.ReadByte();
                    LogsUtil.Info($"回复:{buffer}");
                    if (buffer == flag)
                    {
                        return true;
                    }
                    else
                    {
                        noReadCount = 0;
                    }

                    count++;
                }
                catch (TimeoutException tex)
                {
                    noReadCount++;
                }
            }
            return false;
        }
        /// <summary>
        /// Accepts either of two bytes. Mismatches and timeouts share one counter here, so maxCount
        /// 20 means at most 20 reads in all, about 20 s if every read times out.
        /// </summary>
        bool GetReadByte(int flag, int other, int maxCount = 20)
        {
            var count = 0;
            byte buffer = 0x0;
            while (count < maxCount)
            {
                try
                {
                    buffer = (byte)serialPort.ReadByte();
                    LogsUtil.Info($"回复{buffer}");
                    if (buffer == flag || buffer == other)
                    {
                        return true;
                    }
                    count++;
                }
                catch (TimeoutException tex)
                {
                    count++;
                }
            }
            return false;
        }


        /// <summary>
        /// Block 0 layout: the UTF-8 name, one zero byte, then the size as decimal text, padded
        /// with zeros to dataSize. For example, "fw.bin" and "300" fill bytes 0–5, 6 (the zero) and
        /// 7–9. The name plus size plus one must fit in dataSize, or Array.Copy throws.
        /// </summary>
        private void SendYmodemInitialPacket(string fileName, string fileSize)
        {
            LogsUtil.Error("fileSize:" + fileSize);
            byte[] data = new byte[dataSize];
           
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(fileName);
            byte[] sizeBytes = System.Text.Encoding.UTF8.GetBytes(fileSize.ToString());
            Array.Copy(nameBytes, 0, data, 0, nameBytes.Length);
            Array.Copy(sizeBytes, 0, data, nameBytes.Length + 1, sizeBytes.Length);

            SendYmodemPacket(0, 255, data);
        }

        /// <summary>
        /// Packet layout: STX, the block number, its bitwise inverse, dataSize data bytes, then the
        /// 2-byte CRC of the data only. The CRC bytes are in BitConverter order, low byte first on
        /// little-endian hosts. Every caller passes a data array exactly dataSize long.
        /// </summary>
        private void SendYmodemPacket(int packetNumber, int invertedPacketNumber, byte[] data)
        {
            byte[] packet = new byte[3 + dataSize + crcSize];
            packet[0] = STX;
            packet[1] = (byte)packetNumber;
            packet[2] = (byte)~packetNumber;
            data.CopyTo(packet, 3);
            Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.Zeros);
            byte[] crcVal = crc.ComputeChecksumBytes(data);
            crcVal.CopyTo(packet, dataSize + 3);

            serialPort.Write(packet, 0, packet.Length);
        }

    }
}
