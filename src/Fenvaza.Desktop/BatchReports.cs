using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>
/// Os relatórios dos lotes, guardados na pasta do utilizador, onde se pode voltar a eles para corrigir
/// o que correu mal. Cada execução é um ficheiro com o seu nome: nada se sobrepõe a um relatório anterior.
/// </summary>
public static class BatchReports
{
    /// <summary>Quantos relatórios se guardam; os mais antigos são apagados quando o limite é atingido.</summary>
    public const int MaxReports = 50;

    /// <summary>Só para os testes: sem isto um lote corrido num teste, que passa por <c>MainWindow.NotifyBatch</c>, criava um relatório na pasta do utilizador a sério.</summary>
    internal static string? FolderOverride { get; set; }

    public static string Folder => Path.Combine(FolderOverride ?? DesktopSettings.UserFolder, "relatorios-lotes");

    /// <summary>O lote sem a sua extensão, para o nome do relatório, e a data e a hora da execução.</summary>
    public static string FileName(string batchPath, DateTime now)
    {
        // Both separators are handled. Example: "C:\a/b\x.y" gives "x.y".
        var name = batchPath[(Math.Max(batchPath.LastIndexOf('\\'), batchPath.LastIndexOf('/')) + 1)..];
        if (name.EndsWith(DocumentBatches.Extension, StringComparison.OrdinalIgnoreCase)) name = name[..^DocumentBatches.Extension.Length];

        // Letras, números, espaço, hífen e sublinhado: o resto no nome do lote (pontos, barras, dois pontos)
        // corta ou inventa pastas no caminho. Um nome sem nada aproveitável usa o predefinido.
        var safe = new string(name.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_').ToArray()).Trim();
        if (!safe.Any(char.IsLetterOrDigit)) safe = Texts.DocBatchDefaultName;
        // Capped at 60 characters, before the timestamp is added.
        if (safe.Length > 60) safe = safe[..60];

        // The time uses hyphens because a colon cannot appear in a Windows file name.
        return $"{safe} {now:yyyy-MM-dd HH-mm-ss}.txt";
    }

    /// <summary>Grava o relatório e devolve o caminho do ficheiro.</summary>
    public static string? Write(string batchPath, string text, DateTime now)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, FileName(batchPath, now));

            // O nome vai ao segundo, mas dois lotes acabados no mesmo segundo têm o mesmo relógio:
            // o segundo tomava o lugar do primeiro.
            for (var n = 2; File.Exists(path); n++) path = Path.Combine(Folder, $"{Path.GetFileNameWithoutExtension(FileName(batchPath, now))} ({n}).txt");

            // Com o fim de linha da máquina e o BOM, para se abrir no bloco de notas.
            File.WriteAllText(path, text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine, new UTF8Encoding(true));

            // O mais antigo vai-se embora: a pasta é do utilizador e não pode crescer sem limite.
            // Um que não se deixa apagar fica para a próxima vez: o relatório novo já está gravado.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name).Skip(MaxReports))
                try { old.Delete(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Error("lotes", "Não foi possível gravar o relatório do lote: " + error.Message);
            return null;
        }
    }
}
