using FirmwareUpgrade.Models;
using ZentaRo.Util;
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;

namespace FirmwareUpgrade.Util
{
    /// <summary>
    /// Sends a firmware image to a ProtocolType 3 radio (H1, NR40): the steps of
    /// CustomProtocolModel.CustomProtocolStep in list order, each answered by its ReceiveBytes.
    /// </summary>
    public class CustomProtocol
    {
        const int chunkSize = 1024;
        private bool IsAgreeTerms;
        public string SpecName;
        private string path;
        private string portName;
        private int baudRate;

        SerialPort serialPort;

        public CustomProtocol(int baudRate, string path, string portName, bool isAgreeTerms = false)
        {
            this.baudRate = baudRate;
            this.path = path;
            this.portName = portName;
            this.IsAgreeTerms = isAgreeTerms;
            serialPort = new SerialPort();
        }

        /// <summary>
        /// Progress receives 0 to 100 as frames are acknowledged; Result is awaited and must be set.
        /// </summary>
        public Func<int, Task> DownloadProgress { get; set; }
        public Func<ReturnResult, Task> DownloadResult { get; set; }

        /// <summary>
        /// IsLocal chooses between reading path as a local file and downloading from path as a URL.
        /// Empty or unreadable data ends in FailedReturn before the port is opened.
        /// </summary>
        public async Task CustomProtocolUploadFile(bool IsLocal = true)
        {
            byte[] fileData = null;
            string fileName = "";
            string url = "";
            string mode = IsLocal ? "local" : "online";

            try
            {
                if (IsLocal)
                {
                    fileData = File.ReadAllBytes(path);
                    fileName = System.IO.Path.GetFileName(path);
                }
                else
                {
                    (fileName, fileData, url) = await HttpUtil.DownloadFileFromUrlAsync(path);
                }

                if (IsAgreeTerms)
                {
                    if (fileData == null || fileData.Length == 0)
                    {
                        await GoogleAnalyticsService.TrackEventAsync(mode + "_upgrade_file_read_fail", new { SpecName = SpecName ?? "", Message = fileName + (string.IsNullOrEmpty(url) ? " is empty file" : " " + url) });
                    }
                    else
                    {
                        await GoogleAnalyticsService.TrackEventAsync(mode + "_upgrade_file_read_success", new { SpecName = SpecName ?? "" });
                    }
                }
            }
            catch (Exception ex)
            {
                LogsUtil.Error(ex.ToString());
                if (IsAgreeTerms)
                {
                    await GoogleAnalyticsService.TrackEventAsync(mode + "_upgrade_file_read_fail", new { SpecName = SpecName ?? "", Message = fileName + " " + ex.Message });
                }
            }

            if (fileData == null || fileData.Length == 0)
            {
                LogsUtil.Error("File is empty.");
                serialPort.Dispose();
                await DownloadResult.Invoke(ReturnResult.FailedReturn);
                return;
            }

            ReturnResult result;
            try
            {
                serialPort.PortName = portName;
                serialPort.BaudRate = baudRate;
                serialPort.ReadTimeout = 1000;
                serialPort.Open();
                // Stale bytes must not be taken as a reply.
                serialPort.DiscardInBuffer();
                result = SendSteps(fileData);
            }
            catch (Exception ex)
            {
                LogsUtil.Error("升级出错：" + ex.ToString());
                result = new ReturnResult { Success = false, ResultMessage = ex.Message };
            }
            finally
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort.Dispose();
            }
            await DownloadResult.Invoke(result);
        }

        /// <summary>
        /// The first step whose reply is missing or differs ends the upgrade with its own result.
        /// </summary>
        private ReturnResult SendSteps(byte[] fileData)
        {
            foreach (var step in CustomProtocolModel.CustomProtocolStep)
            {
                bool replied;
                if (step.SendBytes != null)
                {
                    serialPort.Write(step.SendBytes, 0, step.SendBytes.Length);
                    replied = GetReply(step.ReceiveBytes);
                }
                else
                {
                    replied = WriteData(fileData, step.ReceiveBytes);
                }
                LogsUtil.Info($"{step.CustomType} reply matched: {replied}");
                if (!replied)
                {
                    return step.CustomType switch
                    {
                        CustomType.StartLink => ReturnResult.HandshakeFailedReturn,
                        CustomType.FlashRadioType => ReturnResult.RadioFeedbackMismatchReturn,
                        CustomType.WriteData => ReturnResult.DataFeedbackMismatchReturn,
                        CustomType.ProgramEnd or CustomType.StartFlashToWork => ReturnResult.LastFeedbackMismatchReturn,
                        _ => ReturnResult.FailedReturn
                    };
                }
            }
            return ReturnResult.SuccessReturn;
        }

        private bool WriteData(byte[] fileData, byte[] ack)
        {
            for (int offset = 0; offset < fileData.Length; offset += chunkSize)
            {
                int length = Math.Min(chunkSize, fileData.Length - offset);
                var frame = BuildFrame(new DataStructure
                {
                    Addr = (uint)offset,
                    DataLenght = (uint)length,
                    Data = fileData.AsSpan(offset, length).ToArray()
                });
                serialPort.Write(frame, 0, frame.Length);
                if (!GetReply(ack))
                {
                    return false;
                }
                DownloadProgress?.Invoke((int)((long)(offset + length) * 100 / fileData.Length));
            }
            return true;
        }

        /// <summary>
        /// Frame layout, field by field: Addr (4 bytes, little-endian), DataLenght (4 bytes,
        /// little-endian), then the Data bytes, with no checksum. The image goes in 1024-byte
        /// chunks, the last one shorter.
        /// </summary>
        private static byte[] BuildFrame(DataStructure item)
        {
            var frame = new byte[8 + item.Data.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0), item.Addr);
            BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), item.DataLenght);
            item.Data.CopyTo(frame, 8);
            return frame;
        }

        /// <summary>
        /// Reads as many bytes as expected holds and compares them byte for byte; no reply within
        /// the read timeout counts as a mismatch.
        /// </summary>
        private bool GetReply(byte[] expected)
        {
            var reply = new byte[expected.Length];
            int read = 0;
            try
            {
                while (read < reply.Length)
                {
                    read += serialPort.Read(reply, read, reply.Length - read);
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            return reply.AsSpan().SequenceEqual(expected);
        }
    }
}
