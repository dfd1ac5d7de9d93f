/*
 * Turns the editor database panel's messages, dictionaries read from JSON, into calls on
 * DatabaseSources and a DatabaseStore, and returns anonymous objects for the reply. The store is
 * shared across requests: Connect puts a working password into it, and Read takes its password
 * only from it. Read requires an earlier authorisation of the exact operation unless the user
 * chose it just now. In that case the authorisation is recorded only once the read has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Fenvaza.Desktop
{
    /// <summary>Requests of the editor's database panel.</summary>
    public static class DatabaseRequests
    {
        /// <summary>
        /// An empty string counts as absent, so callers see either null or a non-empty value.
        /// </summary>
        private static string? Text(Dictionary<string, object?> message, string key) => Json.GetString(message, key) is { Length: > 0 } text ? text : null;

        /// The answers sent with an operation (the parameters of its "?"), by name: at most twenty,
        /// each with a key of at most 64 characters.
        public static Dictionary<string, string> Answers(Dictionary<string, object?> message)
        {
            // Keys ignore case, so "Nome" and "nome" land in one entry and the later one wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (message.TryGetValue("parametros", out object? raw) && raw is Dictionary<string, object?> map)
            {
                // The cap is applied before filtering. An entry with a non-string value or a bad
                // key still uses up one of the MaxParameters places.
                foreach (var entry in map.Take(DatabaseSources.MaxParameters))
                {
                    // Non-string values such as numbers or null are dropped, and so are empty keys
                    // and keys longer than 64 characters.
                    if (entry.Value is string text && entry.Key.Length is > 0 and <= 64) { result[entry.Key] = text; }
                }
            }
            return result;
        }

        /// Data source names, drivers and providers for the source tab.
        public static object Info(Dictionary<string, object?> message, DatabaseStore store)
        {
            // This stays false for an unrecognised provider, an empty connection, or a connection
            // that Canonical rejects.
            bool stored = false;
            string? provider = Json.GetString(message, "provider");
            if (DatabaseSources.IsProvider(provider))
            {
                string? connection = Text(message, "connection");
                if (connection is not null)
                {
                    try
                    {
                        // The key is built from the canonical connection text, the same way Read
                        // builds its key.
                        stored = store.HasSavedPassword(DatabaseSources.ConnectionKey(provider!, DatabaseSources.Canonical(provider!, connection).Text));
                    }
                    catch (InvalidOperationException) { // a broken connection has no saved password
                    }
                }
            }
            // The panel also gets the process bitness alongside the names, drivers and providers
            // it lists.
            return new
            {
                names = DatabaseSources.DataSourceNames().Select(d => new { name = d.Name, driver = d.Driver }).ToList(),
                drivers = DatabaseSources.OdbcDrivers(),
                providers = DatabaseSources.OleDbProviders(),
                stored,
                bits = Environment.Is64BitProcess ? 64 : 32
            };
        }

        /// <summary>The browse dialog for an Access file - .mdb or .accdb - checked before it is returned.</summary>
        public static object ChooseAccessFile(System.Windows.Window owner, string? near)
        {
            var dialog = new OpenFileDialog
            {
                Title = Texts.DatabaseAccessFileTitle,
                Filter = Texts.DatabaseAccessFileFilter,
                Multiselect = false,
                CheckFileExists = true
            };
            try
            {
                // The dialog starts in the folder of the trimmed hint when that folder exists; a
                // hint that is not a path is ignored.
                string? folder = string.IsNullOrWhiteSpace(near) ? null : System.IO.Path.GetDirectoryName(near.Trim());
                if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder)) { dialog.InitialDirectory = folder; }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException) { // the dialog opens at its default folder
            }
            // Cancelling is a normal answer with a null file, not an error.
            if (dialog.ShowDialog(owner) != true) { return new { file = (string?)null }; }
            // The chosen file is passed through CheckAccessFile, and its result is what the editor
            // receives.
            return new { file = DatabaseSources.CheckAccessFile(dialog.FileName) };
        }

        /// <summary>Connects with the form's details and lists the tables and views.</summary>
        public static object Connect(Dictionary<string, object?> message, DatabaseStore store)
        {
            DatabaseSources.Connection connection = DatabaseSources.FromForm(
                Json.GetString(message, "provider"), Json.GetString(message, "connection"), Json.GetString(message, "dsn"),
                Json.GetString(message, "server"), Json.GetString(message, "database"), Json.GetBool(message, "windowsAuth"),
                Json.GetString(message, "user"), Json.GetString(message, "password"), Json.GetString(message, "file"));
            string key = DatabaseSources.ConnectionKey(connection.Provider, connection.Text);
            // A password typed in the form takes precedence over one from this session or one
            // saved on this machine.
            DatabaseSources.Secret? secret = connection.Secret ?? store.Password(key);
            // This fails before any connection is tried, and the code lets the editor ask for a
            // password.
            if (secret is null && DatabaseSources.NeedsPassword(connection.Provider, connection.Text)) { throw new RequestException(Texts.DatabaseNeedsPassword, "origemSemPalavraPasse"); }
            // If connecting or describing throws, the line below never runs, so a wrong password
            // is never remembered.
            List<DatabaseSources.TableInfo> tables = DatabaseSources.With(connection.Provider, connection.Text, secret, DatabaseSources.Describe);
            // A password that reached the catalogue is kept for the session, and for this machine when asked.
            if (secret is not null) { store.Remember(key, secret, Json.GetBool(message, "savePassword")); }
            return new
            {
                location = connection.Text,
                tables = tables.Select(t => new { schema = t.Schema, name = t.Name, view = t.View }).ToList(),
                hasPassword = store.HasSavedPassword(key)
            };
        }

        /// <summary>Reads a table or a query; one the user did not choose now must have been authorised before.</summary>
        public static object Read(Dictionary<string, object?> message, DatabaseStore store, CultureInfo culture)
        {
            // A table takes precedence: when a table object is present, any query in the message
            // is ignored.
            DatabaseSources.Connection location = DatabaseSources.Canonical(Json.GetString(message, "provider"), Json.GetString(message, "connection"));
            DatabaseSources.TableName? table = null;
            if (message.TryGetValue("table", out object? raw) && raw is Dictionary<string, object?> item)
            {
                table = new DatabaseSources.TableName(Text(item, "schema"), Json.GetString(item, "name") ?? "");
            }
            string? query = table is null ? Json.GetString(message, "query") : null;
            // A message with neither a table nor a query is refused.
            if (table is null && query is null) { throw new InvalidOperationException(Texts.DatabaseTableInvalid("")); }

            bool chosen = Json.GetBool(message, "escolhido");
            // The key is built from the provider, the location, the table and the query.
            string commandKey = DatabaseSources.CommandKey(location.Provider, location.Text, table, query);
            // An operation not picked by the user now must already be in the store's authorised
            // list.
            if (!chosen && !store.IsAuthorized(commandKey)) { throw new RequestException(Texts.DatabaseNotAuthorized, DataSources.NotAuthorizedCode); }
            // Unlike Connect, a password is never taken from the message here; only the session or
            // saved one is used.
            DatabaseSources.Secret? secret = store.Password(DatabaseSources.ConnectionKey(location.Provider, location.Text));
            if (secret is null && DatabaseSources.NeedsPassword(location.Provider, location.Text)) { throw new RequestException(Texts.DatabaseNeedsPassword, "origemSemPalavraPasse"); }
            var parameters = Answers(message);
            List<List<string>> rows = DatabaseSources.With(location.Provider, location.Text, secret, c =>
                DatabaseSources.Read(c, table, query, culture, DataSources.MaxRows, DataSources.MaxColumns, parameters));
            // Authorised only after the read succeeded.
            if (chosen) { store.Authorize(commandKey); }
            // cancelled is always false on this path; a failure throws instead of returning.
            return new
            {
                cancelled = false,
                source = new { kind = "database", database = location.Provider, location = location.Text, table = table is null ? null : new { schema = table.Schema, name = table.Name }, query, rows }
            };
        }
    }
}
