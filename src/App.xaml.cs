/*
 * Writes unhandled exceptions from the UI dispatcher and from any thread to error.log in
 * Settings.Dir, each with a timestamp. UI exceptions are marked handled so the app keeps running,
 * and exit ends the process outright.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace BeastXtreamPlayer;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject?.ToString() ?? "unknown");
    }

    private void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception.ToString());
        e.Handled = true;
    }

    internal static void Log(string text)
    {
        // A failed write is swallowed, so logging can never throw back into the handlers.
        try
        {
            File.AppendAllText(Path.Combine(Settings.Dir, "error.log"), $"[{DateTime.Now:s}] {text}\n\n");
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        Environment.Exit(0);
    }
}
