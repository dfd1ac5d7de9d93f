using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// Databases as data sources, through what the framework itself carries: SQL Server (SqlClient),
    /// ODBC - a data source name, a driver's connection string or an Access file - and OLE DB.
    /// A connection travels as its canonical text, which never holds the password: the password is
    /// a <see cref="Secret"/>, kept apart and added only when the connection opens.
    /// </summary>
    public static class DatabaseSources
    {
        /// <summary>The providers the page sends, as it names them.</summary>
        public const string SqlServer = "sqlserver", Odbc = "odbc", OleDb = "oledb";

        /// <summary>The driver of an Access file chosen in the form.</summary>
        public const string AccessDriver = "Microsoft Access Driver (*.mdb, *.accdb)";

        /// <summary>The longest connection text, the most @name questions and the longest answer.</summary>
        public const int MaxConnectionLength = 4000, MaxParameters = 20, MaxParameterValue = 1000;

        /// <summary>Seconds a command may run.</summary>
        public const int CommandTimeout = 30;

        /// <summary>A password, or a web source's header: the keyword or name that carries it, and the value.</summary>
        public sealed class Secret(string key, string value)
        {
            /// <summary>
            /// Key is the keyword or header name, which may appear in connection text and messages;
            /// Value must not.
            /// </summary>
            public string Key { get; } = key;
            public string Value { get; } = value;

            /// <summary>The value never shows.</summary>
            public override string ToString() => Key + "=***";
        }

        /// <summary>
        /// Text comes from Canonical and holds no password keyword; any password is carried by
        /// Secret.
        /// </summary>
        public sealed class Connection(string provider, string text, Secret? secret)
        {
            public string Provider { get; } = provider;
            public string Text { get; } = text;
            public Secret? Secret { get; } = secret;
        }

        public sealed record TableInfo(string? Schema, string Name, bool View);

        public sealed class TableName(string? schema, string name)
        {
            public string? Schema { get; } = schema;
            public string Name { get; } = name;
        }

        public sealed record DataSourceName(string Name, string Driver);

        /// <summary>Keywords that carry a password in the connection strings of the three providers.</summary>
        private static readonly string[] PasswordKeys = ["Password", "Pwd", "Jet OLEDB:Database Password"];

        /// <summary>Keywords that name the user.</summary>
        private static readonly string[] UserKeys = ["User ID", "UserID", "User Id", "UID", "User", "Username", "User Name"];

        public static bool IsProvider(string? provider) => provider is SqlServer or Odbc or OleDb;

        /// <summary>
        /// The connection as it is kept and keyed: the pairs in the order given, each value quoted only when
        /// it must be, and the password taken out into the secret.
        /// </summary>
        public static Connection Canonical(string? provider, string? connection)
        {
            if (!IsProvider(provider)) { throw new InvalidOperationException(Texts.DatabaseProviderUnknown); }
            if (string.IsNullOrWhiteSpace(connection)) { throw new InvalidOperationException(Texts.DatabaseConnectionMissing); }
            // The text is refused if it is longer than 4000 characters or holds a control
            // character other than tab.
            List<KeyValuePair<string, string>>? pairs = connection!.Length <= MaxConnectionLength && !connection.Any(c => c < ' ' && c != '\t') ? Pairs(connection) : null;
            if (pairs is null) { throw new InvalidOperationException(Texts.DatabaseConnectionInvalid); }
            // Several password keywords, such as Password and Pwd together, are refused rather
            // than picking one of them.
            List<KeyValuePair<string, string>> secrets = pairs.Where(p => PasswordKeys.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            if (secrets.Count > 1) { throw new InvalidOperationException(Texts.DatabaseConnectionInvalid); }
            // Pairs rejects repeated keys, so removing by key and value removes exactly the
            // password entry.
            pairs.RemoveAll(p => secrets.Contains(p));
            // A connection string holding nothing but a password is treated as missing.
            if (pairs.Count == 0) { throw new InvalidOperationException(Texts.DatabaseConnectionMissing); }
            // Join rewrites the pairs in one spelling, so "Server = x ; Pwd=y" is kept and keyed
            // as "Server=x".
            return new Connection(provider!, Join(provider!, pairs), secrets.Count == 0 ? null : new Secret(secrets[0].Key, secrets[0].Value));
        }

        /// <summary>
        /// The connection the form describes: a pasted connection string, or the server, the data source name
        /// or the Access file with the user. A password typed in the form wins over one in the pasted string.
        /// </summary>
        public static Connection FromForm(string? provider, string? connection, string? dsn, string? server, string? database,
            bool windowsAuth, string? user, string? password, string? file)
        {
            if (!IsProvider(provider)) { throw new InvalidOperationException(Texts.DatabaseProviderUnknown); }
            Connection result;
            if (!string.IsNullOrWhiteSpace(connection))
            {
                result = Canonical(provider, connection);
            }
            else
            {
                var pairs = new List<KeyValuePair<string, string>>();
                if (provider == SqlServer)
                {
                    if (string.IsNullOrWhiteSpace(server)) { throw new InvalidOperationException(Texts.DatabaseServerMissing); }
                    // Form values are trimmed; Join quotes any value holding ';', so a form field
                    // cannot add a keyword of its own.
                    pairs.Add(new("Data Source", server!.Trim()));
                    if (!string.IsNullOrWhiteSpace(database)) { pairs.Add(new("Initial Catalog", database!.Trim())); }
                    if (windowsAuth) { pairs.Add(new("Integrated Security", "True")); }
                    else if (string.IsNullOrWhiteSpace(user)) { throw new InvalidOperationException(Texts.DatabaseUserMissing); }
                    else { pairs.Add(new("User ID", user!.Trim())); }
                }
                else if (provider == Odbc && !string.IsNullOrWhiteSpace(file))
                {
                    pairs.Add(new("Driver", AccessDriver));
                    // The Access file must be a full path to an existing .mdb or .accdb file.
                    pairs.Add(new("DBQ", CheckAccessFile(file!)));
                }
                else if (provider == Odbc && !string.IsNullOrWhiteSpace(dsn))
                {
                    pairs.Add(new("DSN", dsn!.Trim()));
                    if (!string.IsNullOrWhiteSpace(user)) { pairs.Add(new("UID", user!.Trim())); }
                }
                else
                {
                    // OLE DB only takes a connection string.
                    throw new InvalidOperationException(Texts.DatabaseConnectionMissing);
                }
                // A form-built connection still goes through Canonical, so it is keyed and quoted
                // exactly like a pasted one.
                result = Canonical(provider, Join(provider!, pairs));
            }
            // A typed password is ignored only for a form-built SQL Server connection with Windows
            // authentication. A pasted string takes it even if the string asks for integrated
            // security.
            if (string.IsNullOrEmpty(password) || provider == SqlServer && windowsAuth && string.IsNullOrWhiteSpace(connection)) { return result; }
            // The keyword from the pasted string is kept; otherwise the provider's usual keyword
            // is used.
            return new Connection(result.Provider, result.Text, new Secret(result.Secret?.Key ?? PasswordKey(result.Provider, result.Text), password!));
        }

        /// <summary>The key a connection's saved password is kept under.</summary>
        public static string ConnectionKey(string provider, string text) => WebSources.Sha256(Json.Serialize(new object[] { "ligacao", provider, text }));

        /// <summary>The key a read is authorised under: the connection and the table or the query.</summary>
        public static string CommandKey(string provider, string text, TableName? table, string? query) =>
            WebSources.Sha256(Json.Serialize(new object?[] { "leitura", provider, text, table?.Schema, table?.Name, table is null ? query : null }));

        /// <summary>A connection that names a user, without Windows authentication, logs in with a password.</summary>
        public static bool NeedsPassword(string provider, string text)
        {
            // Text that does not parse gives no pairs, and so is treated as needing no password.
            List<KeyValuePair<string, string>> pairs = Pairs(text) ?? new();
            string? integrated = Value(pairs, "Integrated Security") ?? Value(pairs, "Trusted_Connection");
            // Integrated security switches the password requirement off, in any case and with
            // surrounding spaces.
            if (integrated is not null && integrated.Trim().ToLowerInvariant() is "true" or "yes" or "sspi") { return false; }
            return UserKeys.Any(k => !string.IsNullOrWhiteSpace(Value(pairs, k)));
        }

        /// <summary>
        /// Opens the connection with the secret added, runs the action and closes it. What fails comes out as
        /// an InvalidOperationException with a text for the user, never with the secret in it.
        /// </summary>
        public static T With<T>(string provider, string text, Secret? secret, Func<DbConnection, T> action)
        {
            if (!IsProvider(provider)) { throw new InvalidOperationException(Texts.DatabaseProviderUnknown); }
            string full = text;
            if (secret is not null)
            {
                // The canonical text holds no password keyword, so adding the secret cannot create
                // a repeated key.
                var pairs = Pairs(text) ?? throw new InvalidOperationException(Texts.DatabaseConnectionInvalid);
                pairs.Add(new(secret.Key, secret.Value));
                full = Join(provider, pairs);
            }
            DbConnection connection;
            try
            {
                // The provider constructors throw ArgumentException for a keyword or value they
                // reject; that becomes the invalid-connection text.
                connection = provider switch
                {
                    SqlServer => new SqlConnection(full),
                    Odbc => new OdbcConnection(full),
                    _ => new OleDbConnection(full)
                };
            }
            catch (ArgumentException)
            {
                throw new InvalidOperationException(Texts.DatabaseConnectionInvalid);
            }
            using (connection)
            {
                try
                {
                    // Open is inside the try, so a failed login and a DbException from the action
                    // both come out through Failure.
                    connection.Open();
                    return action(connection);
                }
                catch (DbException ex)
                {
                    // The message is built from the text without the secret, and the secret is
                    // cleaned out of the driver's message.
                    throw Failure(text, secret, ex);
                }
            }
        }

        /// <summary>The text for a failure of the database or its driver.</summary>
        private static InvalidOperationException Failure(string text, Secret? secret, DbException ex)
        {
            int bits = Environment.Is64BitProcess ? 64 : 32;
            List<KeyValuePair<string, string>> pairs = Pairs(text) ?? new();
            string? driver = Value(pairs, "Driver"), dsn = Value(pairs, "DSN"), file = Value(pairs, "DBQ");
            switch (ex)
            {
                // SqlClient reports a command timeout as number -2.
                case SqlException sql when sql.Number == -2:
                    return new InvalidOperationException(Texts.DatabaseTimeout);
                case OleDbException oledb when oledb.ErrorCode == unchecked((int)0x80040E31):
                    return new InvalidOperationException(Texts.DatabaseTimeout);
                case OdbcException odbc:
                    List<OdbcError> errors = odbc.Errors.Cast<OdbcError>().ToList();
                    // HYT00 and HYT01 are the ODBC timeout states.
                    if (errors.Any(e => e.SQLState is "HYT00" or "HYT01")) { return new InvalidOperationException(Texts.DatabaseTimeout); }
                    // A DSN's driver is looked up, so a missing-driver message can name it and an
                    // Access DSN is recognised.
                    string? dsnDriver = dsn is null ? null : DataSourceNames().FirstOrDefault(d => string.Equals(d.Name, dsn, StringComparison.OrdinalIgnoreCase))?.Driver;
                    bool access = file is not null || IsAccessDriver(driver ?? dsnDriver);
                    // The driver manager did not find the data source or could not load its driver (for
                    // this bitness); unixODBC says so for a driver name it cannot open as a library.
                    if (errors.Any(e => e.SQLState is "IM002" or "IM003" or "IM014" || e.Message.IndexOf("Can't open lib", StringComparison.Ordinal) >= 0))
                    {
                        // The most specific message is chosen first: Access, then the named
                        // driver, then the DSN's driver, then the DSN alone. If none applies, the
                        // generic text follows.
                        if (access) { return new InvalidOperationException(Texts.DatabaseAccessDriverMissing(bits)); }
                        if (driver is not null) { return new InvalidOperationException(Texts.DatabaseOdbcDriverMissing(driver, bits)); }
                        if (dsnDriver is not null) { return new InvalidOperationException(Texts.DatabaseOdbcDriverMissing(dsnDriver, bits)); }
                        if (dsn is not null) { return new InvalidOperationException(Texts.DatabaseOdbcDsnMissing(dsn, bits)); }
                    }
                    if (access)
                    {
                        string? name = file is null ? null : Path.GetFileName(file);
                        foreach (OdbcError error in errors)
                        {
                            // The Access driver's own numbers: not found or not a valid path, not a valid password,
                            // not a database it recognises, and already in use.
                            switch (error.NativeError)
                            {
                                case -1811 or -1044 or -1023: return new InvalidOperationException(Texts.DatabaseAccessFileMissing(file));
                                case -1905: return new InvalidOperationException(Texts.DatabaseAccessPassword);
                                case -1028 or -1206: return new InvalidOperationException(Texts.DatabaseAccessFormat(name));
                                case -1032: return new InvalidOperationException(Texts.DatabaseAccessInUse(name));
                            }
                        }
                    }
                    // An ODBC failure with no matching case falls through to the generic text.
                    break;
            }
            return new InvalidOperationException(Texts.DatabaseError(WebSources.Clean(ex.Message, secret is null ? [] : [(secret.Key, secret.Value)])));
        }

        private static bool IsAccessDriver(string? driver) => driver is not null && driver.IndexOf("Microsoft Access Driver", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The tables and views, from the provider's catalogue or, where it has none (Mono's ODBC), from
        /// INFORMATION_SCHEMA. System schemas are left out.
        /// </summary>
        public static List<TableInfo> Describe(DbConnection connection)
        {
            var result = new List<TableInfo>();
            DataTable? tables = null, views = null;
            try
            {
                // Some ODBC providers have no catalogue; the query of INFORMATION_SCHEMA below
                // takes their place.
                tables = connection.GetSchema("Tables");
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException)
            {
                // No catalogue: INFORMATION_SCHEMA below.
            }
            if (tables is not null)
            {
                try
                {
                    // Unlike the tables collection, a DbException is tolerated here too; the
                    // tables collected stay usable either way.
                    views = connection.GetSchema("Views");
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException or DbException)
                {
                    // Where the provider has no views collection, its tables collection holds them.
                }
                // SqlClient and OLE DB name the schema column TABLE_SCHEMA, while ODBC names it
                // TABLE_SCHEM; Cell takes whichever exists.
                foreach (DataRow row in tables.Rows) { Add(result, Cell(row, "TABLE_SCHEMA", "TABLE_SCHEM"), Cell(row, "TABLE_NAME"), Cell(row, "TABLE_TYPE")); }
                // Rows from the views collection have no type to trust, so they are added as
                // views.
                foreach (DataRow row in views?.Rows.Cast<DataRow>() ?? []) { Add(result, Cell(row, "TABLE_SCHEMA", "TABLE_SCHEM"), Cell(row, "TABLE_NAME"), "VIEW"); }
            }
            else
            {
                using DbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES";
                command.CommandTimeout = CommandTimeout;
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    Add(result, reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture),
                        Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture), Convert.ToString(reader.GetValue(2), CultureInfo.InvariantCulture));
                }
            }
            // Rows without a schema sort as an empty schema, that is, first.
            return result.OrderBy(t => t.Schema ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static readonly HashSet<string> SystemSchemas = new(StringComparer.OrdinalIgnoreCase)
        {
            "information_schema", "pg_catalog", "pg_toast", "sys", "mysql", "performance_schema"
        };

        private static void Add(List<TableInfo> tables, string? schema, string? name, string? type)
        {
            // An empty name, or a schema in SystemSchemas, leaves the row out.
            if (string.IsNullOrEmpty(name) || schema is not null && SystemSchemas.Contains(schema)) { return; }
            schema = string.IsNullOrEmpty(schema) ? null : schema;
            bool view;
            switch ((type ?? "").Trim().ToUpperInvariant())
            {
                // Linked and foreign tables are listed as tables. Any type not listed here is left
                // out.
                case "TABLE" or "BASE TABLE" or "LINK" or "FOREIGN": view = false; break;
                case "VIEW": view = true; break;
                default: return; // system tables, temporaries, synonyms
            }
            // When a name appears in both collections the first row is kept. The match is
            // case-sensitive.
            if (!tables.Any(t => t.Schema == schema && t.Name == name)) { tables.Add(new TableInfo(schema, name!, view)); }
        }

        private static string? Cell(DataRow row, params string[] columns)
        {
            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column)) { return row[column] is DBNull ? null : Convert.ToString(row[column], CultureInfo.InvariantCulture); }
            }
            return null;
        }

        /// <summary>The product's name, which decides the SQL dialect.</summary>
        private static string Product(DbConnection connection)
        {
            // SqlClient and the Jet or ACE OLE DB providers are named without asking; any other
            // connection is asked through its catalogue and then INFORMATION_SCHEMA.
            if (connection is SqlConnection) { return "Microsoft SQL Server"; }
            if (connection is OleDbConnection oledb && (oledb.Provider.IndexOf("Jet.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0
                || oledb.Provider.IndexOf("ACE.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0)) { return "Microsoft Access"; }
            try
            {
                DataTable info = connection.GetSchema(DbMetaDataCollectionNames.DataSourceInformation);
                if (info.Rows.Count > 0 && info.Rows[0][DbMetaDataColumnNames.DataSourceProductName] is string name && name.Length > 0) { return name; }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidOperationException)
            {
                // Mono's ODBC has no catalogue: the SQL standard's own view names the product.
            }
            try
            {
                using DbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT CHARACTER_VALUE FROM INFORMATION_SCHEMA.SQL_IMPLEMENTATION_INFO WHERE IMPLEMENTATION_INFO_NAME = 'DBMS NAME'";
                command.CommandTimeout = CommandTimeout;
                // An empty string is returned when neither source names the product.
                return command.ExecuteScalar() as string ?? "";
            }
            catch (DbException)
            {
                return "";
            }
        }

        /// <summary>
        /// A table or a read-only query, as a header row and then the values as text: at most
        /// <paramref name="maxRows"/> rows, header included, and <paramref name="maxColumns"/> columns.
        /// </summary>
        public static List<List<string>> Read(DbConnection connection, TableName? table, string? query, CultureInfo culture,
            int maxRows, int maxColumns, Dictionary<string, string> parameters)
        {
            SqlDialect dialect = SqlQueries.FromProduct(Product(connection));
            using DbCommand command = connection.CreateCommand();
            command.CommandTimeout = CommandTimeout;
            if (table is not null)
            {
                // Only a table or view the catalogue lists, under its own spelling.
                List<TableInfo> known = Describe(connection);
                // An exact match is tried first, then a match without case. A missing schema
                // matches any schema, and the first hit in sorted order wins. The sent name never
                // enters the SQL; only the catalogue's spelling does.
                TableInfo? found = known.FirstOrDefault(t => t.Name == table.Name && (table.Schema is null || t.Schema == table.Schema))
                    ?? known.FirstOrDefault(t => string.Equals(t.Name, table.Name, StringComparison.OrdinalIgnoreCase)
                        && (table.Schema is null || string.Equals(t.Schema, table.Schema, StringComparison.OrdinalIgnoreCase)));
                // For Access a name holding ']' is refused rather than quoted.
                if (found is null || dialect == SqlDialect.Access && (found.Name.Contains(']') || found.Schema?.Contains(']') == true))
                {
                    throw new InvalidOperationException(Texts.DatabaseTableInvalid(table.Schema is null ? table.Name : table.Schema + "." + table.Name));
                }
                command.CommandText = "SELECT * FROM " + (found.Schema is null ? "" : Quote(found.Schema, dialect) + ".") + Quote(found.Name, dialect);
            }
            else
            {
                // Queries that SqlQueries does not accept as a read-only select are refused before
                // anything runs.
                if (query is null || !SqlQueries.IsReadOnlySelect(query, dialect)) { throw new InvalidOperationException(Texts.DatabaseQueryNotSelect); }
                command.CommandText = Bind(command, query, dialect, parameters);
            }
            // The dialect's read-only session statement runs on the same connection before the
            // reader opens.
            if (SqlQueries.ReadOnlySessionStatement(dialect) is { } readOnly)
            {
                using DbCommand session = connection.CreateCommand();
                session.CommandText = readOnly;
                session.CommandTimeout = CommandTimeout;
                session.ExecuteNonQuery();
            }
            var rows = new List<List<string>>();
            long chars = 0;
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (reader.FieldCount == 0) { throw new InvalidOperationException(Texts.DatabaseNoResult); }
                // Extra columns are dropped. The header row counts toward maxRows, so 10002 gives
                // the header and 10001 data rows.
                int columns = Math.Min(reader.FieldCount, maxColumns);
                rows.Add(Enumerable.Range(0, columns).Select(i => reader.GetName(i) ?? "").ToList());
                while (rows.Count < maxRows && reader.Read())
                {
                    var row = new List<string>(columns);
                    for (int i = 0; i < columns; i++)
                    {
                        string text = Text(reader.GetValue(i), culture);
                        chars += text.Length;
                        row.Add(text);
                    }
                    // The total covers every cell read so far. It is checked after each row, so
                    // the row that passes the limit is built before the throw.
                    if (chars > XlsxReader.MaxCellChars) { throw new InvalidOperationException(Texts.DataSourceTooLarge); }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// The closing quote character is doubled inside the name, so a name cannot end the quoting
        /// early.
        /// </summary>
        private static string Quote(string name, SqlDialect dialect) => dialect switch
        {
            SqlDialect.TSql or SqlDialect.Access => "[" + name.Replace("]", "]]") + "]",
            SqlDialect.MySql => "`" + name.Replace("`", "``") + "`",
            _ => "\"" + name.Replace("\"", "\"\"") + "\""
        };

        /// <summary>A value as the page shows it: dates in the culture's short form, numbers in its notation.</summary>
        private static string Text(object? value, CultureInfo culture) => value switch
        {
            null or DBNull => "",
            string text => text,
            bool flag => flag ? Texts.ExcelTrue : Texts.ExcelFalse,
            DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "d" : "G", culture),
            byte[] bytes => Convert.ToBase64String(bytes),
            IFormattable formattable => formattable.ToString(null, culture),
            _ => value.ToString() ?? ""
        };

        /// <summary>
        /// Binds the query's @name questions to the answers. SQL Server takes them by name; ODBC and OLE DB
        /// take one ? per place, in order. Literals, quoted names and comments are skipped.
        /// </summary>
        private static string Bind(DbCommand command, string query, SqlDialect dialect, Dictionary<string, string> answers)
        {
            var places = new List<(int At, string Name)>();
            int n = query.Length;
            for (int i = 0; i < n;)
            {
                char c = query[i];
                // Brackets open a quoted name only in T-SQL, generic SQL and Access; elsewhere '['
                // is an ordinary character.
                char close = c switch { '\'' => '\'', '"' => '"', '`' => '`', '[' when dialect is SqlDialect.TSql or SqlDialect.Generic or SqlDialect.Access => ']', _ => '\0' };
                if (close != '\0')
                {
                    // Whether a backslash escapes the next character inside this literal is
                    // decided by SqlQueries for the dialect.
                    bool backslash = SqlQueries.BackslashEscapes(query, i, dialect);
                    int j = i + 1;
                    while (j < n)
                    {
                        // A doubled closing character stays inside the literal; a backslash escape
                        // skips the next character.
                        if (backslash && query[j] == '\\') { j += 2; }
                        else if (query[j] != close) { j++; }
                        else if (j + 1 < n && query[j + 1] == close) { j += 2; }
                        else { break; }
                    }
                    // An unterminated literal leaves j at the end, so the scan stops and nothing
                    // after it is bound.
                    i = j + 1;
                }
                else if (c == '-' && i + 1 < n && query[i + 1] == '-' || c == '#' && dialect == SqlDialect.MySql)
                {
                    while (i < n && query[i] is not ('\n' or '\r')) { i++; }
                }
                else if (c == '/' && i + 1 < n && query[i + 1] == '*')
                {
                    // The comment ends where SqlQueries, which accepted the query, ends it.
                    if (!SqlQueries.BlockComment(query, ref i, nested: dialect is SqlDialect.TSql or SqlDialect.Postgres, rejectOpener: false)) { i = n; }
                }
                else if (c == '$' && dialect == SqlDialect.Postgres && (i == 0 || !(char.IsLetterOrDigit(query[i - 1]) || query[i - 1] == '_'))
                    && query.IndexOf('$', i + 1) is int tagEnd and > 0
                    && query.Substring(i + 1, tagEnd - i - 1).All(ch => ch == '_' || char.IsLetterOrDigit(ch)))
                {
                    string tag = query.Substring(i, tagEnd - i + 1);
                    int end = query.IndexOf(tag, tagEnd + 1, StringComparison.Ordinal);
                    // An unterminated dollar quote skips the rest of the query.
                    i = end < 0 ? n : end + tag.Length;
                }
                else if (c == '@' && i + 1 < n && (char.IsLetter(query[i + 1]) || query[i + 1] == '_')
                    && (i == 0 || !(char.IsLetterOrDigit(query[i - 1]) || query[i - 1] is '_' or '@' or '$')))
                {
                    int j = i + 1;
                    while (j < n && (char.IsLetterOrDigit(query[j]) || query[j] == '_')) { j++; }
                    places.Add((i, query.Substring(i + 1, j - i - 1)));
                    i = j;
                }
                else
                {
                    i++;
                }
            }
            // The limit of twenty counts distinct names without case, so @a used twice counts
            // once.
            List<string> names = places.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count > MaxParameters) { throw new InvalidOperationException(Texts.DatabaseTooManyParameters(MaxParameters)); }
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                // A missing answer yields the default pair, whose null value means the name is
                // unanswered.
                string? value = answers.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
                if (value is null) { throw new InvalidOperationException(Texts.DatabaseParameterMissing(name)); }
                if (value.Length > MaxParameterValue) { throw new InvalidOperationException(Texts.DatabaseParameterTooLong(name)); }
                values[name] = value;
            }
            if (command is SqlCommand)
            {
                // SqlClient binds by name, so each name is added once and the query text stays as
                // it is.
                foreach (string name in names) { command.Parameters.Add(new SqlParameter("@" + name, SqlDbType.NVarChar, MaxParameterValue) { Value = values[name] }); }
                return query;
            }
            var text = new StringBuilder();
            int from = 0;
            foreach ((int at, string name) in places)
            {
                // Every occurrence becomes its own '?' with its own parameter, so "a=@x or b=@x"
                // becomes "a=? or b=?" with two parameters, p0 and p1.
                text.Append(query, from, at - from).Append('?');
                // The next copy resumes after the '@' and the name.
                from = at + 1 + name.Length;
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "p" + command.Parameters.Count.ToString(CultureInfo.InvariantCulture);
                parameter.DbType = DbType.String;
                parameter.Value = values[name];
                command.Parameters.Add(parameter);
            }
            return text.Append(query, from, n - from).ToString();
        }

        /// <summary>The ODBC data sources for this process's bitness, with their drivers.</summary>
        public static List<DataSourceName> DataSourceNames() =>
            Enumerate(SQLDataSourcesW).Select(e => new DataSourceName(e.Name, e.Detail)).ToList();

        /// <summary>The ODBC drivers installed for this process's bitness.</summary>
        public static List<string> OdbcDrivers() => Enumerate(SQLDriversW).Select(e => e.Name).ToList();

        /// <summary>The OLE DB providers registered on this computer.</summary>
        public static List<string> OleDbProviders()
        {
            try
            {
                DataTable elements = new OleDbEnumerator().GetElements();
                return elements.Rows.Cast<DataRow>()
                    .Where(r => Convert.ToInt32(r["SOURCES_TYPE"], CultureInfo.InvariantCulture) == 1)
                    .Select(r => Convert.ToString(r["SOURCES_NAME"], CultureInfo.InvariantCulture) ?? "")
                    .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (ex is OleDbException or InvalidOperationException or NotImplementedException or PlatformNotSupportedException or COMException)
            {
                // Without OLE DB here (as under Mono) the list is empty.
                return new List<string>();
            }
        }

        /// <summary>The path of an Access file, full and existing.</summary>
        public static string CheckAccessFile(string path)
        {
            // A null path is treated as empty and fails the checks below.
            string text = path?.Trim() ?? "";
            string extension;
            try { extension = Path.GetExtension(text).ToLowerInvariant(); }
            catch (ArgumentException) { throw new InvalidOperationException(Texts.DatabaseAccessFileInvalid); }
            // A full path: a drive with its root folder, a network share or a rooted path on this system;
            // never one relative to a drive's current folder, nor a device path.
            bool full = text.Length > 2 && Path.IsPathRooted(text)
                && !(text[1] == ':' && text[2] is not ('\\' or '/'))
                && !(text[0] is '\\' && text[1] is not '\\')
                && !text.StartsWith(@"\\.", StringComparison.Ordinal) && !text.StartsWith(@"\\?", StringComparison.Ordinal);
            if (!full || extension is not (".mdb" or ".accdb")) { throw new InvalidOperationException(Texts.DatabaseAccessFileInvalid); }
            try
            {
                string resolved = Path.GetFullPath(text);
                // The resolved full path is returned, not the text as given.
                return File.Exists(resolved) ? resolved : throw new InvalidOperationException(Texts.DatabaseAccessFileMissing(text));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
            {
                throw new InvalidOperationException(Texts.DatabaseAccessFileInvalid);
            }
        }

        /// <summary>The keyword a password typed in the form is sent under.</summary>
        private static string PasswordKey(string provider, string text)
        {
            // For OLE DB the keyword depends on the provider: Jet and ACE use their database
            // password keyword, and any other provider uses Password.
            if (provider == SqlServer) { return "Password"; }
            if (provider == Odbc) { return "PWD"; }
            string oledb = Value(Pairs(text) ?? new(), "Provider") ?? "";
            return oledb.IndexOf("Jet.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0 || oledb.IndexOf("ACE.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Jet OLEDB:Database Password" : "Password";
        }

        private static string? Value(List<KeyValuePair<string, string>> pairs, string key) =>
            pairs.Where(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();

        /// <summary>
        /// The keyword=value pairs, in order. A value may be quoted with {}, "" or '' (the closing character
        /// doubled inside). Null when the text does not parse or names a keyword twice.
        /// </summary>
        private static List<KeyValuePair<string, string>>? Pairs(string text)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            int n = text.Length, i = 0;
            while (i < n)
            {
                // Whitespace and empty segments between pairs are skipped, so ";;a=b;" parses as a
                // single pair.
                if (char.IsWhiteSpace(text[i]) || text[i] == ';') { i++; continue; }
                int equals = text.IndexOf('=', i);
                if (equals < 0) { return null; }
                string key = text.Substring(i, equals - i).Trim();
                // A key cannot be empty or hold ';', so "a;b=c" fails to parse.
                if (key.Length == 0 || key.IndexOf(';') >= 0) { return null; }
                i = equals + 1;
                // Only spaces and tabs are skipped before a value; a quote character then opens a
                // quoted value.
                while (i < n && text[i] is ' ' or '\t') { i++; }
                string value;
                if (i < n && text[i] is '{' or '"' or '\'')
                {
                    // Braces close with '}', and quotes with the same quote. A doubled closer
                    // stands for one character, so {a}}b} reads as a}b.
                    char close = text[i] == '{' ? '}' : text[i];
                    var quoted = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= n) { return null; }
                        if (text[i] == close)
                        {
                            if (i + 1 < n && text[i + 1] == close) { i++; }
                            else { break; }
                        }
                        quoted.Append(text[i]);
                    }
                    value = quoted.ToString();
                    // After a quoted value only whitespace may come before the next ';'.
                    for (i++; i < n && text[i] != ';'; i++)
                    {
                        if (!char.IsWhiteSpace(text[i])) { return null; }
                    }
                }
                else
                {
                    int end = text.IndexOf(';', i);
                    if (end < 0) { end = n; }
                    // An unquoted value is trimmed and may hold '=', as in "x=a=b".
                    value = text.Substring(i, end - i).Trim();
                    i = end;
                }
                // A keyword repeated in any case makes the whole text invalid.
                if (pairs.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))) { return null; }
                pairs.Add(new(key, value));
            }
            return pairs;
        }

        /// <summary>
        /// The pairs as one connection string, a value quoted in the provider's way only when it must be: for ODBC,
        /// in braces when it holds one of the characters its grammar reserves.
        /// </summary>
        private static string Join(string provider, IEnumerable<KeyValuePair<string, string>> pairs) =>
            string.Join(";", pairs.Select(p =>
            {
                string value = p.Value;
                // An empty value is always plain, because && binds tighter than ||. Any other
                // value is plain only without edge spaces or reserved characters.
                bool plain = value.Length == 0 || value.Trim() == value
                    && value.IndexOfAny(provider == Odbc ? ['[', ']', '{', '}', '(', ')', ',', ';', '?', '*', '=', '!', '@', '"', '\''] : [';', '"', '\'']) < 0;
                // The quoting mirrors what Pairs reads: braces with '}' doubled for ODBC, and
                // double quotes with '"' doubled for the other providers.
                return p.Key + "=" + (plain ? value : provider == Odbc ? "{" + value.Replace("}", "}}") + "}" : "\"" + value.Replace("\"", "\"\"") + "\"");
            }));

        // The ODBC driver manager's own lists: odbc32.dll on Windows (unixODBC elsewhere).
        private delegate short Lister(IntPtr environment, ushort direction, StringBuilder name, short nameMax, out short nameLength,
            StringBuilder detail, short detailMax, out short detailLength);

        private static List<(string Name, string Detail)> Enumerate(Lister list)
        {
            var result = new List<(string Name, string Detail)>();
            try
            {
                // Type 1 is the ODBC environment handle; a return of 0 or 1 means success, with or
                // without information.
                if (SQLAllocHandle(1, IntPtr.Zero, out IntPtr environment) is not (0 or 1)) { return result; }
                try
                {
                    SQLSetEnvAttr(environment, 200, (IntPtr)3, 0); // ODBC 3
                    var name = new StringBuilder(1024);
                    var detail = new StringBuilder(4096);
                    // ODBC direction 2 fetches the first entry and 1 the next; the list ends on
                    // any return other than 0 or 1. A name too long for the buffer comes back cut,
                    // with a return of 1.
                    for (ushort direction = 2; list(environment, direction, name, (short)name.Capacity, out _, detail, (short)detail.Capacity, out _) is 0 or 1; direction = 1)
                    {
                        if (name.Length > 0) { result.Add((name.ToString(), detail.ToString())); }
                    }
                }
                finally
                {
                    // The environment handle is freed even when listing throws.
                    SQLFreeHandle(1, environment);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // No ODBC driver manager here: nothing to list.
            }
            return result.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        [DllImport("odbc32.dll")]
        private static extern short SQLAllocHandle(short type, IntPtr input, out IntPtr output);

        [DllImport("odbc32.dll")]
        private static extern short SQLSetEnvAttr(IntPtr environment, int attribute, IntPtr value, int length);

        [DllImport("odbc32.dll")]
        private static extern short SQLFreeHandle(short type, IntPtr handle);

        [DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
        private static extern short SQLDataSourcesW(IntPtr environment, ushort direction, StringBuilder name, short nameMax, out short nameLength,
            StringBuilder driver, short driverMax, out short driverLength);

        [DllImport("odbc32.dll", CharSet = CharSet.Unicode)]
        private static extern short SQLDriversW(IntPtr environment, ushort direction, StringBuilder name, short nameMax, out short nameLength,
            StringBuilder attributes, short attributesMax, out short attributesLength);
    }
}
