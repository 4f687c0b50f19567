using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;

namespace Ixvidor.Avalonia.Internal;

/// <summary>Observes desktop process and UI dispatcher faults.</summary>
internal sealed class DesktopErrors(Action<Exception> onUiFailure) : IDisposable
{
    /// <summary>Gets or sets the application logger used once hosted.</summary>
    public ILogger? Logger { get; set; }

    /// <summary>Attaches process and dispatcher observers.</summary>
    public void Attach()
    {
        Dispatcher.UIThread.UnhandledException += OnUiException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTask;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    /// <summary>Records an exception for one desktop operation.</summary>
    /// <param name="error">The exception to record.</param>
    /// <param name="operation">A concise description of the failed operation.</param>
    public void Record(Exception error, string operation)
    {
        if (Logger is { } logger)
        {
            try
            {
                logger.LogError(error, "{Operation}", operation);
                return;
            }
            catch (Exception failure)
            {
                // A failing primary logger writes its own exception first, then the original error
                // falls through to the emergency log below so it is not lost.
                EmergencyLog.Write(failure, "Primary logging failed");
            }
        }

        EmergencyLog.Write(error, operation);
    }

    private void OnUiException(object? sender, DispatcherUnhandledExceptionEventArgs args)
    {
        // Marking the exception handled keeps the dispatcher from tearing down the process, so
        // recovery is left to the callback supplied at construction.
        args.Handled = true;
        onUiFailure(args.Exception);
    }

    private void OnUnobservedTask(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        // Logged before it is marked observed, so the aggregate exception still holds every inner
        // task fault when it is recorded.
        Record(args.Exception, "An unobserved task exception was detected");
        args.SetObserved();
    }

    /// <summary>
    /// The process is already terminating here, so this writes straight to the emergency log and
    /// does not go through the hosted logger.
    /// </summary>
    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args) =>
        EmergencyLog.Write(
            args.ExceptionObject as Exception ?? new InvalidOperationException(
                "The process received an unhandled object that is not an Exception."),
            "Unhandled process exception");

    /// <summary>Detaches process and dispatcher observers.</summary>
    public void Dispose()
    {
        Dispatcher.UIThread.UnhandledException -= OnUiException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTask;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        // Clearing the logger sends any later Record calls to the emergency log.
        Logger = null;
    }
}

/// <summary>Records sink, file I/O, and process exception failures without using Avalonia.</summary>
internal sealed class EmergencyLog : ILoggingFailureListener
{
    /// <summary>Writes one failure to the temporary diagnostic file and standard error.</summary>
    /// <param name="error">The exception to write. This value is required.</param>
    /// <param name="operation">A concise description of the failed operation.</param>
    public static void Write(Exception error, string operation)
    {
        // Built before any I/O so the same text reaches both the file and standard error.
        var message = $"{DateTimeOffset.Now:O} {operation}{Environment.NewLine}{error}{Environment.NewLine}";
        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "Ixvidor");
            Directory.CreateDirectory(directory);
            // One file per process ID keeps concurrent instances from interleaving their appends.
            File.AppendAllText(Path.Combine(directory, $"failure-{Environment.ProcessId}.log"), message);
        }
        catch (Exception)
        {
            // Reporting an error must not depend on the same file system facilities that may have failed.
        }

        try { Console.Error.WriteLine(message); }
        catch (Exception)
        {
            // Console streams may be redirected to an unavailable sink.
        }
    }

    /// <summary>Accepts a Serilog sink or file I/O failure.</summary>
    /// <param name="sender">The logger that reported the failure.</param>
    /// <param name="kind">The Serilog failure category.</param>
    /// <param name="message">The Serilog failure message.</param>
    /// <param name="events">The log event, when one is available.</param>
    /// <param name="exception">The failure exception, when one is available.</param>
    public void OnLoggingFailed(
        object? sender,
        LoggingFailureKind kind,
        string message,
        IReadOnlyCollection<LogEvent>? events,
        Exception? exception)
    {
        // Serilog may report a failure with no exception; the null-forgiving operator passes that
        // null through to Write.
        Write(exception!, $"Logging failure ({kind}): {message}");
        if (events is null) return;
        foreach (var @event in events)
        {
            var original = @event.Exception;
            // Skips an event exception that is the same object as the failure, so it is not
            // written twice.
            if (original is not null && !ReferenceEquals(original, exception))
                Write(original, "The original exception could not be written to the primary log");
        }
    }
}
