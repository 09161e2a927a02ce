/*
 * Builds the application's Serilog logger, which writes to the debugger output and to daily log
 * files under the data directory's logs folder.
 */
using Serilog;
using Serilog.Events;

namespace RadioAutomation.Infrastructure;

public static class LoggingSetup
{
    public static ILogger CreateLogger()
    {
        // Creates the data, logs and backups folders before the file sink starts writing into the
        // logs folder.
        AppPaths.EnsureDirectoriesExist();

        // Daily rolling inserts the date into "log-.txt", giving one file per day; only the 30
        // newest are kept, each capped at 1 GB.
        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(AppPaths.LogsDirectory, "log-.txt"),
                restrictedToMinimumLevel: LogEventLevel.Information,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30,
                fileSizeLimitBytes: 1024L * 1024 * 1024, // 1GB
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}
