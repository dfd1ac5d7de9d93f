/*
 * Keeps the executable updated from a signed manifest. The Check overloads walk the update
 * locations in order and read the manifest and its signature from each source. Verify checks the
 * RSA signature and the fields, and when the version is newer the executable is downloaded to a
 * partial file while being hashed. That file is then re-checked on disk and compared by
 * Authenticode with the running executable before the staged copy, manifest and signature are
 * written to the staging folder. Failed downloads are kept in a small record that sets how long to
 * wait before retrying. At startup Apply re-verifies the staged copy through Staged, moves the
 * current executable aside and moves the new one into place; Rollback reverses this, and
 * MarkBlocked and Blocked hold back a version that failed to be applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenvaza.Desktop
{
    /// <summary>As atualizações por manifesto assinado e executável verificado: a
    /// procura nas fontes, a verificação, a cópia pronta, a troca do executável,
    /// o desfazer e o bloqueio de uma versão que não arrancou.</summary>
    public static class Updates
    {
        public const string ManifestName = "fenvaza-atualizacao.json";
        public const string SignatureName = "fenvaza-atualizacao.json.sig";
        /// <summary>
        /// Caps on what is read into memory: the manifest and the signature are bounded before
        /// parsing, and the declared executable size may be at most 256 MiB (268435456 bytes).
        /// </summary>
        public const int MaxManifestBytes = 64 * 1024;
        public const int MaxSignatureBytes = 8 * 1024;
        public const long MaxExeBytes = 256L * 1024 * 1024;
        public const int MaxNotesLength = 4000;
        private const string StagedExeName = "Fenvaza.exe";
        private const string PartialName = "Fenvaza.exe.parcial";
        private const string OldExeName = "Fenvaza.antigo.exe";
        public const string TestFolder = "teste";

        public static readonly TimeSpan BlockedFor = TimeSpan.FromDays(3);
        /// <summary>
        /// The name must start with a letter or digit and may contain only letters, digits, dots,
        /// underscores and hyphens, up to 100 characters before ".exe". Because it has no path
        /// separator or drive colon, Path.Combine keeps it inside the source folder.
        /// </summary>
        private static readonly Regex FileName = new Regex("^[A-Za-z0-9][A-Za-z0-9._-]{0,99}\\.exe$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Only lowercase hex is accepted, which matches what Hex produces, so hashes can be
        /// compared as plain strings.
        /// </summary>
        private static readonly Regex Sha256Hex = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Check reads both delegates through Value at the moment it needs them. The defaults are
        /// Authenticode.Inspect and Installer.CurrentExe.
        /// </summary>
        internal static readonly OverridableValue<Func<string, AuthenticodeInfo>> SignatureReader =
            new OverridableValue<Func<string, AuthenticodeInfo>>(Authenticode.Inspect);
        internal static readonly OverridableValue<Func<string>> RunningExe =
            new OverridableValue<Func<string>>(() => Installer.CurrentExe);
        /// <summary>
        /// The wait after the latest failed download of a version grows with the failure count: 4
        /// hours after the first failure, 8 after the second, and 24 after the third and every
        /// later one, because FailureWait clamps the index to the last entry.
        /// </summary>
        public static readonly TimeSpan[] FailureWaits =
        {
            TimeSpan.FromHours(4), TimeSpan.FromHours(8), TimeSpan.FromHours(24)
        };

        /// <summary>Caminho do ficheiro que regista as descargas falhadas.</summary>
        internal static string FailuresFile(string staging)
        {
            // The record sits inside the staging folder, so Clear removes it along with the staged
            // copy.
            return Path.Combine(staging, "falhas.txt");
        }

        /// <summary>As chaves públicas do texto: cada bloco RSAKeyValue, sem os que
        /// trazem partes privadas.</summary>
        public static List<string> PublicKeys(string xml)
        {
            var keys = new List<string>();
            var from = 0;
            while (true)
            {
                // Finds each closing tag, then searches backward for the nearest opening tag. The
                // test open >= from skips a closing tag whose nearest opener belongs to an earlier
                // block, so "<RSAKeyValue>a</RSAKeyValue></RSAKeyValue>" yields one key.
                int close = xml.IndexOf("</RSAKeyValue>", from, StringComparison.Ordinal);
                if (close < 0) break;
                int open = xml.LastIndexOf("<RSAKeyValue>", close, StringComparison.Ordinal);
                if (open >= from)
                {
                    var key = xml.Substring(open, close + "</RSAKeyValue>".Length - open);
                    // Uma chave pública nunca traz estes campos.
                    if (!key.Contains("<D>") && !key.Contains("<P>")) keys.Add(key);
                }
                // Continues the search after this closing tag, whether or not the block was kept.
                from = close + "</RSAKeyValue>".Length;
            }
            return keys;
        }

        /// <summary>Verifica a assinatura e o conteúdo do manifesto; lança
        /// UpdateException quando algo não confere.</summary>
        public static UpdateManifest Verify(byte[] manifest, string signatureBase64,
            string publicKeyXml, DateTime? nowUtc = null, bool checkExpiry = true)
        {
            byte[] signature;
            // Trim lets whitespace or a line break around the Base64 text pass.
            try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
            catch (FormatException) { throw new UpdateException("assinatura ilegível"); }
            var keys = PublicKeys(publicKeyXml);
            if (keys.Count == 0) throw new UpdateException("assinatura inválida (sem chave pública)");
            string keyProblem = null;
            bool signed = false;
            // Keys are tried in order, and the first one that verifies the SHA-256 PKCS#1 v1.5
            // signature ends the loop. If any key threw while loading or verifying, the last such
            // message is reported instead of "assinatura errada".
            foreach (var key in keys)
            {
                try
                {
                    // PersistKeyInCsp set to false keeps the imported key from being saved in a
                    // key container.
                    using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                    {
                        rsa.FromXmlString(key);
                        if (rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1)) { signed = true; break; }
                    }
                }
                catch (CryptographicException ex) { keyProblem = ex.Message; }
            }
            if (!signed)
                throw new UpdateException(keyProblem == null
                    ? "assinatura errada"
                    : "assinatura inválida (" + keyProblem + ")");

            Dictionary<string, object> data;
            try
            {
                // The strict UTF8Encoding throws DecoderFallbackException, an ArgumentException,
                // on malformed bytes, so invalid UTF-8 is reported as "manifesto ilegível".
                data = Json.ParseObject(new UTF8Encoding(false, true).GetString(manifest));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new UpdateException("manifesto ilegível");
            }

            Version version;
            if (!Version.TryParse(Json.GetString(data, "versao") ?? "", out version) ||
                version.Build < 0 || version.Revision >= 0)
                throw new UpdateException("versão inválida");
            var file = Json.GetString(data, "ficheiro") ?? "";
            if (!FileName.IsMatch(file))
                throw new UpdateException("nome do executável inválido");
            var sha = Json.GetString(data, "sha256") ?? "";
            if (!Sha256Hex.IsMatch(sha))
                throw new UpdateException("SHA-256 inválido");
            long size;
            try
            {
                // Only a JSON number is accepted. Strings and booleans are excluded before
                // Convert, which would otherwise turn "123" or true into a number. A missing field
                // or a failed conversion gives -1, which the range check below rejects.
                size = data.TryGetValue("tamanho", out var sizeValue) && sizeValue != null && !(sizeValue is string) && !(sizeValue is bool)
                    ? Convert.ToInt64(sizeValue, CultureInfo.InvariantCulture) : -1;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                size = -1;
            }
            if (size <= 0 || size > MaxExeBytes) throw new UpdateException("tamanho inválido");
            var notes = Json.GetString(data, "notas") ?? "";
            // Notes that are too long are cut to 4000 characters rather than rejected.
            if (notes.Length > MaxNotesLength) notes = notes.Substring(0, MaxNotesLength);
            if (data.TryGetValue("expira", out var expires) && expires != null)
            {
                // The expiry field is optional. If present, it must be a string in the form
                // yyyy-MM-dd, read as UTC midnight.
                if (!(expires is string text) || !DateTime.TryParseExact(text, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiry))
                    throw new UpdateException("validade inválida");
                // The manifest stays valid through the whole expiry day in UTC and is rejected
                // from midnight at the start of the next day. Staged passes checkExpiry false, so
                // an already-downloaded copy survives expiry.
                if (checkExpiry && (nowUtc ?? DateTime.UtcNow) >= expiry.Date.AddDays(1))
                    throw new UpdateException("manifesto expirado em " + text);
            }
            return new UpdateManifest(version, file, sha, size, notes);
        }

        /// <summary>Procura nas localizações da pasta de atualizações e limpa a cópia
        /// pronta quando não há nada a fazer.</summary>
        public static UpdateResult Check(string share, Version current, string publicKeyXml,
            string staging, Version skip = null, UpdateSearch search = null)
        {
            // Retire empties the staging folder only when the answer is UpToDate.
            return Retire(CheckLocations(share, current, publicKeyXml, staging, skip, search), staging);
        }

        private static UpdateResult CheckLocations(string share, Version current, string publicKeyXml,
            string staging, Version skip, UpdateSearch search)
        {
            var locations = UpdateSources.Locations(share);
            if (locations.Count == 0)
                return new UpdateResult(UpdateStatus.Unavailable, null, "sem pasta de atualizações");
            // Each location becomes a factory, so a source is opened only when every earlier one
            // gave no definitive answer, and a failure to open it is caught for that location
            // alone.
            return CheckInOrder(
                locations.Select<string, Func<IUpdateSource>>(location => () => UpdateSources.From(location)),
                current, publicKeyXml, staging, skip, search);
        }

        private static UpdateResult Retire(UpdateResult result, string staging)
        {
            // Once the newest published version is not newer than the current one (or is blocked),
            // a staged copy, a partial file and the failure record are no longer needed.
            if (result.Status == UpdateStatus.UpToDate && Directory.Exists(staging)) Clear(staging);
            return result;
        }

        /// <summary>As localizações do canal de teste (a subpasta "teste" de cada
        /// fonte), separadas por "|", ou null se não houver nenhuma.</summary>
        public static string TestLocations(string share)
        {
            // GitHub locations get no test channel. Other URLs get "teste/" appended after exactly
            // one slash, so ".../upd" becomes ".../upd/teste/". Folder paths get a "teste"
            // subfolder.
            var tests = UpdateSources.Locations(share)
                .Where(l => !l.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
                .Select(l => !l.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                             !l.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(l, TestFolder)
                    : (l.EndsWith("/", StringComparison.Ordinal) ? l : l + "/") + TestFolder + "/")
                .ToArray();
            // The entries are joined with "|", so the result can be passed back as a share string,
            // as CheckChannels does.
            return tests.Length != 0 ? string.Join("|", tests) : null;
        }

        /// <summary>Procura no canal principal e, se pedido, também no de teste,
        /// que só vence com uma versão mais nova do que a do principal.</summary>
        public static UpdateResult CheckChannels(string share, bool testChannel, Version current,
            string publicKeyXml, string staging, Version skip = null, UpdateSearch search = null)
        {
            var main = CheckLocations(share, current, publicKeyXml, staging, skip, search);
            string test = testChannel ? TestLocations(share) : null;
            if (test == null) return Retire(main, staging);
            // The test channel must beat the version the main channel just staged, or the current
            // version when main is not Ready. Both searches use the same staging folder, so a
            // Ready test result replaces the main channel's staged copy.
            var baseline = main.Status == UpdateStatus.Ready && main.Manifest != null
                ? main.Manifest.Version : current;
            var testResult = CheckLocations(test, baseline, publicKeyXml, staging, skip, search);
            if (testResult.Status == UpdateStatus.Ready) return testResult;
            // When test is not Ready, main is reported unless main failed (Unavailable or Invalid)
            // and test answered UpToDate; in that case the test answer is reported.
            var result = main.Status == UpdateStatus.UpToDate || main.Status == UpdateStatus.Ready ||
                         testResult.Status != UpdateStatus.UpToDate ? main : testResult;
            // Staging is cleared only when both channels are up to date. A main Ready with a test
            // UpToDate keeps the staged copy.
            return main.Status == UpdateStatus.UpToDate && testResult.Status == UpdateStatus.UpToDate
                ? Retire(result, staging) : result;
        }

        /// <summary>Percorre as fontes por ordem até uma dar resposta definitiva;
        /// senão devolve a primeira inválida ou a última falha.</summary>
        public static UpdateResult CheckInOrder(IEnumerable<Func<IUpdateSource>> sources, Version current,
            string publicKeyXml, string staging, Version skip = null, UpdateSearch search = null)
        {
            UpdateResult firstInvalid = null;
            // This result is returned when the sequence of sources is empty.
            var last = new UpdateResult(UpdateStatus.Unavailable, null, "sem pasta de atualizações");
            foreach (var open in sources)
            {
                IUpdateSource source;
                // A source that cannot be opened counts as Unavailable, and the search moves on to
                // the next one.
                try { source = open(); }
                catch (Exception ex) when (UpdateSources.IsSourceProblem(ex))
                {
                    last = new UpdateResult(UpdateStatus.Unavailable, null, ex.Message);
                    continue;
                }
                try { last = Check(source, current, publicKeyXml, staging, skip, search); }
                finally { (source as IDisposable)?.Dispose(); }
                // UpToDate and Ready are definitive answers, so later sources are never opened.
                if (last.Status == UpdateStatus.UpToDate || last.Status == UpdateStatus.Ready) return last;
                if (last.Status == UpdateStatus.Invalid && firstInvalid == null) firstInvalid = last;
            }
            // The first Invalid result wins over any later Unavailable. For example, results
            // Invalid then Unavailable report Invalid.
            return firstInvalid ?? last;
        }

        /// <summary>Verifica o manifesto da fonte e, sendo a versão nova, descarrega o
        /// executável para a pasta de trabalho e confere-o antes de o dar como pronto.</summary>
        public static UpdateResult Check(IUpdateSource source, Version current, string publicKeyXml,
            string staging, Version skip = null, UpdateSearch search = null)
        {
            // Normalizing makes "1.2" compare as 1.2.0; otherwise Version(1,2) counts as older
            // than a manifest's 1.2.0, and an equal release would be downloaded again.
            current = Normalize(current);
            byte[] manifest;
            string signature;
            try
            {
                var bytes = source.Read(ManifestName, MaxManifestBytes);
                // The signature is read only when the manifest exists. A missing file is
                // Unavailable, not Invalid.
                var signatureBytes = bytes == null ? null : source.Read(SignatureName, MaxSignatureBytes);
                if (bytes == null || signatureBytes == null)
                    return new UpdateResult(UpdateStatus.Unavailable, null, "sem manifesto");
                manifest = bytes;
                // The signature file is Base64 text, so an ASCII decode is enough.
                signature = Encoding.ASCII.GetString(signatureBytes);
            }
            catch (Exception ex) when (UpdateSources.IsSourceProblem(ex))
            {
                return new UpdateResult(UpdateStatus.Unavailable, null, ex.Message);
            }
            UpdateManifest manifestResult;
            try
            {
                // The caller's clock from search, if given, decides expiry; otherwise Verify uses
                // the current UTC time.
                manifestResult = Verify(manifest, signature, publicKeyXml, search?.NowUtc);
            }
            catch (UpdateException ex)
            {
                return new UpdateResult(UpdateStatus.Invalid, null, ex.Message);
            }
            // An equal version counts as up to date.
            if (manifestResult.Version <= current)
                return new UpdateResult(UpdateStatus.UpToDate, manifestResult, null);
            // A blocked version is also reported as UpToDate, so Retire clears the staging folder
            // for it too.
            if (skip != null && manifestResult.Version == Normalize(skip))
                return new UpdateResult(UpdateStatus.UpToDate, manifestResult,
                    "versão bloqueada neste computador");
            // Outro arranque pode já ter deixado a cópia pronta: volta a verificá-la e,
            // não restando dúvida, confia-se nela.
            var staged = Staged(staging, current, publicKeyXml);
            if (staged != null && staged.Version == manifestResult.Version)
                return new UpdateResult(UpdateStatus.Ready, staged, null);
            var now = search?.NowUtc ?? DateTime.UtcNow;
            // Automatic checks respect the retry wait. A manual search skips it, but its failures
            // are still counted.
            if (search?.Manual != true)
            {
                var waiting = FailureWait(staging, manifestResult.Version, now);
                if (waiting != null)
                    return new UpdateResult(UpdateStatus.Unavailable, null,
                        string.Format(
                            "a descarga da versão {0} falhou; nova tentativa depois das {1:HH:mm}",
                            manifestResult.Version.ToString(3), waiting.Value.ToLocalTime()));
            }
            var work = Path.Combine(staging, PartialName);
            FileStream held = null;
            try
            {
                Directory.CreateDirectory(staging);
                // Removes any partial file left by an interrupted earlier download.
                TryDelete(work);
                string problem;
                // FileShare.None keeps other processes from opening the partial file while it is
                // written.
                using (var intake = new FileStream(work, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var input = source.Open(manifestResult.File))
                    problem = CopyVerified(input, intake, manifestResult);
                if (problem == null)
                {
                    // Aberto só para leitura: o que se verifica é o que fica no disco.
                    held = new FileStream(work, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Delete);
                    // Re-reading through the read-only handle checks the bytes as stored on disk,
                    // not the bytes that were streamed.
                    problem = VerifyHeld(held, work, manifestResult);
                    if (problem == null)
                        problem = Authenticode.Problem(SignatureReader.Value(work), SignatureReader.Value(RunningExe.Value()));
                }
                if (problem != null)
                {
                    // Every rejection counts toward the retry wait for this version.
                    RecordFailure(staging, manifestResult.Version, now);
                    return new UpdateResult(UpdateStatus.Invalid, null, problem);
                }
                // The old staged files are removed first, so the move below does not meet an
                // existing file and no older manifest or signature can pair with the new
                // executable.
                foreach (var name in new[] { StagedExeName, ManifestName, SignatureName })
                    TryDelete(Path.Combine(staging, name));
                // The file is renamed while held is still open, which its FileShare.Delete
                // permits, so the verified content cannot be swapped before the move.
                File.Move(work, Path.Combine(staging, StagedExeName));
                held?.Dispose(); held = null;
                // The manifest and signature are stored beside the executable so Staged can prove
                // the copy again at startup.
                File.WriteAllBytes(Path.Combine(staging, ManifestName), manifest);
                File.WriteAllText(Path.Combine(staging, SignatureName), signature, Encoding.ASCII);
                // A final proof reads everything back from disk. Clear also deletes the failure
                // record, so the count written next starts again at 1.
                if (Staged(staging, current, publicKeyXml) == null)
                {
                    Clear(staging);
                    RecordFailure(staging, manifestResult.Version, now);
                    return new UpdateResult(UpdateStatus.Invalid, null, "a cópia pronta não confere");
                }
                // A successful stage resets the retry wait.
                ClearFailures(staging);
                return new UpdateResult(UpdateStatus.Ready, manifestResult, null);
            }
            catch (Exception ex) when (UpdateSources.IsSourceProblem(ex))
            {
                RecordFailure(staging, manifestResult.Version, now);
                return new UpdateResult(UpdateStatus.Unavailable, null, ex.Message);
            }
            finally
            {
                // Always runs. After a successful move the partial path no longer exists, so
                // TryDelete does nothing.
                held?.Dispose(); TryDelete(work);
            }
        }

        /// <summary>O registo de descargas falhadas: a versão, o número de falhas e o
        /// instante da última; null se não existir ou for ilegível.</summary>
        private static (Version Version, int Count, DateTime When)? ReadFailure(string staging)
        {
            try
            {
                var path = FailuresFile(staging);
                if (!File.Exists(path)) return null;
                // The record has the form "version<TAB>count<TAB>timestamp", as RecordFailure
                // writes it, and is read with a 1024-byte cap. NumberStyles.None rejects signs and
                // spaces in the count.
                var parts = BoundedFile.ReadAllText(path, 1024, FileShare.Read).Trim().Split('\t');
                if (parts.Length == 3 && Version.TryParse(parts[0], out var version) &&
                    int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var count) &&
                    DateTime.TryParse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
                    return (version, count, when.ToUniversalTime());
            }
            catch (Exception ex) when (IsFileProblem(ex) || ex is InvalidOperationException) { }
            return null;
        }

        /// <summary>Até quando esperar antes de voltar a descarregar esta versão, ou null.</summary>
        private static DateTime? FailureWait(string staging, Version version, DateTime nowUtc)
        {
            var failure = ReadFailure(staging);
            if (failure == null || failure.Value.Version != version || failure.Value.Count < 1) return null;
            // With count 2 and the last failure at 10:00 UTC, the index is min(2,3)-1=1, so the
            // wait is 8 hours and lasts until 18:00. A count of 5 uses index 2, a 24-hour wait.
            var hold = failure.Value.When + FailureWaits[Math.Min(failure.Value.Count,
                FailureWaits.Length) - 1];
            // A now earlier than the recorded failure, as happens when the clock has moved back,
            // imposes no wait.
            return nowUtc < hold && nowUtc >= failure.Value.When ? hold : null;
        }

        /// <summary>Conta mais uma descarga falhada desta versão; outra versão
        /// recomeça em 1.</summary>
        private static void RecordFailure(string staging, Version version, DateTime nowUtc)
        {
            var count = 1;
            var failure = ReadFailure(staging);
            // A failure of a different version replaces the record, and its count starts at 1.
            if (failure != null && failure.Value.Version == version) count = failure.Value.Count + 1;
            try
            {
                Directory.CreateDirectory(staging);
                // The timestamp is in round-trip "o" format so ReadFailure can parse it back with
                // RoundtripKind. A failure to write is ignored.
                File.WriteAllText(FailuresFile(staging), string.Format(CultureInfo.InvariantCulture,
                    "{0}\t{1}\t{2}", version, count, nowUtc.ToString("o", CultureInfo.InvariantCulture)), Encoding.ASCII);
            }
            catch (Exception ex) when (IsFileProblem(ex)) { }
        }

        private static void ClearFailures(string staging)
        {
            TryDelete(FailuresFile(staging));
        }

        /// <summary>O que a cópia na pasta é, ou null. Confirmadas as TRÊS provas —
        /// assinatura válida do manifesto, o executável com os bytes que o manifesto
        /// promete e com a versão que ele anuncia.</summary>
        public static UpdateManifest Staged(string staging, Version current, string publicKeyXml)
        {
            current = Normalize(current);
            try
            {
                var exe = Path.Combine(staging, StagedExeName);
                var man = Path.Combine(staging, ManifestName);
                var sig = Path.Combine(staging, SignatureName);
                // The executable, manifest and signature must all be present; otherwise there is
                // no staged copy.
                if (!File.Exists(exe) || !File.Exists(man) || !File.Exists(sig)) return null;
                UpdateManifest manifest;
                try
                {
                    // Both files are read under their caps, and expiry is not checked, so a copy
                    // downloaded before expiry stays usable.
                    manifest = Verify(ReadLimited(man, MaxManifestBytes), Encoding.ASCII.GetString(ReadLimited(sig, MaxSignatureBytes)), publicKeyXml, null, false);
                }
                catch (UpdateException) { return null; }
                // A copy no newer than the running version is not offered.
                if (manifest.Version <= current) return null;
                using (var stream = File.OpenRead(exe))
                {
                    // The length is checked first, so a file of the wrong size is rejected without
                    // hashing it.
                    if (stream.Length != manifest.Size || Hash(stream) != manifest.Sha256) return null;
                }
                var version = ExeVersion(exe);
                // The executable's FileVersion, cut to three parts, must equal the version the
                // manifest announces.
                return version != null && version == manifest.Version ? manifest : null;
            }
            catch (UpdateException) { return null; }
            catch (Exception ex) when (IsFileProblem(ex)) { return null; }
        }

        /// <summary>Ao arrancar: se há cópia válida e mais nova, substitui o executável e
        /// devolve o manifesto. A cópia antiga fica junto, com nome "Fenvaza.antigo*.exe".</summary>
        public static UpdateManifest Apply(string staging, string targetExe, Version current,
            string publicKeyXml, string blockedFile = null)
        {
            // Staged runs all three proofs. Any failure, including a copy no newer than the
            // current version, leads to clearing the staging folder.
            var manifest = Staged(staging, current, publicKeyXml);
            if (manifest == null)
            {
                if (Directory.Exists(staging)) Clear(staging);
                return null;
            }
            var backup = OldExe(targetExe);
            TryDelete(backup);
            // If the fixed backup name cannot be freed, for example because that file is in use, a
            // name made unique by ticks is used; CleanupOld's pattern matches both.
            if (File.Exists(backup))
                backup = Path.Combine(Path.GetDirectoryName(targetExe),
                    string.Format(CultureInfo.InvariantCulture, "Fenvaza.antigo-{0}.exe", DateTime.UtcNow.Ticks));
            var moved = false;
            FileStream kept = null;
            try
            {
                // O ficheiro fica aberto só para leitura enquanto se confere e se troca.
                kept = new FileStream(Path.Combine(staging, StagedExeName),
                    FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // Hashing again through a handle that allows no writers ties the checked bytes to
                // the file that is moved, since the file could change after Staged read it.
                if (kept.Length != manifest.Size || Hash(kept) != manifest.Sha256)
                {
                    kept.Dispose(); kept = null;
                    Clear(staging);
                    return null;
                }
                // moved records that the current executable was really set aside, so the recovery
                // path restores it only in that case.
                if (File.Exists(targetExe)) { File.Move(targetExe, backup); moved = true; }
                // This move is allowed while kept is open because the handle shares Delete.
                File.Move(Path.Combine(staging, StagedExeName), targetExe);
                kept.Dispose(); kept = null;
            }
            catch (Exception ex) when (IsFileProblem(ex))
            {
                kept?.Dispose();
                Log.Error("atualizacao", "Não foi possível trocar o executável pela versão "
                    + manifest.Version.ToString(3) + ": " + ex.Message);
                // If the old executable was moved aside and nothing took its place, it is moved
                // back.
                try { if (moved && !File.Exists(targetExe)) File.Move(backup, targetExe); }
                catch (Exception re) when (IsFileProblem(re)) { Log.Error("atualizacao", "Não foi possível repor o executável: " + re.Message); }
                // With a blocked file, the version is held back for BlockedFor and the staging
                // folder is emptied. Without one, the staged copy stays for another attempt at the
                // next start.
                if (blockedFile != null)
                {
                    MarkBlocked(blockedFile, manifest.Version, DateTime.UtcNow);
                    Clear(staging);
                }
                return null;
            }
            finally { kept?.Dispose(); }
            Clear(staging);
            return manifest;
        }

        /// <summary>Repõe o executável anterior, se existir.</summary>
        public static bool Rollback(string targetExe)
        {
            string backup = OldExe(targetExe);
            if (!File.Exists(backup)) return false;
            // Whatever is in place is moved aside under a ticks-unique name that CleanupOld's
            // pattern also matches.
            string displaced = Path.Combine(Path.GetDirectoryName(targetExe),
                string.Format(CultureInfo.InvariantCulture, "Fenvaza.antigo-{0}.exe",
                    DateTime.UtcNow.Ticks));
            bool moved = false;
            try
            {
                if (File.Exists(targetExe)) { File.Move(targetExe, displaced); moved = true; }
                File.Move(backup, targetExe);
                return true;
            }
            catch (Exception ex) when (IsFileProblem(ex))
            {
                // If the current executable was moved aside but the backup could not take its
                // place, the displaced file is put back, so the program keeps an executable.
                try { if (moved && !File.Exists(targetExe)) File.Move(displaced, targetExe); }
                catch (Exception restoreErr) when (IsFileProblem(restoreErr)) { }
                return false;
            }
        }

        /// <summary>Onde fica o registo da versão bloqueada deste utilizador.</summary>
        public static string BlockedFile
        {
            get { return Path.Combine(DesktopSettings.UserFolder, "atualizacao-bloqueada.txt"); }
        }

        /// <summary>Regista a versão que não arrancou.</summary>
        public static void MarkBlocked(string file, Version version, DateTime utcNow)
        {
            try
            {
                // Two lines are written: the normalized version and the time in round-trip form;
                // Blocked reads them back. A failure to write is ignored.
                File.WriteAllText(file, string.Format(CultureInfo.InvariantCulture,
                    "{0}\n{1}\n", Normalize(version), utcNow.ToString("o", CultureInfo.InvariantCulture)), Encoding.ASCII);
            }
            catch (Exception ex) when (IsFileProblem(ex)) { }
        }

        /// <summary>A versão que ainda está presa, ou null. Ignorada fora da janela, com o
        /// relógio a andar para trás ou num ficheiro ilegível.</summary>
        public static Version Blocked(string file, DateTime utcNow)
        {
            try
            {
                // Files larger than 1024 bytes and files with fewer than two lines are ignored.
                if (!File.Exists(file) || new FileInfo(file).Length > 1024) return null;
                var lines = File.ReadAllLines(file);
                if (lines.Length < 2) return null;
                Version version;
                DateTime when;
                if (!Version.TryParse(lines[0].Trim(), out version) ||
                    !DateTime.TryParse(lines[1].Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out when))
                    return null;
                // If the version was marked at time T, a check at T plus 2 days 23 hours still
                // returns it, while T plus 3 days, or any time before T, returns null.
                var age = utcNow - when.ToUniversalTime();
                return age >= TimeSpan.Zero && age < BlockedFor ? Normalize(version) : null;
            }
            catch (Exception ex) when (IsFileProblem(ex)) { return null; }
        }

        // ---- Pastas e executável a usar ----

        public static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }

        public static string StagingFolder
        {
            get { return Path.Combine(DesktopSettings.UserFolder, "atualizacao"); }
        }

        /// <summary>A chave pública embutida no executável.</summary>
        public static string PublicKey
        {
            get { return Embedded.ReadText("chave-atualizacao.xml"); }
        }

        public static bool CanUpdateThisCopy { get { return true; } }

        /// <summary>Os argumentos do processo seguinte: as opções do atual (com o valor,
        /// quando o pedem), sem "--after-update" nem "--update-blocked", e por fim
        /// "--after-update" com o PID deste processo.</summary>
        public static List<string> RestartArgs(IList<string> args, int pid)
        {
            var result = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i];
                // Only options beginning with "--" are carried over; positional arguments are
                // dropped.
                if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    bool takesValue = SingleInstance.TakesValue(arg);
                    if (!CliOptions.Is(arg, CliOptions.AfterUpdate) && !CliOptions.Is(arg, CliOptions.UpdateBlocked))
                    {
                        result.Add(arg);
                        if (takesValue && i + 1 < args.Count) result.Add(args[i + 1]);
                    }
                    // The value is skipped even when its option is dropped, so "--after-update 99"
                    // leaves both out. If "--x" takes a value,
                    // ["--x","v","file","--after-update","99"] becomes
                    // ["--x","v","--after-update",pid].
                    if (takesValue) i++;
                }
            }
            result.Add(CliOptions.AfterUpdate);
            result.Add(pid.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        public static string OldExe(string targetExe)
        {
            return Path.Combine(Path.GetDirectoryName(targetExe), OldExeName);
        }

        /// <summary>Apaga as cópias do executável deixadas por atualizações anteriores.</summary>
        public static void CleanupOld(string targetExe)
        {
            try
            {
                // The pattern matches the fixed backup name and the ticks-named copies. A copy
                // that cannot be deleted, for example because it is in use, is left for a later
                // run.
                foreach (var path in Directory.GetFiles(Path.GetDirectoryName(targetExe), "Fenvaza.antigo*.exe"))
                    TryDelete(path);
            }
            catch (Exception ex) when (IsFileProblem(ex)) { }
        }

        private static string CopyVerified(Stream input, Stream output, UpdateManifest manifest)
        {
            using (var hash = SHA256.Create())
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // Copying stops as soon as the byte count passes the declared size, so an
                    // oversized file is not read to the end.
                    if (total > manifest.Size) return "executável maior do que o manifesto";
                    hash.TransformBlock(buffer, 0, read, null, 0);
                    output.Write(buffer, 0, read);
                }
                // Closing the hash with an empty final block makes hash.Hash available.
                hash.TransformFinalBlock(buffer, 0, 0);
                output.Flush();
                // A shorter stream is caught here, after the loop ends.
                if (total != manifest.Size) return "tamanho diferente do manifesto";
                return Hex(hash.Hash) != manifest.Sha256 ? "SHA-256 diferente do manifesto" : null;
            }
        }

        /// <summary>Confere o ficheiro já escrito: tamanho, SHA-256 e versão do
        /// executável têm de ser os que o manifesto descreve.</summary>
        private static string VerifyHeld(FileStream held, string path, UpdateManifest manifest)
        {
            if (held.Length != manifest.Size) return "tamanho diferente do manifesto";
            // Rewinds the handle before hashing, since the length check leaves its position
            // unchanged but ReadAll semantics need the start.
            held.Position = 0;
            if (Hash(held) != manifest.Sha256) return "SHA-256 diferente do manifesto";
            // The version is read from the file's metadata by path, not through the held handle.
            if (ExeVersion(path) != manifest.Version) return "versão do executável diferente da do manifesto";
            return null;
        }

        private static Version ExeVersion(string path)
        {
            Version v;
            // A missing FileVersion becomes "", which fails to parse, so the result is null and
            // never equals a manifest version.
            return Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? "", out v)
                ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : null;
        }

        private static string Hash(Stream stream)
        {
            using (var hash = SHA256.Create()) return Hex(hash.ComputeHash(stream));
        }

        private static string Hex(byte[] bytes)
        {
            // Gives lowercase hex without dashes, the same form that Sha256Hex demands of the
            // manifest.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] ReadLimited(string path, int max)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > max)
                    throw new IOException(Path.GetFileName(path) + " é demasiado grande.");
                var buffer = new byte[stream.Length];
                int pos = 0, n;
                while (pos < buffer.Length && (n = stream.Read(buffer, pos, buffer.Length - pos)) > 0) pos += n;
                return pos == buffer.Length ? buffer : buffer.Take(pos).ToArray();
            }
        }

        private static void Clear(string staging)
        {
            // Removes only the files this class creates in the staging folder, including the
            // failure record; any other files and the folder itself stay.
            foreach (var name in new[] { StagedExeName, PartialName, ManifestName, SignatureName,
                Path.GetFileName(FailuresFile(staging)) })
                TryDelete(Path.Combine(staging, name));
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (IsFileProblem(ex)) { }
        }

        /// <summary>Os problemas do sistema de ficheiros e do seu acesso, que a
        /// atualização trata sem parar o programa.</summary>
        private static bool IsFileProblem(Exception ex)
        {
            // ArgumentException and NotSupportedException cover malformed paths, so a bad path is
            // handled like a missing file.
            return ex is IOException || ex is UnauthorizedAccessException ||
                   ex is ArgumentException || ex is NotSupportedException ||
                   ex is System.Security.SecurityException;
        }
    }
}
