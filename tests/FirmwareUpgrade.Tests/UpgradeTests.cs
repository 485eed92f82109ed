/*
 * Runs upgrades through ProgressBarViewModel directly, against either a stub device on the far end
 * of a pty pair or a thread that answers with fixed bytes. Upgrade builds the view model for one
 * spec, port and file and turns its OnUpgradeHandler event into a task with a 60 s limit. Each
 * test compares the returned message with one of ReturnResult's presets. The specs choose the
 * transfer: Stx 2 with DataSize 1024, the defaults, or ProtocolType 3 for the step-by-step custom
 * protocol.
 */
extern alias device;
using System.IO.Ports;
using System.Text;
using Avalonia.Headless.XUnit;
using FirmwareUpgrade.Models;
using FirmwareUpgrade.ViewModels;
using Xunit;
using static FirmwareUpgrade.Tests.TestSupport;

namespace FirmwareUpgrade.Tests;

/// <summary>
/// Upgrades through ProgressBarViewModel over a pty pair, the test answering as the radio.
/// </summary>
public class UpgradeTests
{
    private static readonly SpecModel EzTalk5 = new() { Name = "EZTalk 5/EZTalk 65", Id = "EZTALK5", Stx = 2, DataSize = 1024 };
    private static readonly SpecModel EzTalk2S = new() { Name = "EZTalk 2S", Id = "EZTALK2S" };
    private static readonly SpecModel H1 = new() { Name = "H1", Id = "H1", ProtocolType = 3 };

    private static async Task<ReturnResult> Upgrade(SpecModel spec, string port, string file, bool online = false)
    {
        var result = new TaskCompletionSource<ReturnResult>();
        var viewModel = new ProgressBarViewModel(new VMItem(port, port), file, spec, online, "1111");
        // TrySetResult keeps only the first result if the event is raised again.
        viewModel.OnUpgradeHandler += (_, r) => result.TrySetResult(r);
        return await result.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Waits until the tool has written something, then answers with the given bytes.
    /// </summary>
    private static void AnswerAfterInput(SerialPort device, byte[] answer)
    {
        // Blocks until the tool's first byte, lets the rest of that message arrive for 300 ms and
        // drops it, so the answer follows the whole message.
        device.ReadByte();
        Thread.Sleep(300);
        device.DiscardInBuffer();
        device.Write(answer, 0, answer.Length);
    }

    [AvaloniaFact]
    public async Task OnlineYmodem_With128ByteBlocks_DownloadsAndDeliversTheServedFile()
    {
        using var server = new TestHttpServer((_, _) => ToolTests.ServedFirmware);
        using var pty = new PtyPair();
        using var devicePort = pty.OpenDevice();
        var device = Task.Run(() => device::FirmwareUpgrade.Stubs.SerialDevice.ReceiveYmodem(devicePort));

        // With online true, the file argument is a URL that is downloaded from the server before
        // the transfer.
        var result = await Upgrade(EzTalk2S, pty.ToolEnd, server.Url + "files/EZTALK2S_V2.0.0.bin", online: true);

        Assert.Equal(ReturnResult.SuccessReturn.ResultMessage, result.ResultMessage);
        Assert.Equal(ToolTests.ServedFirmware, await device.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [AvaloniaFact]
    public async Task Ymodem_WithoutTheReceiversC_FailsTheHandshake()
    {
        using var pty = new PtyPair();
        using var device = pty.OpenDevice();
        // The only answer to the handshake is 100 bytes, none of them the receiver's C.
        Task.Run(() => AnswerAfterInput(device, Encoding.ASCII.GetBytes(new string('x', 100))));

        var result = await Upgrade(EzTalk5, pty.ToolEnd, TempFile(Image(2000)));

        Assert.Equal(ReturnResult.HandshakeFailedReturn.ResultMessage, result.ResultMessage);
    }

    [AvaloniaFact]
    public async Task Ymodem_DataBlockNeverAcknowledged_FailsAfterFiveTries()
    {
        using var pty = new PtyPair();
        using var device = pty.OpenDevice();
        Task.Run(() =>
        {
            // The first answer is the C that starts the Ymodem transfer.
            AnswerAfterInput(device, new byte[] { 0x43 });
            // The header block is acknowledged; each of the five tries of block 1 gets 20 wrong bytes.
            AnswerAfterInput(device, new byte[] { 0x06, 0x43 }.Concat(Enumerable.Repeat((byte)0x15, 100)).ToArray());
        });

        var result = await Upgrade(EzTalk5, pty.ToolEnd, TempFile(Image(2000)));

        Assert.Equal(ReturnResult.DataFeedbackMismatchReturn.ResultMessage, result.ResultMessage);
    }

    [AvaloniaFact]
    public async Task Ymodem_MissingFile_FailsBeforeThePortOpens()
    {
        // Both the file and the port are missing; the expected FailedReturn comes from the missing
        // file, not from a port error.
        var result = await Upgrade(EzTalk5, "/dev/no-such-port", Path.Combine(Home, "missing.bin"));

        Assert.Equal(ReturnResult.FailedReturn.ResultMessage, result.ResultMessage);
    }

    [AvaloniaFact]
    public async Task CustomProtocol_RunsEveryStepAndDeliversTheImage()
    {
        using var pty = new PtyPair();
        using var devicePort = pty.OpenDevice();
        var device = Task.Run(() => device::FirmwareUpgrade.Stubs.SerialDevice.ReceiveCustom(devicePort));
        var image = Image(2600);

        var result = await Upgrade(H1, pty.ToolEnd, TempFile(image, ".dpl"));

        Assert.Equal(ReturnResult.SuccessReturn.ResultMessage, result.ResultMessage);
        Assert.Equal(image, await device.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [AvaloniaFact]
    public async Task CustomProtocol_WrongRadioType_IsARadioFeedbackMismatch()
    {
        using var pty = new PtyPair();
        using var device = pty.OpenDevice();
        Task.Run(() =>
        {
            // Step 0 gets its exact expected reply, while step 1's reply has byte 5 changed, which
            // the tool must report as a radio mismatch.
            var steps = CustomProtocolModel.CustomProtocolStep;
            AnswerAfterInput(device, steps[0].ReceiveBytes);
            AnswerAfterInput(device, steps[1].ReceiveBytes.Select((b, i) => i == 5 ? (byte)0x32 : b).ToArray());
        });

        var result = await Upgrade(H1, pty.ToolEnd, TempFile(Image(2600), ".dpl"));

        Assert.Equal(ReturnResult.RadioFeedbackMismatchReturn.ResultMessage, result.ResultMessage);
    }

    [AvaloniaFact]
    public async Task CustomProtocol_EmptyFile_FailsWithoutTouchingThePort()
    {
        // An empty image fails with the same FailedReturn, again on a port that does not exist.
        var result = await Upgrade(H1, "/dev/no-such-port", TempFile(Array.Empty<byte>(), ".dpl"));

        Assert.Equal(ReturnResult.FailedReturn.ResultMessage, result.ResultMessage);
    }
}
