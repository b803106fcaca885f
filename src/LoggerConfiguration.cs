/*
 * Installs Serilog's global logger once per process and flushes it on shutdown. Initialize reads
 * the "logLevel" app setting and creates an ExcelPluginSSO\Logs folder under the Personal special
 * folder. It then writes through an asynchronous, daily-rolling file sink. A lock plus
 * _isInitialized make later or concurrent calls return early after the first success; a failure
 * only shows a warning and leaves the flag false, so a later call tries again.
 */
using Serilog;
using System;
using System.Configuration;
using System.IO;

namespace LoginToCalmeRel
{
    public static class LoggerConfiguration
    {
        private static bool _isInitialized = false;
        private static readonly object _lock = new object();

        public static void Initialize()
        {
            lock (_lock)
            {
                if (_isInitialized)
                    return;
                
                try
                {
                    // Get log level from app.config
                    string logLevelStr = System.Configuration.ConfigurationManager.AppSettings["logLevel"] ?? "Information";
                    // Parsing ignores case, so "debug" gives Debug; a missing setting or an
                    // unrecognised name falls back to Information.
                    var logLevel = ParseLogLevel(logLevelStr);

                    // Create logs directory if it doesn't exist
                    string logsDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "ExcelPluginSSO", "Logs");
                    
                    if (!Directory.Exists(logsDirectory))
                        Directory.CreateDirectory(logsDirectory);
                    
                    // Configure log path with date
                    string logFilePath = Path.Combine(logsDirectory, "ExcelPluginLog-.txt");
                    
                    // Configure Serilog with async file logging
                    Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                        .MinimumLevel.Is(logLevel)
                        .WriteTo.Async(a => a.File(
                            logFilePath,
                            rollingInterval: RollingInterval.Day,
                            fileSizeLimitBytes: 1073741824, // 1GB
                            flushToDiskInterval: TimeSpan.FromSeconds(1),
                            retainedFileCountLimit: 7, // Keep a week of logs
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:l}{NewLine}{Exception}"))
                        .CreateLogger();

                    // Set only after the new logger is installed, so an exception above leaves
                    // initialization open to a retry.
                    _isInitialized = true;
                    Serilog.Log.Information("Logger initialized successfully with log level: {LogLevel}", logLevel);
                }
                catch (Exception ex)
                {
                    // Don't throw from logger initialization - just show a warning
                    System.Windows.Forms.MessageBox.Show(
                        $"Failed to initialize logging: {ex.Message}\n\nThe application will continue but events may not be logged.",
                        "Logging Initialization Warning",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
        }

        public static void Close()
        {
            // The async sink queues events on a background worker, so this call is needed to write
            // queued events before exit; afterwards Serilog uses a silent logger, and since
            // _isInitialized stays true, Initialize will not reinstall one.
            Serilog.Log.CloseAndFlush();
        }

        private static Serilog.Events.LogEventLevel ParseLogLevel(string logLevelStr)
        {
            if (Enum.TryParse<Serilog.Events.LogEventLevel>(logLevelStr, true, out var level))
                return level;
            
            return Serilog.Events.LogEventLevel.Information; // Default
        }
    }
}
