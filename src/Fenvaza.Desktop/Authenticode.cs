using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>O estado do Authenticode num executável, conforme <c>WinVerifyTrust</c> o vê.</summary>
public enum AuthenticodeStatus
{
    /// <summary>O executável não tem assinatura nenhuma.</summary>
    Unsigned,

    /// <summary>Assinatura válida: cadeia de certificados e timestamp certificados.</summary>
    Valid,

    /// <summary>Tem uma assinatura mas o Windows não a pode validar.</summary>
    Invalid,
}

/// <summary>O estado Authenticode de um executável e quem diz ser o seu autor.</summary>
public sealed record AuthenticodeInfo(AuthenticodeStatus Status, string? Subject);

/// <summary>
/// A confiança da nova versão antes de ser instalada por cima da que corre.
/// </summary>
public static class Authenticode
{
    /// <summary>O certificado do editor. O <c>O=</c> e o <c>C=</c> vêm do certificado; é conferido campo a campo.</summary>
    public const string Publisher = "Marta Quintela";
    /// <summary>
    /// Compared with the C= field; CN and O are compared with Publisher.
    /// </summary>
    public const string PublisherCountry = "PT";

    /// <summary>
    /// Only these three results count as unsigned; every other non-zero result is Invalid.
    /// </summary>
    private const uint TrustENoSignature = 0x800B0100;        // TRUST_E_NOSIGNATURE (unsigned)
    private const uint TrustESubjectFormUnknown = 0x800B0003; // TRUST_E_SUBJECT_FORM_UNKNOWN (not an Authenticode file)
    private const uint TrustEProviderUnknown = 0x800B0001;    // TRUST_E_PROVIDER_UNKNOWN (not a PE at all)

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: a política Authenticode do Windows.</summary>
    private static readonly Guid GenericVerify = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Verifica a assinatura contra a raiz de confiança do Windows: cadeia, validade e timestamp.
    /// Sem verificação de revogação (<c>WTD_REVOKE_NONE</c>).
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    // Fonte: <wintrust.h>.
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SIPClientData;
        public uint UIChoice;            // WTD_UI_NONE
        public uint RevocationChecks;    // WTD_REVOKE_NONE
        public uint UnionChoice;         // WTD_CHOICE_FILE
        public nint FileInfo;
        public uint StateAction;         // WTD_STATEACTION_IGNORE
        public nint StateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UrlReference;
        public uint ProviderFlags;       // Revocation off, and no network check while verifying
        public uint UIContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    /// <summary>Compara o nome da assinatura com o editor esperado, campo a campo.</summary>
    public static bool IsPublisher(string? subject, string publisher = Publisher, string country = PublisherCountry)
    {
        // An empty or blank subject never matches.
        if (string.IsNullOrWhiteSpace(subject)) return false;

        var fields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in SplitSubject(subject))
        {
            var equals = part.IndexOf('=');
            // Parts with no '=' or with an empty key are skipped.
            if (equals <= 0) continue;
            var key = part[..equals].Trim();
            // Keys are matched without case, and every value is kept, so IsOnly can see a field
            // that appears twice.
            if (!fields.TryGetValue(key, out var values)) fields[key] = values = [];
            values.Add(Unquote(part[(equals + 1)..].Trim()));
        }

        // All three fields must be present once and match exactly, with case; a missing O or C
        // fails.
        return IsOnly(fields, "CN", publisher)
            && IsOnly(fields, "O", publisher)
            && IsOnly(fields, "C", country);
    }

    /// <summary>Exatamente um valor, igual: um Subject com dois campos CN chega-nos inteiro e não é "há algum CN igual".</summary>
    private static bool IsOnly(Dictionary<string, List<string>> fields, string key, string expected)
        => fields.TryGetValue(key, out var values) && values.Count == 1 && string.Equals(values[0], expected, StringComparison.Ordinal);

    private static string Unquote(string value)
        => value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1].Replace("\"\"", "\"") : value;

    private static IEnumerable<string> SplitSubject(string subject)
    {
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in subject)
        {
            // A comma inside quotes does not split: CN="A, B", C=PT gives two parts. A doubled
            // quote toggles twice and leaves the state as it was.
            if (c == '"') quoted = !quoted;
            if (c == ',' && !quoted) { yield return current.ToString().Trim(); current.Clear(); continue; }
            current.Append(c);
        }
        yield return current.ToString().Trim();
    }

    /// <summary>Compara a versão nova com a que corre e devolve o motivo para recusar a atualização, ou null.</summary>
    public static string? Problem(AuthenticodeInfo update, AuthenticodeInfo running)
    {
        // An invalid signature is always refused. A valid one must be the publisher's. An unsigned
        // update is refused only when the running copy is signed by the publisher, so an unsigned
        // copy can still update to an unsigned one.
        switch (update.Status)
        {
            case AuthenticodeStatus.Invalid:
                return "a assinatura Authenticode da versão nova não é válida";

            case AuthenticodeStatus.Valid when !IsPublisher(update.Subject, Publisher, PublisherCountry):
                return "a versão nova está assinada por outro editor";

            case AuthenticodeStatus.Unsigned when running.Status == AuthenticodeStatus.Valid && IsPublisher(running.Subject, Publisher, PublisherCountry):
                return "a versão nova não está assinada pelo editor do Fenvaza";

            default:
                return null;
        }
    }

    public static AuthenticodeInfo Inspect(string path)
    {
        var status = Verify(path);
        // An unsigned file has no certificate to read.
        if (status == AuthenticodeStatus.Unsigned) return new AuthenticodeInfo(AuthenticodeStatus.Unsigned, null);

        // O nome do autor vem do certificado que assinou.
        string? subject = null;
        try
        {
            // If the signer's certificate cannot be read, the file counts as Invalid even when
            // WinVerifyTrust accepted it.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = certificate.Subject;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException)
        {
            return new AuthenticodeInfo(AuthenticodeStatus.Invalid, null);
        }

        return new AuthenticodeInfo(status, subject);
    }

    private static AuthenticodeStatus Verify(string path)
    {
        var file = new WinTrustFileInfo
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = path,
        };

        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            // WinTrustData carries a pointer, so the file info has to sit in unmanaged memory for
            // the whole call; the finally frees it.
            Marshal.StructureToPtr(file, filePointer, false);

            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UIChoice = 2,                     // WTD_UI_NONE: nada de janela nem pergunta
                RevocationChecks = 0,             // não saem para a rede verificar revogação
                UnionChoice = 1,                  // WTD_CHOICE_FILE
                FileInfo = filePointer,
                StateAction = 0,                  // WTD_STATEACTION_IGNORE
                ProviderFlags = 0x0000_1010,      // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            };

            // The HRESULT is compared as uint so it matches the 0x800B… constants.
            return (uint)WinVerifyTrust(0, GenericVerify, ref data) switch
            {
                0 => AuthenticodeStatus.Valid,
                TrustENoSignature or TrustESubjectFormUnknown or TrustEProviderUnknown => AuthenticodeStatus.Unsigned,
                _ => AuthenticodeStatus.Invalid,  // bad signature, certificate not trusted, or not verifiable
            };
        }
        finally
        {
            Marshal.FreeHGlobal(filePointer);
        }
    }
}
