using Serilog;

namespace FirmwareUpgrade.Util;

/// <summary>
/// Writes to the Serilog logger that ServiceExt.AddFileLogging sets up.
/// </summary>
public static class LogsUtil
{
    public static void Info(string message) => Log.Information(message);

    public static void Error(string message) => Log.Error(message);
}
