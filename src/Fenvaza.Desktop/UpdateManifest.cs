using System;
using System.IO;

namespace Fenvaza.Desktop;

/// <summary>
/// As built by Updates.Verify: Version has three parts, Sha256 is 64 lowercase hex digits, Size is
/// 1 to MaxExeBytes, and Notes is cut to MaxNotesLength.
/// </summary>
public sealed class UpdateManifest
{
    public UpdateManifest(System.Version version, string file, string sha256, long size, string notes)
    {
        Version = version;
        File = file;
        Sha256 = sha256;
        Size = size;
        Notes = notes;
    }

    public System.Version Version { get; }
    public string File { get; }
    public string Sha256 { get; }
    public long Size { get; }
    public string Notes { get; }
}

public sealed class UpdateResult
{
    public UpdateResult(UpdateStatus status, UpdateManifest? manifest = null, string? detail = null)
    {
        Status = status;
        Manifest = manifest;
        Detail = detail;
    }

    public UpdateStatus Status { get; }
    /// <summary>
    /// This is null on failures; UpToDate results from Updates.Check carry the manifest that was
    /// found.
    /// </summary>
    public UpdateManifest? Manifest { get; }
    public string? Detail { get; }
}

internal sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}

/// <summary>
/// Ready means a verified copy waits in staging; Invalid means something was found but failed a
/// check; Unavailable means no answer, a lock or a backoff.
/// </summary>
public enum UpdateStatus { UpToDate, Ready, Invalid, Unavailable }

/// <summary>De onde se lê uma atualização: uma pasta ou um endereço HTTPS. Quem a usa liberta-a
/// com <c>as IDisposable</c> quando ela tem o que libertar.</summary>
public interface IUpdateSource
{
    /// <summary>Um ficheiro pequeno inteiro (o manifesto, a assinatura); null quando a origem não o tem.</summary>
    byte[]? Read(string name, int max);

    /// <summary>
    /// This opens the executable named by the manifest; the caller disposes the stream.
    /// </summary>
    Stream Open(string name);
}
