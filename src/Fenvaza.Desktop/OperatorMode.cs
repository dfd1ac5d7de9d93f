/*
 * Keeps an operator mode for the desktop app: a password-protected setting, stored as
 * operador.json, that names one watch folder, says whether the mode starts on, and can list the
 * printers allowed. Save derives a PBKDF2-SHA256 verifier from the password with a fresh salt, and
 * Write stores it protected by the platform data protection for the current user. ParseStored
 * reverses this, and it flags older files whose verifier was in plain text so that Load and Start
 * rewrite them. While Active is true, the settings cached in _known are used instead of the disk,
 * and the reply methods refuse documents outside the folder, batch files, PDF jobs and printers
 * that are not allowed. Changing or leaving the mode goes through RequirePassword, which shares a
 * lock-protected failure count and block time that grow after repeated wrong passwords.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Fenvaza.Desktop
{
    // === MODO OPERADOR ==================================================

    public static class OperatorMode
    {
        /// <summary>
        /// Documents stops at this many files, taken in name order; the rest of the folder is not
        /// listed.
        /// </summary>
        public const int MaxDocuments = 300;
        /// <summary>
        /// Checked only in Save; Verify accepts a password of any length.
        /// </summary>
        public const int MinPassword = 6;

        /// <summary>
        /// The file does not store the iteration count, so changing it makes every stored verifier
        /// stop matching.
        /// </summary>
        const int Iterations = 100000;
        /// <summary>
        /// ParseStored accepts salts of 8 to 1024 decoded bytes, Save always makes 16, and Verify
        /// checks only the lower bound.
        /// </summary>
        const int MinSaltBytes = 8;
        const int MaxSaltBytes = 1024;
        /// <summary>
        /// Length of the derived verifier; ParseStored rejects a stored hash of any other decoded
        /// length.
        /// </summary>
        const int HashBytes = 32;
        /// <summary>
        /// Passed to both Protect and Unprotect; if the two differ, Unprotect throws
        /// CryptographicException and the file reads as having no settings.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fenvaza.operador.resumo.v2");
        /// <summary>
        /// Guards only _failures and _blockedUntil, which concurrent password checks share.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// RequirePassword reads the time only through Clock, so replacing it moves every block
        /// check with it.
        /// </summary>
        internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// MinValue means no block is in force.
        /// </summary>
        static DateTime _blockedUntil = DateTime.MinValue;

        /// <summary>
        /// _known caches the last valid settings, and _failures counts wrong passwords since the
        /// last success or reset.
        /// </summary>
        static bool _active;
        static OperatorSettings _known;
        static int _failures;

        // Em modo de teste o ficheiro da operação fica na pasta de dados
        // indicada; fora dele, na pasta predefinida do utilizador.
        static string StateFolder => StateFolderFor(
            DesktopSettings.TestMode,
            DesktopSettings.UserFolder,
            DesktopSettings.DefaultUserFolder);

        /// <summary>
        /// Pure choice, so the folder rule can be checked without touching DesktopSettings.
        /// </summary>
        internal static string StateFolderFor(bool testMode, string dataFolder, string defaultFolder)
        {
            return testMode ? dataFolder : defaultFolder;
        }

        static string FilePath => Path.Combine(StateFolder, "operador.json");

        public static bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                // Leaving the mode drops the cache and clears the lockout, so the next entry
                // starts with no delay and rereads the disk.
                if (!value)
                {
                    _known = null;
                    ResetAttempts();
                }
            }
        }

        // Lê a definição do disco. Com a operação ligada, vale a que já
        // estava carregada.
        public static OperatorSettings Load()
        {
            // The file is read and parsed before the cache is checked, so a missing or invalid
            // file yields null even while the mode is on.
            var parsed = ParseStored(ReadFile().Content);
            var settings = parsed.Settings;
            if (settings == null) return null;
            if (_active && _known != null) return _known;
            // A plain-text verifier is rewritten protected; the parsed settings are used either
            // way.
            if (parsed.NeedsMigration) TryMigrate(settings);
            _known = settings;
            return settings;
        }

        static OperatorSettings Current()
        {
            // Uses the cache only while active; otherwise it goes to disk through Load, which also
            // refreshes _known.
            return _active && _known != null ? _known : Load();
        }

        public static OperatorSettings Parse(string json)
        {
            // Neither migrates nor caches; it only turns JSON into settings, or null.
            return ParseStored(json).Settings;
        }

        static (OperatorSettings Settings, bool NeedsMigration) ParseStored(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return (null, false);
            try
            {
                var data = Json.ParseObject(json);
                var folder = Json.GetString(data, "pasta");
                var salt = Json.GetString(data, "sal");
                // Without a folder or a salt there are no settings, rather than partial ones.
                if (string.IsNullOrWhiteSpace(folder) || salt == null) return (null, false);
                var saltBytes = Convert.FromBase64String(salt);
                // With 16 random bytes, as Save writes, the salt passes; 4 bytes or 2000 bytes
                // give null.
                if (saltBytes.Length < MinSaltBytes || saltBytes.Length > MaxSaltBytes) return (null, false);

                string hash;
                var migrate = false;
                var protectedHash = Json.GetString(data, "resumoProtegido");
                if (protectedHash != null)
                    hash = Convert.ToBase64String(ProtectedData.Unprotect(
                        Convert.FromBase64String(protectedHash), Entropy, DataProtectionScope.CurrentUser));
                else
                {
                    // Instalação anterior: o verificador estava em claro.
                    // Aceita-se, e volta a gravar-se protegido.
                    var plain = Json.GetString(data, "resumo");
                    if (plain == null) return (null, false);
                    hash = plain;
                    migrate = true;
                }
                // Applies to both forms: an old plain verifier of the wrong length is rejected as
                // well.
                if (Convert.FromBase64String(hash).Length != HashBytes) return (null, false);

                return (new OperatorSettings(folder, Json.GetBool(data, "sempre"), salt, hash, ReadPrinters(data)),
                    migrate);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException
                                       || ex is FormatException || ex is CryptographicException)
            {
                return (null, false);
            }
        }

        static IReadOnlyList<string> ReadPrinters(Dictionary<string, object> data)
        {
            object raw;
            // A string is rejected explicitly because it is itself an IEnumerable of characters; a
            // missing key or a non-list gives null.
            if (!data.TryGetValue("impressoras", out raw) || !(raw is IEnumerable list) || raw is string) return null;
            var names = new List<string>();
            foreach (var entry in list)
            {
                var name = entry as string;
                if (name == null) continue;
                name = name.Trim();
                if (name.Length > 0) names.Add(name);
            }
            // Só os nomes distintos: repetir uma impressora na lista não a
            // torna diferente de a ter uma vez.
            var distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // An empty result becomes null, so PrinterAllowed falls back to the virtual-printer
            // rule; for example [" A ", "a", 5, ""] gives ["A"].
            return distinct.Count == 0 ? null : distinct;
        }

        public static OperatorSettings Save(string folder, bool always, string password,
            IReadOnlyList<string> printers = null)
        {
            // The folder must exist now; Save does not create it.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                throw new InvalidOperationException(Texts.WatchFolderMissing);
            if (password == null || password.Length < MinPassword)
                throw new InvalidOperationException(Texts.OperatorPasswordShort(MinPassword));

            // A fresh salt on each save means the same password gives a different stored hash
            // every time.
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // The folder is stored as a full path, which DocumentReply compares against.
            var settings = new OperatorSettings(Path.GetFullPath(folder), always,
                Convert.ToBase64String(salt), Convert.ToBase64String(Derive(password, salt)), printers);

            // Write errors reach the caller as InvalidOperationException with the system message,
            // and _known is untouched if writing fails.
            try { Write(settings); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                throw new InvalidOperationException(Texts.OperatorNotSaved(ex.Message.TrimEnd('.')));
            }
            // Cached even when the mode is off, although Current uses the cache only while active.
            _known = settings;
            return settings;
        }

        static void Write(OperatorSettings settings)
        {
            // O verificador é guardado protegido para o utilizador atual
            // deste Windows, e não em claro.
            var data = new Dictionary<string, object>
            {
                ["pasta"] = settings.Folder,
                ["sempre"] = settings.Always,
                ["sal"] = settings.Salt,
                ["resumoProtegido"] = Convert.ToBase64String(ProtectedData.Protect(
                    Convert.FromBase64String(settings.Hash), Entropy, DataProtectionScope.CurrentUser))
            };
            // The printer key is omitted when there is no list, which ParseStored reads back as
            // null.
            if (settings.Printers != null && settings.Printers.Count > 0)
                data["impressoras"] = settings.Printers.ToList();
            Directory.CreateDirectory(StateFolder);
            // The full content goes to a side file first and replaces operador.json only once
            // written, so a reader does not see a half-written file.
            var tmp = FilePath + ".novo";
            File.WriteAllText(tmp, Json.Serialize(data), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }

        static void TryMigrate(OperatorSettings settings)
        {
            // Only write failures are absorbed; the caller keeps using the settings it read.
            try { Write(settings); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is CryptographicException)
            {
                // A definição lida continua a valer mesmo sem ser regravada.
                Log.Error("modo operador", "Não foi possível proteger o operador.json: " + ex.Message);
            }
        }

        public static bool Verify(OperatorSettings settings, string password)
        {
            // Settings whose salt or hash is not base64 fail verification instead of throwing.
            if (password == null) return false;
            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(settings.Salt);
                expected = Convert.FromBase64String(settings.Hash);
                if (salt.Length < MinSaltBytes) return false;
            }
            catch (FormatException)
            {
                return false;
            }
            byte[] actual;
            try
            {
                // A salt the key derivation refuses counts as a wrong password.
                actual = Derive(password, salt);
            }
            catch (ArgumentException)
            {
                return false;
            }
            // Sempre o mesmo tempo, equivalente ou não.
            var diff = actual.Length ^ expected.Length;
            // Lengths that differ leave diff non-zero from the start, so a shorter stored hash can
            // never match a prefix.
            for (var i = 0; i < Math.Min(actual.Length, expected.Length); i++) diff |= actual[i] ^ expected[i];
            return diff == 0;
        }

        static byte[] Derive(string password, byte[] salt)
        {
            // UTF-8 bytes of the password, 100000 rounds of HMAC-SHA256 and 32 output bytes; Save
            // and Verify both depend on these exact parameters.
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(HashBytes);
        }

        // A partir da 3ª errada, e subindo até um minuto.
        internal static TimeSpan DelayAfter(int failures)
        {
            // Failures 1 and 2 give no delay, 3 gives 1 s, 4 gives 2 s, 8 gives 32 s, and 9 or
            // more give 1 << 6 = 64, capped to 60 s.
            return failures <= 2 ? TimeSpan.Zero
                : TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Min(failures - 3, 6)));
        }

        static void ResetAttempts()
        {
            lock (Sync)
            {
                _failures = 0;
                _blockedUntil = DateTime.MinValue;
            }
        }

        static void RequirePassword(OperatorSettings settings, string password)
        {
            TimeSpan wait;
            lock (Sync)
            {
                // The block is checked before the password, so even the right password is refused
                // while blocked; a wait of 1.2 s is shown as 2.
                wait = _blockedUntil - Clock();
                if (wait > TimeSpan.Zero)
                    throw new InvalidOperationException(Texts.OperatorTooManyAttempts((int)Math.Ceiling(wait.TotalSeconds)));
                // Verification runs inside the lock, so simultaneous attempts are handled one at a
                // time and each one counts.
                if (Verify(settings, password))
                {
                    _failures = 0;
                    _blockedUntil = DateTime.MinValue;
                    return;
                }
                _failures++;
                // The delay counts from the moment of this failure; for example, a third wrong
                // password blocks for one second.
                _blockedUntil = Clock() + DelayAfter(_failures);
            }
            // Thrown after the lock is released, once the failure has been recorded.
            throw new InvalidOperationException(Texts.OperatorWrongPassword);
        }

        public static bool StartsActive(IEnumerable<string> args, OperatorSettings settings)
        {
            // With no settings the mode never starts, whatever the arguments say.
            return settings != null && (settings.Always || CliOptions.Has(args, CliOptions.Operator));
        }

        // Várias tentativas, com 250 ms entre elas: a escrita costuma vir logo
        // a seguir à gravação, e uma cópia pode demorar a largar o ficheiro.
        public static OperatorStart Start(IEnumerable<string> args, int attempts = 3, Action<TimeSpan> wait = null)
        {
            // When the operator switch is given, a missing file is retried and ends in a reported
            // problem instead of a silent start without the mode.
            var forced = CliOptions.Has(args, CliOptions.Operator);
            if (wait == null) wait = Thread.Sleep;
            ReadResult lastRead = ReadResult.Missing;
            // At least one read is always made, even when attempts is zero or negative.
            for (var i = 0; i < Math.Max(1, attempts); i++)
            {
                if (i > 0) wait(TimeSpan.FromMilliseconds(250));
                var read = ReadFile();
                lastRead = read.Read;
                // Without the switch, a missing file simply means normal start with no problem.
                if (read.Read == ReadResult.Missing)
                {
                    if (!forced) return new OperatorStart(false, null);
                    continue;
                }
                // An unreadable file or invalid content gives null settings, and the loop tries
                // again.
                var parsed = ParseStored(read.Content);
                var settings = parsed.Settings;
                if (settings != null)
                {
                    if (parsed.NeedsMigration) TryMigrate(settings);
                    _known = settings;
                    // The switch or the stored always flag turns the mode on; the file's settings
                    // become the cache.
                    return new OperatorStart(forced || settings.Always, null);
                }
            }
            // After every attempt fails, the cache is cleared and the message separates a missing
            // file from one that exists but cannot be used.
            _known = null;
            return new OperatorStart(false, lastRead == ReadResult.Missing
                ? Texts.OperatorNotDefined
                : Texts.OperatorFileUnreadable(FilePath));
        }

        public static bool TurnOn()
        {
            // Returns false when the mode is already on or no valid settings can be read.
            if (_active) return false;
            if (Load() == null) return false;
            Active = true;
            return true;
        }

        public static WatchResult RefuseJob(PrintJob job)
        {
            // Only while the mode is on is a job with a PDF refused; null lets the job go on.
            return _active && job.Pdf != null ? new WatchResult(2, Texts.OperatorNoPdf) : null;
        }

        // Impressoras que não imprimem em papel: PDF, XPS, OneNote, fax e as
        // portas FILE:, PORTPROMPT:, XPSPort: e nul:.
        public static bool IsVirtualPrinter(string name, string port)
        {
            // The port is checked first, trimmed and case-insensitive; a null port counts as
            // empty.
            var p = (port ?? "").Trim();
            if (p.StartsWith("FILE:", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith("PORTPROMPT:", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith("XPSPort:", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith("nul:", StringComparison.OrdinalIgnoreCase)) return true;
            var n = name ?? "";
            // Any name containing one of these words counts, for example "Office Fax 2" or "My pdf
            // writer"; a null name matches none of them.
            return new[] { "pdf", "xps", "onenote", "fax" }
                .Any(w => n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // A lista escolhida manda sempre; sem ela valem as virtuais bloqueadas.
        public static bool PrinterAllowed(OperatorSettings settings, string name, string port)
        {
            // A chosen list replaces the virtual rule entirely, so a listed virtual printer is
            // allowed and an unlisted real one is not; null settings use the virtual rule.
            var printers = settings?.Printers;
            if (printers != null && printers.Count > 0)
                return printers.Contains(name?.Trim() ?? "", StringComparer.OrdinalIgnoreCase);
            return !IsVirtualPrinter(name, port);
        }

        public static IReadOnlyList<PrinterInfo> FilterPrinters(IReadOnlyList<PrinterInfo> printers)
        {
            // With the mode off, the list is passed back as given.
            if (!_active) return printers;
            var settings = Current();
            return printers.Where(p => PrinterAllowed(settings, p.Name, p.Port)).ToList();
        }

        // O que vai ser usado, e não o pedido: sem impressora indicada é a
        // predefinida do sistema, que também pode ser virtual.
        public static void RequirePrinter(string name, Func<IReadOnlyList<(string Name, string Port, bool Default)>> installed)
        {
            if (!_active) return;
            var settings = Current();
            // The installed printers are fetched only when the mode is on.
            var printers = installed();
            var wanted = name?.Trim() ?? "";
            // An empty or blank name means the printer marked as default.
            var match = wanted.Length == 0
                ? printers.FirstOrDefault(q => q.Default)
                : printers.FirstOrDefault(q => string.Equals(q.Name, wanted, StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault returns a default tuple whose Name is null, and
            // that is refused.
            if (match.Name == null || !PrinterAllowed(settings, match.Name, match.Port))
                throw new InvalidOperationException(Texts.OperatorPrinterRefused(wanted.Length > 0 ? wanted : (match.Name ?? "")));
        }

        static bool IsTix(string path)
        {
            // The extension must be exactly .tix, ignoring case.
            return string.Equals(Path.GetExtension(path), ".tix", StringComparison.OrdinalIgnoreCase);
        }

        // Os documentos da pasta, por ordem do nome e até MaxDocuments.
        public static List<object> Documents(string folder)
        {
            var found = new List<object>();
            string[] files;
            // Failing to list the folder is turned into the folder-unavailable message for the
            // caller.
            try { files = Directory.GetFiles(folder, "*.tix"); }
            // A pasta pode desaparecer a meio (sincronização, rede a cair):
            // isso vira o aviso de pasta indisponível.
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                throw new InvalidOperationException(Texts.OperatorFolderUnavailable(folder, ex.Message.TrimEnd('.')));
            }
            // IsTix filters again because a three-letter search pattern can also return longer
            // extensions; names are sorted ignoring case in the current culture before the cap
            // applies.
            foreach (var path in files.Where(IsTix).OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase).Take(MaxDocuments))
            {
                // Um ficheiro a meio de ser gravado salta só ele, sem
                // esvaziar a lista.
                try
                {
                    // Stamp reads the file; if it fails, that file is logged and skipped while the
                    // rest are still listed.
                    found.Add(new Dictionary<string, object>
                    {
                        ["name"] = Path.GetFileName(path),
                        ["path"] = Path.GetFullPath(path),
                        ["stamp"] = DocumentFiles.Stamp(path)
                    });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Log.Error("modo operador", "Não foi possível ler " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            return found;
        }

        // Com a operação ligada, os ficheiros de lote ficam de fora.
        public static (List<string> Files, bool Dropped) WithoutBatches(IEnumerable<string> files)
        {
            // Materialised once so that both the count and the filter see the same sequence.
            var all = files.ToList();
            // With the mode off nothing is dropped.
            if (!Active) return (all, false);
            var kept = all.Where(f => !DocumentBatches.IsBatch(f)).ToList();
            return (kept, kept.Count != all.Count);
        }

        static (ReadResult Read, string Content) ReadFile()
        {
            try
            {
                // Missing gives no content; an I/O or access error becomes Unreadable so Start can
                // report it differently.
                return File.Exists(FilePath) ? (ReadResult.Content, File.ReadAllText(FilePath)) : (ReadResult.Missing, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return (ReadResult.Unreadable, null);
            }
        }

        enum ReadResult { Missing, Unreadable, Content }

        // A resposta da janela. A definição é a que veio do ficheiro, nunca
        // o que a janela tivesse enviado.
        public static object Reply()
        {
            // Built from Current, so it reflects the cache while active and the disk otherwise.
            var settings = Current();
            return new
            {
                active = _active && settings != null,
                configured = settings != null,
                pasta = settings?.Folder,
                sempre = settings?.Always ?? false
            };
        }

        public static object SaveReply(Dictionary<string, object> message)
        {
            // Replacing existing settings needs the current password under the field "atual"; the
            // first save needs none.
            var settings = Current();
            if (settings != null) RequirePassword(settings, Json.GetString(message, "atual"));
            // Só entra na operação se a mensagem o pedir.
            Save(Json.GetString(message, "pasta"), Json.GetBool(message, "sempre"),
                Json.GetString(message, "palavraPasse"), settings?.Printers);
            if (Json.GetBool(message, "entrar")) Active = true;
            return Reply();
        }

        public static object ExitReply(Dictionary<string, object> message)
        {
            // With no settings at all, the mode is left without a password.
            var settings = Current();
            if (settings != null) RequirePassword(settings, Json.GetString(message, "palavraPasse"));
            Active = false;
            return Reply();
        }

        public static object DocumentsReply()
        {
            // Listing needs the mode on and valid settings.
            var settings = Current();
            if (!_active || settings == null) throw new InvalidOperationException(Texts.OperatorNotActive);
            var documents = Documents(settings.Folder);
            // Each listed path is recorded; every entry in the list is a dictionary built by
            // Documents.
            foreach (Dictionary<string, object> document in documents) Counters.OperatorDocuments.Add((string)document["path"]);
            return new { documentos = documents };
        }

        // A pasta continua a ser a única saída: um caminho fornecido pela
        // página não pode ler nada fora dela.
        public static object DocumentReply(Dictionary<string, object> message)
        {
            // The mode must be on before any document is read.
            var settings = Current();
            if (!_active || settings == null) throw new InvalidOperationException(Texts.OperatorNotActive);
            var path = ExternalPaths.Full(Json.GetString(message, "caminho"));
            // The file's own directory must be the configured folder, so files in subfolders are
            // refused as well as paths outside it.
            if (path == null || !IsTix(path)
                || !ExternalPaths.Same(Path.GetDirectoryName(path), settings.Folder))
                throw new InvalidOperationException(Texts.OperatorDocumentNotInFolder);
            // The path is recorded only after it passes the folder check and its information has
            // been read.
            var info = DocumentFiles.ReadInfo(path);
            Counters.OperatorDocuments.Add(path);
            return info;
        }
    }

    /// <summary>
    /// Salt and Hash hold base64 text; a null Printers means no chosen list, so virtual printers
    /// are blocked by name and port.
    /// </summary>
    public sealed record OperatorSettings(string Folder, bool Always, string Salt, string Hash, IReadOnlyList<string>? Printers);

    /// <summary>
    /// Problem is null when start-up found usable settings or no file was needed.
    /// </summary>
    public sealed record OperatorStart(bool Active, string? Problem);
}
