using Serilog;

namespace FirmwareUpgrade.Util;

/// <summary>
/// Writes to the Serilog logger that ServiceExt.AddLocalizationServices sets up.
/// </summary>
public static class LogsUtil
{
    public static void Info(string message) => Log.Information(message);

    public static void Error(string message) => Log.Error(message);
}
