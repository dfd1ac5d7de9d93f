namespace Fenvaza.Desktop;

using System;
using System.Linq;
using System.Collections.Generic;

/// <summary>Editor do desenvolvedor: com <c>--editor-url</c>, o site local é buscado num servidor de
/// desenvolvimento em loopback, no lugar dos arquivos embutidos.</summary>
public static class DevEditor {
  public const string ContentSecurityPolicy = "default-src 'self'; "
      + "script-src 'self' 'unsafe-inline' 'wasm-unsafe-eval'; "
      + "style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self' data:; "
      + "connect-src 'self'; worker-src 'self'; object-src 'none'; base-uri 'none'; "
      + "frame-ancestors 'self'";

  /// <summary><c>--editor-url http://host:porta/</c>: loopback obrigatório
  /// e só raiz — assim um terceiro na rede não troca o conteúdo, mesmo levando <c>--dev</c>. Inválida: erro.</summary>
  public static Uri? FromArgs(IList<string> args) {
    // When policy disables development mode, --editor-url is ignored, even a malformed one,
    // instead of failing.
    if (Policy.DevModeDisabled) return null;
    int i = -1;
    // The last --editor-url wins. The option without a value is an error rather than being
    // ignored.
    for (int k = 0; k < args.Count; k++) if (CliOptions.Is(args[k], CliOptions.EditorUrl)) i = k;
    if (i < 0) return null;
    if (i + 1 >= args.Count) throw new ArgumentException(Texts.DevEditorMissing);
    string value = args[i + 1];
    if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? url) || url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback
        || url.AbsolutePath != "/" || url.Query.Length > 0 || url.Fragment.Length > 0)
      throw new ArgumentException(Texts.DevEditorInvalid(value));
    return new Uri(url.GetLeftPart(UriPartial.Authority) + "/");
  }

  /// <summary>Modo de desenvolvimento: <c>--dev</c> ou <c>--editor-url</c>, salvo se a politica o desligar.</summary>
  public static bool IsDevelopment(IEnumerable<string> args)
      => !Policy.DevModeDisabled && (CliOptions.Has(args, CliOptions.Dev) || CliOptions.Has(args, CliOptions.EditorUrl));

  /// <summary>Só o site local (<c>fenvaza.local</c>) e sem traversal; <c>null</c> fora dali.
  /// <c>https://fenvaza.local/index.html</c> → o mesmo caminho na base do editor. Fica separado do handler do
  /// WebView para testar de graça.</summary>
  public static Uri? Map(string requestUrl, Uri devBase) {
    if (!LocalSite.IsLocal(requestUrl)) return null;
    string path = requestUrl.Substring("https://fenvaza.local".Length); // validado no IsLocal: o site começa no host exato
    int end = path.IndexOfAny(['?', '#']);
    // Checked after decoding, so "%2e%2e" and "%5c" are caught like ".." and "\". The query and
    // fragment are left out of the check.
    string decoded = Uri.UnescapeDataString(end < 0 ? path : path.Substring(0, end));
    if (decoded.Contains('\\') || decoded.Contains("//") || decoded.Split('/').Any(s => s == ".." || s == "."))
      return null;
    return new Uri(devBase, path);
  }

  /// <summary>CSP e cabeçalhos de segurança; tudo do host.
  /// <c>no-store</c>: cada F5 busca do editor.</summary>
  public static Dictionary<string, string> Headers(string contentType) => new() {
    ["Content-Type"] = contentType,
    ["Content-Security-Policy"] = ContentSecurityPolicy,
    ["X-Content-Type-Options"] = "nosniff",
    ["Referrer-Policy"] = "no-referrer",
    ["Cache-Control"] = "no-store",
  };
}
