namespace Fenvaza.Desktop;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

/// <summary>Linha de comandos: impressão sem interface e ajuda.</summary>
public static class CommandLine
{
    /// <summary>Teto das cópias e da quantidade: 1..999.</summary>
    public const int MaxCopies = 999;

    /// <summary>Tamanho máximo de um ficheiro de registos (64 MiB).</summary>
    private const long MaxRecordsBytes = 64L * 1024 * 1024;

    /// <summary>Os argumentos pedem uma impressão (<c>--print</c>)?</summary>
    public static bool IsJob(IEnumerable<string> args) => CliOptions.Has(args, CliOptions.Print);

    /// <summary>Analisa os argumentos: documento, registos, cópias, PDF, impressora, resultado e as bandeiras.</summary>
    public static JobArguments Parse(IReadOnlyList<string> args)
    {
        // Option names compare ordinally, so case matters.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // A startup option and its value are skipped together.
            if (CliOptions.IsStartupWithValue(arg)) { i++; continue; }
            var canonical = CliOptions.Canonical(arg);
            if (canonical != null && Flags.Contains(canonical)) { flags.Add(canonical); continue; }
            if (canonical == null || !CliOptions.IsJobWithValue(arg)) { return Fail(Texts.JobUnknownOption(arg)); }
            // A following "--..." or a known option counts as a missing value, so "--print
            // --silent" never takes "--silent" as the path. A value can never begin with "--".
            if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal)
                || CliOptions.Canonical(args[i + 1]) != null) { return Fail(Texts.JobMissingValue(arg)); }
            // A repeated option is an error; the last one does not win.
            if (values.ContainsKey(canonical)) { return Fail(Texts.JobRepeatedOption(arg)); }
            values[canonical] = args[++i];
        }
        if (!values.TryGetValue(CliOptions.Print, out var print)) { return Fail(Texts.JobMissingValue(CliOptions.Print)); }
        // Only path-valued options are checked. Validation happens before Full, because Full falls
        // back to the raw text on failure.
        foreach (var key in new[] { CliOptions.Print, CliOptions.Records, CliOptions.Pdf, CliOptions.Result })
        {
            if (values.TryGetValue(key, out var path) && !IsValidPath(path)) { return Fail(Texts.JobPathInvalid(key, path)); }
        }
        print = Full(print);
        var silent = flags.Contains(CliOptions.Silent);
        var resume = flags.Contains(CliOptions.Resume);
        values.TryGetValue(CliOptions.Result, out var resultText);
        // A batch accepts only printer, result and the flags. Copies and quantity are fixed at 1.
        if (DocumentBatches.IsBatch(print))
        {
            foreach (var option in new[] { CliOptions.Records, CliOptions.Copies, CliOptions.Quantity, CliOptions.Pdf })
            {
                if (values.ContainsKey(option)) { return Fail(Texts.JobBatchOption(option)); }
            }
            values.TryGetValue(CliOptions.Printer, out var batchPrinter);
            return new JobArguments(new PrintJob(print, null, string.IsNullOrWhiteSpace(batchPrinter)
                ? null : batchPrinter.Trim(), 1, 1, null, resultText == null ? null : Full(resultText), silent, resume, null), null);
        }
        // --resume is valid only for a batch.
        if (resume) { return Fail(Texts.JobResumeNotBatch); }
        // .pub and ZPL files are refused even if RecentFiles counts them as documents.
        if (!RecentFiles.IsDocument(print) || IsImport(print)) { return Fail(Texts.JobNotDocument(Path.GetFileName(print))); }
        string? records = null;
        if (values.TryGetValue(CliOptions.Records, out var recordsText))
        {
            records = Full(recordsText);
            if (RecordsKind(records) == null) { return Fail(Texts.JobRecordsKind(Path.GetFileName(records))); }
        }
        var copies = 1;
        // On failure TryCount's out value is already overwritten, but the method returns first.
        if (values.TryGetValue(CliOptions.Copies, out var copiesText) && !TryCount(copiesText, out copies))
        {
            return Fail(Texts.JobCount(CliOptions.Copies, MaxCopies));
        }
        var quantity = 1;
        if (values.TryGetValue(CliOptions.Quantity, out var quantityText) && !TryCount(quantityText, out quantity))
        {
            return Fail(Texts.JobCount(CliOptions.Quantity, MaxCopies));
        }
        // A quantity of 1 may be combined with records; a larger one may not.
        if (quantity > 1 && records != null) { return Fail(Texts.JobQuantityWithRecords); }
        string? pdf = null;
        if (values.TryGetValue(CliOptions.Pdf, out var pdfText))
        {
            pdf = Full(pdfText);
            // The directory must already exist; it is not created.
            if (!pdf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                || !Directory.Exists(Path.GetDirectoryName(pdf)))
            {
                return Fail(Texts.JobPdfPath(pdfText));
            }
            // PDF output and a printer exclude each other.
            if (values.ContainsKey(CliOptions.Printer)) { return Fail(Texts.JobPdfAndPrinter); }
        }
        values.TryGetValue(CliOptions.Printer, out var printer);
        var result = resultText == null ? null : Full(resultText);
        // A blank printer name becomes null, and other names are trimmed.
        return new JobArguments(new PrintJob(print, records, string.IsNullOrWhiteSpace(printer)
            ? null : printer.Trim(), copies, quantity, pdf, result, silent, false, null), null);
    }

    private static JobArguments Fail(string message) => new(null, message);

    /// <summary>O caminho pode vir de uma associação a ficheiros: um caminho inválido cai aqui com uma mensagem,
    /// não com uma exceção por tratar.</summary>
    public static bool IsValidPath(string path)
    {
        try
        {
            // Both calls run only for the exceptions they throw; their results are discarded.
            Path.GetFullPath(path);
            Path.GetFileName(path);
            return true;
        }
        catch (Exception caught) when (caught is ArgumentException or NotSupportedException or PathTooLongException
            or SecurityException)
        {
            return false;
        }
    }

    private static bool IsImport(string path)
        => path.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) || DocumentFiles.IsZpl(path);

    /// <summary>Uma contagem (<c>--copies</c>, <c>--quantity</c>): inteiro decimal, 1 a 999.</summary>
    private static bool TryCount(string text, out int value)
    {
        // NumberStyles.None rejects signs, spaces and group separators: "+5", " 5" and "1,000" all
        // fail, as does overflow.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
        {
            return value >= 1 && value <= MaxCopies;
        }
        return false;
    }

    private static string Full(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception caught) when (caught is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>Os formatos de ficheiros de registos conhecidos: CSV, JSON, XML e Excel;
    /// o texto (<c>.txt</c>) lê-se como CSV.</summary>
    public static string? RecordsKind(string path)
        => (Path.GetExtension(path).ToLowerInvariant()) switch { ".csv" or ".txt" => "csv", ".json" => "json",
            ".xml" => "xml", ".xlsx" => "excel", _ => null };

    /// <param name="path">Ficheiro de registos a ler.</param>
    /// <returns>Origem pronta para o documento (<c>{ "name", "kind", "data" }</c> em base64): CSV, JSON ou texto
    /// tal-e-qual; o Excel lê-se pelas fontes de dados; o XML converte-se na leitura e sai como JSON.</returns>
    /// <exception cref="InvalidOperationException">O ficheiro é de um formato desconhecido ou está ilegível.</exception>
    public static Dictionary<string, object?> ReadRecords(string path)
    {
        var kind = RecordsKind(path) ?? throw new InvalidOperationException(Texts.JobRecordsKind(Path.GetFileName(path)));
        if (kind == "excel")
        {
            // Excel files go through DataSources with the same size cap.
            return DataSources.Read(path, null, null, CultureInfo.CurrentCulture, MaxRecordsBytes);
        }
        if (kind == "xml")
        {
            var xmlFile = XmlRecords.Read(path);
            return new Dictionary<string, object?>
            {
                ["name"] = Path.GetFileName(path), ["kind"] = "json",
                ["data"] = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(Json.Serialize(xmlFile.Records))),
            };
        }
        // A missing file throws from Length inside the try, so it is reported as unreadable. The
        // cap applies before base64, which grows 64 MiB to about 85 MiB of text.
        var info = new FileInfo(path);
        try
        {
            // The InvalidOperationException thrown here is not caught by the filter below.
            if (info.Length > MaxRecordsBytes)
            {
                throw new InvalidOperationException(Texts.FileTooLarge);
            }
            return new Dictionary<string, object?>
            {
                ["name"] = info.Name, ["kind"] = kind, ["data"] = Convert.ToBase64String(File.ReadAllBytes(path)),
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(Texts.DataSourceUnreadable(info.Name, exception.Message));
        }
    }

    /// <summary>A licença da máquina permite imprimir? <c>null</c> se sim, senão o motivo legível.</summary>
    public static string? LicenseProblem(LicenseState state, LicenseSessionInfo session)
    {
        var reason = LicenseLock.Reason(state, session);
        return reason == null ? null : Texts.JobNoLicense(reason);
    }

    /// <summary>Grava o resultado (se pedido) e mostra a mensagem: no registo e na consola da invocação.</summary>
    public static void Report(int code, string message, string? resultFile = null, bool console = true)
    {
        // The result file is written before logging. A write failure is only logged, so reporting
        // still completes.
        if (resultFile != null)
        {
            try { File.WriteAllText(resultFile, message, new UTF8Encoding(false)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log.Error("linha de comandos", "Não foi possível escrever o resultado em " + resultFile + ": "
                    + exception.Message);
            }
        }
        if (code == 0) { Log.Info("linha de comandos", message); }
        else { Log.Error("linha de comandos", string.Format("{0} (código {1})", message, code)); }
        if (console) { WriteConsole("Fenvaza: " + message); }
    }

    public static void ShowHelp()
        => WriteConsole(Texts.CommandLineHelp(Updates.Normalize(Installer.CurrentVersion).ToString(3)));

    private static void WriteConsole(string text)
    {
        try
        {
            // A windowed process has no console of its own. Without a parent console nothing is
            // written.
            if (!AttachConsole(AttachParentProcess)) { return; }
            using (var writer = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true })
            {
                writer.WriteLine();
                writer.WriteLine(text);
            }
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// ATTACH_PARENT_PROCESS in the Win32 API: the console of the parent process.
    /// </summary>
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Options that take no value. Names are canonical, as returned by CliOptions.Canonical.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "--dev", "--lock-licenses", "--portable", "--silent", "--resume",
    };
}

#region Contadores globais

/// <summary>Estado de um contador global: o próximo número por usar e o período da última reposição.</summary>
public sealed record CounterState(long Next, string Period);

/// <summary>Pedido de bloqueio por lote de um contador global: nome, início, passo e reinício.</summary>
public sealed record CounterRequest(string Name, long Start, long Step, string Reset);

/// <summary>Reserva de um lote de um contador global: os números <c>Base</c>..<c>End</c>.</summary>
public sealed record CounterReservation(string Name, long Base, long End);

/// <summary>Devolução do não-usado de uma reserva: o fim da reserva e o próximo número por usar.</summary>
public sealed record CounterReturn(string Name, long End, long Next);
#endregion
