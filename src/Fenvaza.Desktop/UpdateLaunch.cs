/*
 * Hands control from an old process to a new one through a named event whose name carries the old
 * process's pid. The old process creates the event in Start before launching the successor, then
 * waits on it. The successor reads that pid from its arguments and sets the event in
 * SignalStarted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Fenvaza.Desktop;

/// <summary>
/// Arranque da versão nova: o processo antigo espera que o sucessor confirme o
/// arranque através de um evento com nome.
/// </summary>
public static class UpdateLaunch
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static string EventName(int pid) => $@"Local\Fenvaza-arranque-{pid}";

    public static int? PreviousPid(IList<string> args)
    {
        // The bound i + 1 < Count guarantees a value follows the option, and the first valid match
        // wins. NumberStyles.None rejects "-5" or " 12", so the search moves on.
        for (var i = 0; i + 1 < args.Count; i++)
        {
            if (CliOptions.Is(args[i], CliOptions.AfterUpdate)
                && int.TryParse(args[i + 1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var pid))
            {
                return pid;
            }
        }
        return null;
    }

    /// <summary>Confirma ao processo anterior que esta versão arrancou.</summary>
    public static void SignalStarted(IList<string> args)
    {
        if (PreviousPid(args) is not { } pid)
        {
            return;
        }
        try
        {
            // If the old process has already released the event or never created it, opening fails
            // and the confirmation is quietly dropped.
            using var handle = EventWaitHandle.OpenExisting(EventName(pid));
            handle.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
        {
        }
    }

    /// <summary>Espera pelo sucessor até ele confirmar, terminar ou esgotar o prazo.</summary>
    public static bool Start(Func<Process> launch, int pid, TimeSpan timeout, out string? problem)
    {
        // The event is created before launch so the successor can open it. Manual reset keeps it
        // set for the later zero-timeout check.
        using var confirmation = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(pid));
        Process started;
        try
        {
            started = launch();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            problem = "o Windows não a deixou arrancar (" + ex.Message + ")";
            return false;
        }
        using (started)
        {
            var waited = Stopwatch.StartNew();
            // Waits in 200 ms slices so exit and timeout are checked between waits.
            while (!confirmation.WaitOne(200))
            {
                if (started.HasExited)
                {
                    // The successor may signal and exit within one slice; that still counts as
                    // success.
                    if (confirmation.WaitOne(0))
                    {
                        break;
                    }
                    problem = $"fechou logo ao arrancar (código {started.ExitCode})";
                    return false;
                }
                if (waited.Elapsed >= timeout)
                {
                    try
                    {
                        // Errors from killing a process that has already exited are ignored.
                        started.Kill();
                        started.WaitForExit(5000);
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                    }
                    problem = $"não confirmou o arranque em {timeout.TotalSeconds:0} s";
                    return false;
                }
            }
        }
        problem = null;
        return true;
    }
}
