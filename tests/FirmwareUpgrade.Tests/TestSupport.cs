using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(FirmwareUpgrade.Tests.TestSupport))]
// The test classes share the one headless UI thread: run them one after the other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpgrade.Tests;

public static class TestSupport
{
    public static readonly string Home = Directory.CreateTempSubdirectory("fwu-tests-").FullName;

    /// <summary>
    /// Settings, logs and the device id go to a temporary folder instead of the user's.
    /// </summary>
    [ModuleInitializer]
    public static void UseTemporaryAppData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Windows.Add(window));
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => Windows.Remove(window));
    }

    /// <summary>
    /// The windows open now, dialogs included.
    /// </summary>
    public static readonly List<Window> Windows = new();

    /// <summary>
    /// The tool's App under the desktop lifetime that the program runs under: its MainWindow owns
    /// the dialogs.
    /// </summary>
    /// Avalonia.Headless sets up no lifetime and refuses one once set up, so its field is written.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(builder => typeof(Application).GetField("_applicationLifetime", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(builder.Instance, new ClassicDesktopStyleApplicationLifetime()));

    public static ClassicDesktopStyleApplicationLifetime Lifetime => (ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime;

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
            {
                throw new TimeoutException("Condition not met in time");
            }
            if (Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.RunJobs();
            }
            await Task.Delay(20);
        }
    }

    public static string TempFile(byte[] content, string extension = ".bin")
    {
        var path = Path.Combine(Home, Guid.NewGuid().ToString("N") + extension);
        File.WriteAllBytes(path, content);
        return path;
    }

    public static byte[] Image(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 7 + i / 251)).ToArray();
}

/// <summary>
/// A pty pair made with socat: the tool opens ToolEnd, the device side DeviceEnd.
/// </summary>
public sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    public string ToolEnd { get; }
    public string DeviceEnd { get; }

    public PtyPair()
    {
        var dir = Directory.CreateTempSubdirectory("pty-").FullName;
        ToolEnd = Path.Combine(dir, "tool");
        DeviceEnd = Path.Combine(dir, "device");
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={ToolEnd} pty,raw,echo=0,link={DeviceEnd}") { RedirectStandardError = true })!;
        var end = DateTime.Now.AddSeconds(10);
        while (!(File.Exists(ToolEnd) && File.Exists(DeviceEnd)) && DateTime.Now < end)
        {
            Thread.Sleep(20);
        }
    }

    public SerialPort OpenDevice()
    {
        var port = new SerialPort(DeviceEnd, 115200);
        port.Open();
        port.DiscardInBuffer();
        return port;
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
    }
}

/// <summary>
/// An HTTP server on 127.0.0.1 that answers every request with the handler's status, headers and body,
/// each request on its own, so a slow answer does not hold up the next.
/// </summary>
public sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public TestHttpServer(Func<HttpListenerRequest, HttpListenerResponse, byte[]> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Task.Run(async () =>
                {
                    var body = handler(context.Request, context.Response);
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                });
            }
        });
    }

    public void Dispose() => _listener.Close();
}
