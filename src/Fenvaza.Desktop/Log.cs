using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>O registo do programa: um ficheiro de texto por dia, numa pasta da pasta de dados.
/// Escrever uma linha nunca falha; os ficheiros mais antigos do que a política manda saem.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _cleaned;

    public static string Folder => Path.Combine(DesktopSettings.UserFolder, "registos");

    public static void Info(string area, string message) => Write("INFO", area, message);

    public static void Error(string area, string message, Exception? ex = null)
        => Write("ERRO", area, ex == null ? message : $"{message} {ex}");

    /// <summary>As últimas linhas dos ficheiros da pasta, do mais antigo ao mais recente.</summary>
    public static List<string> Recent(string folder, int count)
    {
        var lines = new List<string>();
        try
        {
            lock (Gate)
            {
                foreach (var file in Directory.GetFiles(folder, "*.log").OrderByDescending(f => f, StringComparer.Ordinal))
                {
                    lines.InsertRange(0, File.ReadAllLines(file));
                    if (lines.Count >= count) break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return lines.Skip(Math.Max(0, lines.Count - count)).ToList();
    }

    /// <summary>O pedido <c>log</c> da página: <c>{nivel, mensagem}</c>. Nunca lança.</summary>
    public static void FromEditorMessage(Dictionary<string, object?> message)
    {
        var text = message.GetString("mensagem");
        if (string.IsNullOrWhiteSpace(text))
            Error("editor", Texts.LogMessageInvalid);
        else if (string.Equals(message.GetString("nivel"), "erro", StringComparison.OrdinalIgnoreCase))
            Error("editor", text!);
        else
            Info("editor", text!);
    }

    private static void Write(string level, string area, string message)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} [{area}] {message.Replace("\r", " ").Replace("\n", " ")}";
            var folder = Folder;
            // A política lê-se fora do cadeado: Policy.Current escreve no registo enquanto tem o seu.
            var keepDays = Policy.LogKeepDays;
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"),
                    line + Environment.NewLine, new UTF8Encoding(false));
                if (_cleaned != folder + now.Date.ToString("d", CultureInfo.InvariantCulture))
                {
                    _cleaned = folder + now.Date.ToString("d", CultureInfo.InvariantCulture);
                    RemoveOld(folder, now.Date.AddDays(-keepDays));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    private static void RemoveOld(string folder, DateTime before)
    {
        foreach (var file in Directory.GetFiles(folder, "*.log"))
        {
            if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day) && day < before)
                File.Delete(file);
        }
    }
}
