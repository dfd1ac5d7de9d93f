/*
 * Moves the saved session from older web origins into the current one. LegacyOrigins reduces
 * candidate URLs to distinct roots, ReadScript pulls the stored values on each, and ParseRead
 * turns each result into an array aligned with Keys. Choose picks a legacy set only when the
 * current origin holds nothing, and WriteScript applies it with the same check repeated inside the
 * page. IsDone and MarkDone gate the run through a marker file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Fenvaza.Desktop
{
    // Copia a sessão guardada no armazenamento web das origens antigas para a actual.
    // O marcador deixa-a correr uma vez.
    public static class SessionMigration
    {
        // Página vazia
        public const string Page = "<!doctype html><html lang=\"pt-PT\"><head><meta charset=\"utf-8\"><title>Fenvaza</title></head><body></body></html>";

        /// <summary>
        /// Headers for serving Page, so that it loads nothing, cannot be framed, is not cached and
        /// sends no referrer.
        /// </summary>
        public static readonly Dictionary<string, string> PageHeaders = new Dictionary<string, string>
        {
            ["Content-Type"] = "text/html; charset=utf-8",
            ["Content-Security-Policy"] = "default-src 'none'; frame-ancestors 'none'",
            ["X-Content-Type-Options"] = "nosniff",
            ["Referrer-Policy"] = "no-referrer",
            ["Cache-Control"] = "no-store",
        };

        /// <summary>
        /// Every value array follows this order: ParseRead demands the same length, and WriteScript
        /// pairs k[i] with v[i].
        /// </summary>
        public static readonly string[] Keys = { "fenvaza.sessao" };
        public static readonly string ReadScript = "JSON.stringify(" + Json.Serialize(Keys) + ".map(function (k) { return localStorage.getItem(k); }))";

        private static string MarkerFile(string userFolder) => Path.Combine(userFolder, "sessao-migrada");

        public static bool IsDone(string userFolder) => File.Exists(MarkerFile(userFolder));

        public static void MarkDone(string userFolder)
        {
            Directory.CreateDirectory(userFolder);
            // CreateDirectory comes first because WriteAllText fails on a missing folder; the
            // timestamp is informational, as IsDone only checks that the file exists.
            File.WriteAllText(MarkerFile(userFolder), DateTime.UtcNow.ToString("o"));
        }

        // Origens http(s) não locais, reduzidas à raiz e sem repetições
        public static List<Uri> LegacyOrigins(IEnumerable<Uri> candidates)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Path, query and fragment are dropped, keeping scheme, host and any non-default port;
            // the case-insensitive set keeps the first of any duplicates, in input order.
            return candidates
                .Where(u => (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && !LocalSite.IsLocal(u.ToString()))
                .Select(u => new Uri(u.GetLeftPart(UriPartial.Authority) + "/"))
                .Where(u => seen.Add(u.ToString()))
                .ToList();
        }

        // Só a própria página legacy (raiz da origem)
        public static bool IsLegacyPage(string url, IReadOnlyList<Uri> origins) =>
            origins.Any(o => string.Equals(url, o.ToString(), StringComparison.OrdinalIgnoreCase));

        public static string[] ParseRead(string scriptResult)
        {
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // The result arrives as a JSON string whose text is the stringified array, so it
                // is decoded twice; any other shape, a wrong length or a non-string element gives
                // null, while null elements stand for absent keys.
                if (!(ser.DeserializeObject(scriptResult) is string text)) return null;
                if (!(ser.DeserializeObject(text) is object[] raw) || raw.Length != Keys.Length) return null;
                string[] values = new string[raw.Length];
                for (int i = 0; i < raw.Length; i++)
                {
                    if (raw[i] != null && !(raw[i] is string)) return null;
                    values[i] = raw[i] as string;
                }
                return values;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { return null; }
        }

        // Só se a origem actual não tiver nada guardado: nunca substitui uma sessão existente
        public static string[] Choose(IReadOnlyList<string[]> legacy, string[] current)
        {
            // With current [null] and legacy [[null], ["x"]], the result is ["x"]; with current
            // ["y"], the result is null whatever the legacy holds.
            if (current.Any(v => v != null)) return null;
            return legacy.FirstOrDefault(values => values.Any(v => v != null));
        }

        /// <summary>
        /// The page checks every key again and returns false if any is set, so a value stored after
        /// the read is kept; null entries are skipped, not written.
        /// </summary>
        public static string WriteScript(string[] values) =>
            "(function (k, v) { if (k.some(function (x) { return localStorage.getItem(x) !== null; })) return false; " +
            "for (var i = 0; i < k.length; i++) if (typeof v[i] === 'string') localStorage.setItem(k[i], v[i]); return true; })(" + Json.Serialize(Keys) + ", " + Json.Serialize(values) + ")";
    }
}
