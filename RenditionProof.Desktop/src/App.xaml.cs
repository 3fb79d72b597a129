/*
 * Creates a JSONL runtime log at startup, shows its warnings in the main window, and records
 * startup, unhandled exceptions and exit. Exception handlers are attached in OnStartup and
 * detached in OnExit, after which the log is disposed.
 */
using System.Windows;
using RenditionProof.Core;

namespace RenditionProof.Desktop;

public partial class App : IAsyncDisposable
{
    private JsonlRuntimeLog? log;
    /// <summary>
    /// Null when the current application is not this App, or before OnStartup has created the log.
    /// </summary>
    internal static IRuntimeLog? RuntimeLogger => Current is App app ? app.log : null;

    protected override void OnStartup(StartupEventArgs e)
    {
        log = new JsonlRuntimeLog(onWarning: message =>
        {
            // Posting is skipped once the dispatcher is shutting down, when the window may already
            // be gone.
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.ShowLogWarning(message));
            }
        });
        using (RuntimeLog.Bind(log)) RuntimeLog.Write("app", "application_started", null, new[] { AppContext.BaseDirectory });
        DispatcherUnhandledException += LogDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += LogUnhandledException;
        base.OnStartup(e);
    }
    private void LogDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) => LogFatal(e.Exception);

    private void LogUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception) LogFatal(exception);
    }
    private void LogFatal(Exception exception)
    {
        using (RuntimeLog.Bind(log))
        {
            RuntimeLog.Write("app", "unhandled_exception", "failed", level: "error", exception: exception);
            // Flushed synchronously because the process may end right after the handler returns.
            log?.FlushAsync().GetAwaiter().GetResult();
        }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        DispatcherUnhandledException -= LogDispatcherException;
        AppDomain.CurrentDomain.UnhandledException -= LogUnhandledException;
        using (RuntimeLog.Bind(log)) RuntimeLog.Write("app", "application_exiting", level: "info", exitCode: e.ApplicationExitCode);
        // Blocks until the log is disposed so pending entries are written before the process
        // exits.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.OnExit(e);
    }
    public async ValueTask DisposeAsync()
    {
        if (log is not null) await log.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
