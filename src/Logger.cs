/*
 * Forwards messages to Serilog's static logger, one method per level, using whatever logger
 * LoggerConfiguration last installed. The plain-message methods drop null, empty or whitespace
 * messages silently. LogException and LogFatal substitute a fallback message and attach the
 * exception when one is given. Messages are passed as Serilog message templates, so braces in the
 * text are read as placeholders.
 */
using System;
using Serilog;

namespace LoginToCalmeRel
{
    public static class Logger
    {
        public static void LogInfo(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Serilog.Log.Information(message);
        }

        public static void LogDebug(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Serilog.Log.Debug(message);
        }

        public static void LogVerbose(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Serilog.Log.Verbose(message);
        }

        public static void LogWarning(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Serilog.Log.Warning(message);
        }

        public static void LogError(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                Serilog.Log.Error(message);
        }

        public static void LogException(string message, System.Exception ex)
        {
            // Example: LogException("", ex) logs ex.Message with the exception; LogException(null,
            // null) logs "An unspecified exception occurred".
            if (string.IsNullOrWhiteSpace(message))
                message = ex?.Message ?? "An unspecified exception occurred";
            
            if (ex != null)
                Serilog.Log.Error(ex, message);
            else
                Serilog.Log.Error(message);
        }

        public static void LogFatal(string message, System.Exception ex = null)
        {
            if (string.IsNullOrWhiteSpace(message))
                message = "A fatal error occurred";
                
            if (ex != null)
                Serilog.Log.Fatal(ex, message);
            else
                Serilog.Log.Fatal(message);
        }
    }
}
