/*
 * Parses the updater's command line, opens a debug-level Serilog file log under the temp
 * directory, and runs a WPF application around one UpdaterWindow until that window closes.
 */
using System;
using System.IO;
using System.Windows;
using Serilog;

namespace LorraTro;

/// <summary>
/// Entry point, as Gartetix launches it:
/// LorraTro &lt;installerPath&gt; &lt;appPath&gt; [processId] [timeoutSeconds].
/// </summary>
public static class Program
{
    private const int DefaultTimeoutSeconds = 30;

    [STAThread]
    public static int Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(Path.GetTempPath(), "LorraTro", "updater.log"))
            .CreateLogger();
        try
        {
            int processId = 0, timeoutSeconds = DefaultTimeoutSeconds;
            // Fewer than two arguments, or a third or fourth argument that is not an integer, ends
            // with exit code 1. For example, "a b 42" gives pid 42 and the 30-second default
            // timeout.
            if (args.Length < 2
                || (args.Length > 2 && !int.TryParse(args[2], out processId))
                || (args.Length > 3 && !int.TryParse(args[3], out timeoutSeconds)))
            {
                Log.Error("[PROGRAM] Usage: LorraTro <installerPath> <appPath> [processId] [timeoutSeconds]");
                return 1;
            }

            Log.Information($"[PROGRAM] Updater started: installer {args[0]}, application {args[1]}");
            var application = new Application();
            application.Run(new UpdaterWindow(args[0], args[1], args.Length > 2 ? processId : null, TimeSpan.FromSeconds(timeoutSeconds)));
            return 0;
        }
        finally
        {
            // Flushes the log on every exit path, including the usage error.
            Log.CloseAndFlush();
        }
    }
}
