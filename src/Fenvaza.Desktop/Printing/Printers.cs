namespace Fenvaza.Desktop;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;

/// <summary>One printer of this machine, as the page lists it.</summary>
/// <param name="Name">The name Windows knows it by — for a connection, <c>\\server\printer</c>.</param>
/// <param name="IsDefault">Whether it is the Windows default printer.</param>
/// <param name="IsZebra">Whether it is driven in ZPL.</param>
/// <param name="Language">The language it is driven in: its own choice, or what its driver suggests.</param>
/// <param name="Detected">The language its driver suggests. Null for none.</param>
/// <param name="Choice">The language saved for it on this machine. Null for none.</param>
/// <param name="Dpi">The resolution its driver prints at. Null when the driver does not say.</param>
/// <param name="Driver">The Windows driver name.</param>
/// <param name="Problems">What its state says is wrong, in the user's language.</param>
/// <param name="Port">The port it prints to.</param>
public sealed record PrinterInfo(string Name, bool IsDefault, bool IsZebra, string? Language, string? Detected, string? Choice,
    int? Dpi, string Driver, List<string> Problems, string Port);

/// <summary>The printers Windows has installed for this user, through the print system.</summary>
public static class Printers {
    /// <summary>Every printer, local and connected, with its language and its state.</summary>
    public static List<PrinterInfo> List() {
        var defaultName = DefaultName();
        var choices = PrinterLanguages.List();
        return EachQueue(queue => {
            var name = queue.FullName;
            var driver = Safe(() => queue.QueueDriver.Name, "");
            var choice = PrinterLanguages.ChoiceFor(choices, name);
            var language = PrinterLanguages.Effective(driver, choice);
            return new PrinterInfo(name, string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                language == "zpl", language, PrinterLanguages.Detect(driver), choice,
                Safe(() => queue.DefaultPrintTicket?.PageResolution?.X, null), driver, Problems(queue),
                Safe(() => queue.QueuePort.Name, ""));
        });
    }

    /// <summary>Each printer's name, port and whether it is the default — what operator mode checks.</summary>
    public static IReadOnlyList<(string Name, string Port, bool Default)> Queues() {
        var defaultName = DefaultName();
        return EachQueue(q => (q.FullName, Safe(() => q.QueuePort.Name, ""), string.Equals(q.FullName, defaultName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The names of the installed printers.</summary>
    /// <exception cref="PrintQueueException">A printer could not be read.</exception>
    /// <exception cref="InvalidOperationException">The print system could not be reached.</exception>
    public static IReadOnlyList<string> Names() => EachQueue(q => q.FullName);

    /// <summary>The installed spelling of the printer asked for; a blank request is the default printer.</summary>
    /// <exception cref="InvalidOperationException">No printer, or one that is not installed.</exception>
    public static string Installed(string? requested, IReadOnlyList<string> names) => Installed(requested, names, DefaultName);

    internal static string Installed(string? requested, IReadOnlyList<string> names, Func<string?> defaultName) {
        var wanted = requested?.Trim() ?? "";
        if (wanted.Length == 0) wanted = defaultName()?.Trim() ?? "";
        if (wanted.Length == 0) throw new InvalidOperationException(Texts.PrinterMissing);
        return names.FirstOrDefault(n => string.Equals(n?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(Texts.PrinterNotInstalled(wanted));
    }

    /// <summary>The Windows default printer. Null when there is none.</summary>
    static string? DefaultName() {
        try {
            using var queue = LocalPrintServer.GetDefaultPrintQueue();
            return queue?.FullName;
        } catch (PrintSystemException) {
            return null;
        }
    }

    /// <summary>One value for each local and connected printer. A print server that cannot be reached
    /// is an <see cref="InvalidOperationException"/>; a printer that cannot be read stays a
    /// <see cref="PrintQueueException"/>.</summary>
    static List<T> EachQueue<T>(Func<PrintQueue, T> select) {
        try {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            return queues.Select(select).ToList();
        } catch (PrintSystemException ex) when (ex is not PrintQueueException) {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>What the queue's state says is wrong. A state that cannot be read says so.</summary>
    static List<string> Problems(PrintQueue queue) {
        PrintQueueStatus status;
        try {
            status = queue.QueueStatus;
        } catch (PrintSystemException) {
            return [Texts.PrinterStateUnknown];
        }
        var problems = new List<string>();
        if ((status & (PrintQueueStatus.Offline | PrintQueueStatus.NotAvailable | PrintQueueStatus.ServerUnknown)) != 0)
            problems.Add(Texts.PrinterOffline);
        if ((status & PrintQueueStatus.Paused) != 0) problems.Add(Texts.QueuePaused);
        if ((status & PrintQueueStatus.PaperOut) != 0) problems.Add(Texts.OutOfPaper);
        if ((status & PrintQueueStatus.PaperJam) != 0) problems.Add(Texts.PaperJammed);
        if ((status & PrintQueueStatus.DoorOpen) != 0) problems.Add(Texts.DoorOpen);
        if ((status & PrintQueueStatus.OutOfMemory) != 0) problems.Add(Texts.PrinterOutOfMemory);
        if ((status & (PrintQueueStatus.Error | PrintQueueStatus.PaperProblem | PrintQueueStatus.UserIntervention)) != 0)
            problems.Add(Texts.PrinterError);
        return problems;
    }

    /// <summary>A value a driver may fail to give, or <paramref name="fallback"/> then.</summary>
    static T Safe<T>(Func<T> read, T fallback) {
        try { return read(); } catch (PrintSystemException) { return fallback; }
    }
}

/// <summary>Sends data as it is — ZPL, EPL and the other label languages — to a printer, past its driver.</summary>
public static class RawPrinter {
    /// <summary>The base64 data of a message. Null when it is missing or not base64.</summary>
    public static byte[]? BytesOf(Dictionary<string, object?> message) {
        var data = Json.GetString(message, "data");
        if (data == null) return null;
        try { return Convert.FromBase64String(data); } catch (FormatException) { return null; }
    }

    /// <summary>One RAW job in the Windows spooler.</summary>
    /// <exception cref="InvalidOperationException">The printer could not be opened, refused the job, or not all of it was sent.</exception>
    public static void Send(string printer, string documentName, byte[] data) {
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero))
            throw new InvalidOperationException(Texts.RawOpenFailed(printer, LastError()));
        try {
            if (StartDocPrinter(handle, 1, new DocInfo1 { DocName = documentName, DataType = "RAW" }) == 0)
                throw new InvalidOperationException(Texts.RawRefused(printer, LastError()));
            string? failure = null;
            if (!StartPagePrinter(handle)) failure = LastError();
            else {
                if (!WritePrinter(handle, data, data.Length, out var written)) failure = LastError();
                else if (written != data.Length) failure = $"{written}/{data.Length} bytes";
                EndPagePrinter(handle);
            }
            // A job that did not go whole is taken out of the spooler rather than printed in part.
            if (failure != null) {
                AbortPrinter(handle);
                throw new InvalidOperationException(Texts.RawSendFailed(printer, failure));
            }
            if (!EndDocPrinter(handle)) throw new InvalidOperationException(Texts.RawSendFailed(printer, LastError()));
        } finally {
            ClosePrinter(handle);
        }
    }

    static string LastError() => new Win32Exception(Marshal.GetLastWin32Error()).Message.TrimEnd('.');

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class DocInfo1 {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 info);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool AbortPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);
}
