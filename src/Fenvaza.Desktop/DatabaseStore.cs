using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// Registos que governam as bases de dados a partir do editor: as operações de leitura já
    /// autorizadas e as palavras-passe que o utilizador optou por recordar, nesta máquina. O ficheiro
    /// está junto com os dados do utilizador.
    /// <para>
    /// A palavra-passe guardada nunca aparece em claro: fica cifrada com o DPAPI da conta.
    /// </para>
    /// </summary>
    public sealed class DatabaseStore
    {
        /// <summary>Default: the editor's authorised operations live in bases-dados.json</summary>
        public static DatabaseStore Default { get; } = new DatabaseStore(Path.Combine(DesktopSettings.UserFolder, "bases-dados.json"));

        /// <summary>The web panel's own register: an operation authorised in one panel
        /// is not authorised in the other.</summary>
        public static DatabaseStore Web { get; } = new DatabaseStore(Path.Combine(DesktopSettings.UserFolder, "ligacoes-web.json"));

        private readonly string _file;
        /// <summary>
        /// The register file is read lazily on first use, not here. Session passwords live only in
        /// this instance's memory and are never written to the file.
        /// </summary>
        public DatabaseStore(string file) { _file = file; _lock = new(); _session = new(StringComparer.Ordinal); }

        /// <summary>The most authorised operations and remembered passwords kept.</summary>
        public const int MaxAuthorized = 2000, MaxPasswords = 500;

        private readonly object _lock;
        private readonly Dictionary<string, DatabaseSources.Secret> _session;
        private List<string>? _authorized;
        private Dictionary<string, string>? _passwords;

        /// <summary>
        /// Every public member takes _lock and calls Load first, so the file is read at most once
        /// per instance and the lists are never seen half-loaded.
        /// </summary>
        public bool IsAuthorized(string commandKey) { lock (_lock) { Load(); return _authorized!.Contains(commandKey); } }
        public void Authorize(string commandKey)
        {
            lock (_lock)
            {
                Load();
                // Most recent first: a repeated key moves to the front instead of appearing twice.
                // With 2000 keys stored, a new one makes 2001 and the last one, the least recently
                // authorised, is dropped.
                _authorized!.Remove(commandKey);
                _authorized.Insert(0, commandKey);
                if (_authorized.Count > MaxAuthorized) { _authorized.RemoveRange(MaxAuthorized, _authorized.Count - MaxAuthorized); }
                Save();
            }
        }

        /// <summary>The password for a connection already used: this session first, then the remembered one.</summary>
        public DatabaseSources.Secret? Password(string connectionKey)
        {
            lock (_lock)
            {
                // The session copy wins over the stored one, so a password used with save off
                // keeps working until the program closes.
                if (_session.TryGetValue(connectionKey, out DatabaseSources.Secret? session)) { return session; }
                Load();
                // A stored entry that fails to decrypt, such as one written under another account
                // or machine, reads as no password rather than an error.
                return _passwords!.TryGetValue(connectionKey, out string? saved) ? Unprotect(saved) : null;
            }
        }
        /// <summary>
        /// This decrypts to check, so an entry this account cannot open does not count as saved.
        /// </summary>
        public bool HasSavedPassword(string connectionKey) { lock (_lock) { Load(); return _passwords!.TryGetValue(connectionKey, out string? saved) && Unprotect(saved) is not null; } }

        /// <summary>
        /// Remembers a password for the session and, optionally, for this machine. Not saving it
        /// forgets the stored one but keeps the one just used for the rest of the session.
        /// </summary>
        public void Remember(string connectionKey, DatabaseSources.Secret secret, bool save)
        {
            lock (_lock)
            {
                _session[connectionKey] = secret;
                Load();
                if (save)
                {
                    // Never more than 500: replacing the same connection is not a new one, and only a
                    // password for a new connection displaces the oldest. Copied, so the new one goes
                    // last: a slot freed by a removal would take it first.
                    _passwords!.Remove(connectionKey);
                    _passwords = _passwords.Skip(_passwords.Count >= MaxPasswords ? 1 : 0).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    _passwords[connectionKey] = Protect(secret);
                }
                else if (!_passwords!.Remove(connectionKey))
                {
                    // Nothing was stored for this key, so the file is not rewritten.
                    return;
                }
                Save();
            }
        }

        /// Entropy of the DPAPI protection of the stored passwords.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fenvaza.BasesDados.1");

        /// <summary>The secret, encrypted with the DPAPI of the current user.</summary>
        private static string Protect(DatabaseSources.Secret secret) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(new
            {
                chave = secret.Key,
                valor = secret.Value
            })), Entropy, DataProtectionScope.CurrentUser));

        /// <summary>Null for an entry that does not work for this account or this machine.</summary>
        private static DatabaseSources.Secret? Unprotect(string text)
        {
            try
            {
                Dictionary<string, object?> message = Json.ParseObject(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), Entropy, DataProtectionScope.CurrentUser)));
                string? key = Json.GetString(message, "chave"), value = Json.GetString(message, "valor");
                // An empty key or a missing value makes the entry unusable, the same as a
                // decryption failure.
                return key is { Length: > 0 } && value is not null ? new DatabaseSources.Secret(key, value) : null;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or InvalidOperationException)
            {
                return null;
            }
        }

        private void Load()
        {
            // The authorised list doubles as the loaded flag. Both collections are created
            // together, even when the file is missing or broken.
            if (_authorized is not null) { return; }
            _authorized = new();
            _passwords = new(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(_file)) { return; }
                Dictionary<string, object?> message = Json.ParseObject(File.ReadAllText(_file));
                // A string is also IEnumerable, so it is excluded. Entries that are not keys, and
                // duplicates, are dropped. At most 2000 are kept, the first ones in file order.
                if (message.TryGetValue("leituras", out object? entries) && entries is System.Collections.IEnumerable list and not string)
                {
                    foreach (object? entry in list) { if (entry is string key && IsKey(key) && !_authorized.Contains(key) && _authorized.Count < MaxAuthorized) { _authorized.Add(key); } }
                }
                if (message.TryGetValue("palavrasPasse", out object? saved) && saved is Dictionary<string, object?> map)
                {
                    foreach (KeyValuePair<string, object?> pair in map)
                    {
                        if (IsKey(pair.Key) && pair.Value is string text && text.Length <= 10000 && _passwords.Count < MaxPasswords) { _passwords[pair.Key] = text; }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // An unreadable or malformed file leaves both registers empty. The next Save
                // overwrites it with only what is added afterwards.
                _authorized.Clear();
                _passwords.Clear();
            }
        }

        /// <summary>
        /// Exactly 64 lowercase hexadecimal characters. A key with uppercase letters is rejected.
        /// </summary>
        private static bool IsKey(string key) => key.Length == 64 && key.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, Json.Serialize(new
                {
                    leituras = _authorized,
                    palavrasPasse = _passwords
                }), new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Without a register the next start asks again.
            }
        }
    }
}
