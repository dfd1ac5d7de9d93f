using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;

namespace Fenvaza.Desktop;

/// <summary>
/// Executável único: as DLL geridas são resolvidas a partir dos recursos incorporados
/// (recurso "lib.NOME.dll"), e a <c>WebView2Loader.dll</c> nativa extrai-se para uma pasta,
/// isolada por versão da aplicação, na pasta do utilizador (o carregamento nativo
/// não lê a partir de recursos).
/// </summary>
internal static class Embedded
{
    /// <summary>
    /// Resolve as DLL geridas em falta a partir dos recursos incorporados,
    /// carregadas por <see cref="Assembly.Load(byte[])"/> uma só vez cada: outra cópia
    /// teria tipos com o mesmo nome mas outra identidade.
    /// </summary>
    public static void Install()
        => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            // Keyed by simple name, so a request for any version or culture resolves to the single
            // embedded copy.
            var name = new AssemblyName(e.Name).Name;
            // Lookup and load share the lock, so two threads never load the same assembly twice.
            lock (Loaded)
            {
                if (Loaded.TryGetValue(name, out var loaded)) return loaded;
                using var stream = typeof(Embedded).Assembly.GetManifestResourceStream($"lib.{name}.dll");
                // Null tells the runtime this assembly is not embedded, and normal resolution
                // failure follows.
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked for, so the loop runs until the
                // buffer is full.
                for (var read = 0; read < bytes.Length;) read += stream.Read(bytes, read, bytes.Length - read);
                return Loaded[name] = Assembly.Load(bytes);
            }
        };

    /// <summary>As DLL já carregadas dos recursos, pelo nome.</summary>
    static readonly Dictionary<string, Assembly> Loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pasta da DLL nativa, uma por versão da aplicação.</summary>
    public static string LoaderFolderName => typeof(Embedded).Assembly.GetName().Version?.ToString() ?? "0";

    public static void PrepareWebView2Loader()
    {
        // Any other architecture falls back to x64.
        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            _ => "x64"
        };
        // The loader goes in bin\<version>\<architecture> under the user folder, so versions and
        // architectures never overwrite each other's loader.
        var folder = Path.Combine(DesktopSettings.UserFolder, "bin", LoaderFolderName, architecture);
        var target = Path.Combine(folder, "WebView2Loader.dll");
        var resource = typeof(Embedded).Assembly.GetManifestResourceStream($"native.{architecture}.WebView2Loader.dll")
            ?? throw new InvalidOperationException(Texts.UnsupportedArchitecture(architecture));
        try
        {
            EnsureExtracted(target, resource);
            SetLoaderFolder(folder);
        }
        finally { resource?.Dispose(); }
    }

    internal static void EnsureExtracted(string target, Stream resource)
    {
        byte[] bytes;
        using (var memory = new MemoryStream())
        {
            resource.CopyTo(memory);
            bytes = memory.ToArray();
        }
        var expected = Sha256(bytes);
        // When the file on disk already has the same hash, nothing is written. A matching loader
        // that another instance is using is left alone.
        if (HasHash(target, expected)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A new GUID per call keeps concurrent extractions from sharing a temporary file.
        var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            try
            {
                // An IOException here is ignored only when the target now has the expected hash.
                // Otherwise it propagates.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temporary, target);
            }
            catch (IOException) when (HasHash(target, expected)) { /* outra cópia válida ganhou */ }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static byte[] Sha256(byte[] bytes)
    {
        using var hash = SHA256.Create();
        return hash.ComputeHash(bytes);
    }

    static bool HasHash(string path, byte[] expected)
    {
        try
        {
            // Sharing write and delete lets the hash be read while another process holds the file
            // open. Any IO or access error counts as a mismatch.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var hash = SHA256.Create();
            return hash.ComputeHash(stream).SequenceEqual(expected);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    static void SetLoaderFolder(string folder)
    {
        NativeHardening.AddDirectory(folder);
        CoreWebView2Environment.SetLoaderDllFolderPath(folder);
    }

    /// <summary>Lê um recurso incorporado como texto UTF-8 (<c>null</c> se não existir).</summary>
    public static string? ReadText(string resource)
    {
        using var stream = typeof(Embedded).Assembly.GetManifestResourceStream(resource);
        using var reader = stream == null ? null : new StreamReader(stream);
        return reader?.ReadToEnd();
    }
}

/// <summary>
/// Ficheiros da interface web (recursos <c>web/*</c>), lidos dos recursos
/// incorporados em vez de ao lado da aplicação.
/// </summary>
public sealed class EmbeddedContent
{
    const string Prefix = "web/";

    readonly Dictionary<string, string> _resources;
    EmbeddedContent(Dictionary<string, string> resources)
    {
        _resources = resources;
        Files = new HashSet<string>(resources.Keys, StringComparer.Ordinal);
    }

    /// <summary>Caminhos internos, relativos a <c>web/</c>.</summary>
    public HashSet<string> Files { get; }

    /// <summary>
    /// Names keep their path after "web/", with backslashes turned into slashes, so lookups use '/'
    /// only. A later name with the same key replaces an earlier one.
    /// </summary>
    public static EmbeddedContent Load()
    {
        var resources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in typeof(EmbeddedContent).Assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            resources[name.Substring(Prefix.Length).Replace('\\', '/')] = name;
        }
        return new EmbeddedContent(resources);
    }

    /// <summary><paramref name="path"/> tem de ser um dos <see cref="Files"/>.</summary>
    public Stream Open(string path)
        => typeof(EmbeddedContent).Assembly.GetManifestResourceStream(_resources[path])
       ?? throw new FileNotFoundException(path);
}
