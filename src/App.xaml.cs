/*
 * Starts the WPF app: sets up a Serilog file log that rolls daily and keeps seven files, loads
 * native configuration, then creates and shows the main window. On exit the log is flushed.
 */
using System.Windows;
using Serilog;

namespace ZalveLix
{
    /// <summary>
    /// 程序入口
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(V.AppDataDir, "logs", "log-.txt"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .CreateLogger();
            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error(args.Exception, "未处理的异常");
                // Marking the exception handled stops WPF from ending the process, so an unhandled
                // UI-thread error is only logged.
                args.Handled = true;
            };
            NativeConfig.Load();
            V.MainWindow = new MainWindow();
            MainWindow = V.MainWindow;
            V.MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Writes any buffered log events to the file before the process exits.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
