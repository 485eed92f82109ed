/*
 * Sets up the global Serilog logger to write six text files under LocalApplicationData, in the
 * folder FirmwareUpgrade/log/log/<date>. Each sink takes a minimum level, not an exact one. An
 * Error event therefore lands in Verbose.log, Debug.log, Info.log, Warning.log and Error.log, and
 * only Fatal events reach Fatal.log. The date folder is fixed when this runs, so a process left
 * running past midnight keeps writing into the folder of its start day. Each file is capped at 1
 * GiB. No rolling interval or roll-on-size is set, so once a file reaches the cap Serilog stops
 * writing further events to it.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace FirmwareUpgrade.Util
{
    public static class ServiceExt
    {
        /// <summary>
        /// Configures the global Serilog logger and registers nothing; the collection is returned
        /// unchanged so calls can be chained.
        /// </summary>
        public static IServiceCollection AddFileLogging(this IServiceCollection services)
        {
            // DateTime.Now gives local time, so the folder name follows the machine's clock and
            // time zone.
            var dir = DateTime.Now.ToString("yyyy-MM-dd");
            // This already ends in "log". The paths below add another "log" segment, giving
            // .../FirmwareUpgrade/log/log/<date>/Debug.log.
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FirmwareUpgrade", "log");
            Log.Logger = new LoggerConfiguration()
                          .Enrich.FromLogContext()
                          .WriteTo.File(Path.Combine(filePath, "log", dir, "Debug.log"), Serilog.Events.LogEventLevel.Debug,
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 1073741824,
                              retainedFileCountLimit: 31)
                          .WriteTo.File(Path.Combine(filePath, "log", dir, "Error.log"), Serilog.Events.LogEventLevel.Error,
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 1073741824,
                              retainedFileCountLimit: 31)
                          .WriteTo.File(Path.Combine(filePath, "log", dir, "Info.log"), Serilog.Events.LogEventLevel.Information,
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 1073741824,
                              retainedFileCountLimit: 31)
                          .WriteTo.File(Path.Combine(filePath, "log", dir, "Warning.log"), Serilog.Events.LogEventLevel.Warning,
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 1073741824,
                              retainedFileCountLimit: 31)
                          .WriteTo.File(Path.Combine(filePath, "log", dir, "Verbose.log"), Serilog.Events.LogEventLevel.Verbose,
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 1073741824,
                              retainedFileCountLimit: 31)
                          .WriteTo.File(Path.Combine(filePath, "log", dir, "Fatal.log"), Serilog.Events.LogEventLevel.Fatal,
                              outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                              fileSizeLimitBytes: 1073741824,
                              retainedFileCountLimit: 31)
                          .CreateLogger();
            return services;
        }

    }
}
