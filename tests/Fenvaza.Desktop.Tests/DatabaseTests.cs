/*
 * Tests the database jobs: connecting, listing tables, reading a table or a parameterised SELECT,
 * and refusing writes. The first part runs against a live PostgreSQL server through its ODBC
 * driver; the rules after it need no server. Server tests use DatabaseFact, which skips them when
 * FENVAZA_PG_PORT is unset, and the constructor rebuilds the artigos table, a view and a writing
 * function so every run starts from the same rows. Requests are message dictionaries with provider
 * odbc, and replies go through a JSON round trip so assertions see plain dictionaries and lists. A
 * DatabaseStore file in each test's temporary folder holds authorisations and passwords.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>A test that needs the PostgreSQL server .ci/run starts (FENVAZA_PG_*); skipped without it.</summary>
public sealed class DatabaseFactAttribute : FactAttribute
{
    public DatabaseFactAttribute()
    {
        // An unset or empty port marks the test as skipped with this reason instead of letting it
        // fail when no server is running.
        if (Environment.GetEnvironmentVariable("FENVAZA_PG_PORT") is not { Length: > 0 }) { Skip = "Sem servidor PostgreSQL (FENVAZA_PG_*): corra .ci/run."; }
    }
}

/// <summary>The database jobs through DatabaseRequests, over PostgreSQL's ODBC driver.</summary>
public sealed class DatabaseTests : IDisposable
{
    private static string Env(string name) => Environment.GetEnvironmentVariable("FENVAZA_PG_" + name) ?? "";
    /// <summary>
    /// The password is left out of this base string; each test appends Pwd or passes it separately,
    /// depending on what it checks.
    /// </summary>
    private static string Connection => $"Driver={{PostgreSQL Unicode}};Server={Env("HOST")};Port={Env("PORT")};Database={Env("DATABASE")};Uid={Env("USER")}";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenvaza-bd-" + Guid.NewGuid().ToString("N"));
    private readonly DatabaseStore _store;

    public DatabaseTests()
    {
        Directory.CreateDirectory(_folder);
        _store = new DatabaseStore(Path.Combine(_folder, "bases-dados.json"));
        // Without a port the server setup below is skipped, so constructing the class needs no
        // server.
        if (Env("PORT").Length == 0) { return; }
        using var connection = new OdbcConnection(Connection + ";Pwd=" + Env("PASSWORD"));
        connection.Open();
        using var command = connection.CreateCommand();
        // Drops in dependency order, the view before its table, then recreates everything: codigo
        // 2 has a NULL date and price 12.5, so it is the only row the price > 10 view shows. grava
        // inserts a row, which lets a test reach a write through a plain SELECT.
        command.CommandText = "DROP VIEW IF EXISTS artigos_caros; DROP TABLE IF EXISTS artigos; DROP FUNCTION IF EXISTS grava();"
            + "CREATE TABLE artigos (codigo int, nome text, preco numeric(8,2), desde date);"
            + "INSERT INTO artigos VALUES (1, 'Caneta', 1.5, '2024-03-01'), (2, 'Agrafador', 12.5, NULL);"
            + "CREATE VIEW artigos_caros AS SELECT * FROM artigos WHERE preco > 10;"
            + "CREATE FUNCTION grava() RETURNS int LANGUAGE sql AS 'INSERT INTO artigos VALUES (9, ''x'', 0) RETURNING 1';";
        command.ExecuteNonQuery();
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private static Dictionary<string, object?> Message(params (string Key, object? Value)[] entries)
    {
        var message = new Dictionary<string, object?> { ["provider"] = "odbc" };
        foreach (var (key, value) in entries) { message[key] = value; }
        return message;
    }

    /// <summary>
    /// Serialising and parsing again turns anonymous reply objects into dictionaries of JSON
    /// values, so fields can be read by key.
    /// </summary>
    private static Dictionary<string, object> Reply(object reply) => Json.ParseObject(Json.Serialize(reply));

    /// <summary>
    /// Takes source.rows from a read reply; each row, the header included, becomes a list of
    /// strings.
    /// </summary>
    private static List<List<string>> Rows(object reply) =>
        ((IEnumerable)((Dictionary<string, object>)Reply(reply)["source"])["rows"]).Cast<IEnumerable>().Select(r => r.Cast<string>().ToList()).ToList();

    /// <summary>
    /// Connects with the password passed separately and returns the location from the reply, which
    /// later reads use as their connection.
    /// </summary>
    private string Connect() => (string)Reply(DatabaseRequests.Connect(Message(("connection", Connection), ("password", Env("PASSWORD"))), _store))["location"];

    /// <summary>
    /// Every read renders values in pt-PT, which gives '1,50' for numerics and the Portuguese short
    /// date.
    /// </summary>
    private object Read(params (string Key, object? Value)[] entries) => DatabaseRequests.Read(Message(entries), _store, new CultureInfo("pt-PT"));

    /// <summary>
    /// ThrowsAny accepts InvalidOperationException or any type derived from it.
    /// </summary>
    private static string Error(Func<object> job) => Assert.ThrowsAny<InvalidOperationException>(job).Message;

    [DatabaseFact]
    public void ConnectListsTheTablesAndViewsWithoutThePassword()
    {
        // Here the password sits inside the connection string itself, and the returned location
        // must not repeat it.
        var reply = Reply(DatabaseRequests.Connect(Message(("connection", Connection + ";Pwd=" + Env("PASSWORD"))), _store));

        Assert.DoesNotContain(Env("PASSWORD"), (string)reply["location"]);
        // Each table is flattened to schema.name:view, so the schema, the name and the view flag
        // are all checked in one comparison, in the reply's order.
        var tables = ((IEnumerable)reply["tables"]).Cast<Dictionary<string, object>>().Select(t => $"{t["schema"]}.{t["name"]}:{t["view"]}");
        Assert.Equal(new[] { "public.artigos:False", "public.artigos_caros:True" }, tables);
        // No saved password is expected when the password came only inside the connection string.
        Assert.False((bool)reply["hasPassword"]);
    }

    [DatabaseFact]
    public void ReadsATableAndThenASelectWithAQuestion()
    {
        string location = Connect();

        // escolhido true marks the read as chosen by the user; the table is named by schema and
        // name rather than by SQL.
        var table = Rows(Read(("connection", location), ("escolhido", true), ("table", new Dictionary<string, object?> { ["schema"] = "public", ["name"] = "artigos" })));
        Assert.Equal(new[] { "codigo", "nome", "preco", "desde" }, table[0]);
        // Values come back as text: numeric(8,2) keeps two decimals with a comma, the date uses
        // the short pattern, and NULL becomes an empty string in the next row.
        Assert.Equal(new[] { "1", "Caneta", "1,50", new DateTime(2024, 3, 1).ToString("d", new CultureInfo("pt-PT")) }, table[1]);
        Assert.Equal(new[] { "2", "Agrafador", "12,50", "" }, table[2]);

        // A question inside a literal is text; once read, the query is authorised without being chosen again.
        var answers = ("parametros", (object?)new Dictionary<string, object?> { ["codigo"] = "2" });
        var query = ("query", (object?)"SELECT '@nao' AS fixo, nome FROM artigos WHERE codigo = @codigo");
        // '@nao' inside quotes comes back literally while @codigo is bound to '2', so the header
        // and the one data row flatten to four cells.
        Assert.Equal(new[] { "fixo", "nome", "@nao", "Agrafador" }, Rows(Read(("connection", location), query, answers, ("escolhido", true))).SelectMany(r => r));
        // Without escolhido the same query still runs, because the first read authorised it in the
        // store; the header plus one row gives 2.
        Assert.Equal(2, Rows(Read(("connection", location), query, answers)).Count);
        // escape'\' is no E'' literal: its backslash escapes nothing, so the question after it is still bound.
        var escape = ("query", (object?)"SELECT nome FROM artigos WHERE nome LIKE '%' escape'\\' AND codigo = @codigo");
        // Index 1 is the first data row after the header.
        Assert.Equal("Agrafador", Rows(Read(("connection", location), escape, answers, ("escolhido", true)))[1].Single());
    }

    [DatabaseFact]
    public void WritesAreRefusedBeforeAndInsideTheReadOnlySession()
    {
        string location = Connect();
        // DELETE is refused by the query check with the not-a-SELECT text.
        Assert.Equal(Texts.DatabaseQueryNotSelect, Error(() => Read(("connection", location), ("query", "DELETE FROM artigos"), ("escolhido", true))));
        // A SELECT of a function that writes passes the lexer; the read-only session stops it.
        Assert.Contains("read-only", Error(() => Read(("connection", location), ("query", "SELECT grava()"), ("escolhido", true))));
        // Every @name needs an answer; @a has one, so the missing b is the one named.
        Assert.Equal(Texts.DatabaseParameterMissing("b"), Error(() => Read(("connection", location), ("query", "SELECT @a, @b"),
            ("parametros", new Dictionary<string, object?> { ["a"] = "1" }), ("escolhido", true))));
    }

    [DatabaseFact]
    public void APasswordMissingIsAskedForAndAWrongOneNeverShows()
    {
        // A connection that needs a password and has none fails with a request code that the page
        // can answer by asking for it, on connect and on read alike.
        Assert.Equal("origemSemPalavraPasse", Assert.Throws<RequestException>(() => DatabaseRequests.Connect(Message(("connection", Connection)), _store)).Code);
        Assert.Equal("origemSemPalavraPasse", Assert.Throws<RequestException>(() => Read(("connection", Connection), ("query", "SELECT 1"), ("escolhido", true))).Code);

        // A wrong password surfaces as the database error text, and the password itself must not
        // appear in the message.
        string wrong = Error(() => DatabaseRequests.Connect(Message(("connection", Connection), ("password", "errada-123")), _store));
        // The expected prefix is the error template with an empty detail, trailing space trimmed.
        Assert.StartsWith(Texts.DatabaseError("").TrimEnd(), wrong);
        Assert.DoesNotContain("errada-123", wrong);
    }

    [DatabaseFact]
    public void AMissingDriverOrDataSourceGivesItsText()
    {
        // The texts name the process bitness, since ODBC drivers and DSNs are registered
        // separately for 32-bit and 64-bit processes.
        int bits = Environment.Is64BitProcess ? 64 : 32;
        Assert.Equal(Texts.DatabaseOdbcDriverMissing("Nenhum", bits), Error(() => DatabaseRequests.Connect(Message(("connection", "Driver={Nenhum};Server=127.0.0.1")), _store)));
        Assert.Equal(Texts.DatabaseOdbcDsnMissing("Inexistente", bits), Error(() => DatabaseRequests.Connect(Message(("dsn", "Inexistente")), _store)));
    }

    [DatabaseFact]
    public void InfoListsTheOdbcDriversAndWhetherAPasswordIsSaved()
    {
        // stored is false because this test's store holds no password for the connection.
        var reply = Reply(DatabaseRequests.Info(Message(("connection", Connection)), _store));

        Assert.Contains("PostgreSQL Unicode", ((IEnumerable)reply["drivers"]).Cast<string>());
        Assert.False((bool)reply["stored"]);
    }
}

/// <summary>The rules under the database jobs that need no server.</summary>
public sealed class DatabaseRulesTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fenvaza-bdr-" + Guid.NewGuid().ToString("N"));

    public DatabaseRulesTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void TheFormBuildsACanonicalTextAndKeepsThePasswordApart()
    {
        // With integrated security on, the server is trimmed, the given password is ignored and no
        // secret is kept, so no password is needed.
        var windows = DatabaseSources.FromForm("sqlserver", null, null, " srv\\sql ", "Etiquetas", true, null, "ignorada", null);
        Assert.Equal("Data Source=srv\\sql;Initial Catalog=Etiquetas;Integrated Security=True", windows.Text);
        Assert.Null(windows.Secret);
        Assert.False(DatabaseSources.NeedsPassword("sqlserver", windows.Text));

        var user = DatabaseSources.FromForm("sqlserver", null, null, "srv", null, false, "ana", "p;w", null);
        // With a user, the password stays out of the text and is held as a Password secret, even
        // though it contains a semicolon.
        Assert.Equal("Data Source=srv;User ID=ana", user.Text);
        Assert.Equal(("Password", "p;w"), (user.Secret!.Key, user.Secret.Value));
        // The secret's ToString must not contain the value.
        Assert.DoesNotContain("p;w", user.Secret.ToString());
        Assert.True(DatabaseSources.NeedsPassword("sqlserver", user.Text));

        // A pasted string gives up its password, and its canonical text reads back the same.
        var pasted = DatabaseSources.FromForm("odbc", " DSN = Artigos ; UID=ana; PWD={a;b}}c} ;Opcao=\" x ; y\" ", null, null, null, false, null, null, null);
        Assert.Equal("DSN=Artigos;UID=ana;Opcao={ x ; y}", pasted.Text);
        Assert.Equal(("PWD", "a;b}c"), (pasted.Secret!.Key, pasted.Secret.Value));
        // Parsing the canonical text again yields the same text, so canonical strings stay stable
        // as keys.
        Assert.Equal(pasted.Text, DatabaseSources.Canonical("odbc", pasted.Text).Text);
        // A password typed into the form becomes the secret when the pasted text has none.
        Assert.Equal("segredo", DatabaseSources.FromForm("odbc", pasted.Text, null, null, null, false, null, "segredo", null).Secret!.Value);
    }

    [Theory]
    [InlineData("mysql", "Server=x", null, "provider")]
    [InlineData("odbc", " ", null, "missing")]
    [InlineData("oledb", null, "srv", "missing")]
    [InlineData("odbc", "DSN=a;dsn=b", null, "invalid")]
    [InlineData("odbc", "DSN={a", null, "invalid")]
    [InlineData("sqlserver", null, null, "server")]
    [InlineData("sqlserver", null, "srv", "user")]
    public void ABadFormSaysWhatIsWrong(string provider, string? connection, string? server, string problem)
    {
        // Each case breaks one thing: an unknown provider, a blank string, oledb with only a
        // server, a key repeated regardless of case, an unclosed brace, no server, or a server
        // without a user.
        var error = Assert.Throws<InvalidOperationException>(() => DatabaseSources.FromForm(provider, connection, null, server, null, false, null, null, null));
        Assert.Equal(problem switch
        {
            "provider" => Texts.DatabaseProviderUnknown,
            "missing" => Texts.DatabaseConnectionMissing,
            "invalid" => Texts.DatabaseConnectionInvalid,
            "server" => Texts.DatabaseServerMissing,
            _ => Texts.DatabaseUserMissing
        }, error.Message);
    }

    [Theory]
    [InlineData("PostgreSQL", "SELECT $$ DROP $$ AS x", true)]
    [InlineData("PostgreSQL", "WITH a AS (SELECT 1 AS x) SELECT x FROM a", true)]
    [InlineData("PostgreSQL", "DELETE FROM artigos", false)]
    [InlineData("PostgreSQL", "SELECT 1; DROP TABLE artigos", false)]
    [InlineData("Microsoft SQL Server", "SELECT * INTO copia FROM artigos", false)]
    [InlineData("Microsoft SQL Server", "SELECT 1 --x", false)]
    [InlineData("MySQL", "SELECT /*! 1; DROP TABLE t */ 1", false)]
    [InlineData("MySQL", "SELECT 'a\\' ; DROP TABLE t; '", true)]
    [InlineData("", "SELECT 'a\\' ; DROP TABLE t; '", false)]
    [InlineData("PostgreSQL", "WITH a AS (DELETE FROM t RETURNING *) SELECT * FROM a", false)]
    [InlineData("ACCESS", "SELECT * FROM artigos WHERE desde > #2024-03-01#", true)]
    [InlineData("PostgreSQL", "SELECT \"pg_sleep\"(5), \"nome\" FROM artigos", false)]
    [InlineData("MySQL", "SELECT `sleep`(5), `nome` FROM artigos", false)]
    public void QueriesAreReadOnlyInTheProductsDialect(string product, string query, bool expected)
    {
        // The product picks the dialect: dollar quotes and CTEs pass in PostgreSQL; writes, a
        // second statement, SELECT INTO, a trailing comment, MySQL executable comments and writing
        // CTEs fail; a backslash escapes a quote only in MySQL, so with no product the same text
        // splits into two statements; Access date literals pass; quoting pg_sleep or sleep does
        // not let them through.
        Assert.Equal(expected, SqlQueries.IsReadOnlySelect(query, SqlQueries.FromProduct(product)));
    }

    [Fact]
    public void AnAccessFileMustBeAFullExistingPath()
    {
        string file = Path.Combine(_folder, "artigos.accdb");
        // A path that does not exist fails with the missing-file text; once the file exists, a
        // relative path or a wrong extension fails as invalid.
        Assert.Equal(Texts.DatabaseAccessFileMissing(file), Assert.Throws<InvalidOperationException>(() => DatabaseSources.CheckAccessFile(file)).Message);
        File.WriteAllBytes(file, new byte[16]);
        foreach (string bad in new[] { "artigos.accdb", Path.Combine(_folder, "artigos.txt") })
        {
            Assert.Equal(Texts.DatabaseAccessFileInvalid, Assert.Throws<InvalidOperationException>(() => DatabaseSources.CheckAccessFile(bad)).Message);
        }

        var access = DatabaseSources.FromForm("odbc", null, null, null, null, false, null, "chave", file);
        // The Access file goes into DBQ of the driver text, the password becomes a PWD secret, and
        // NeedsPassword still reports false.
        Assert.Equal($"Driver={{Microsoft Access Driver (*.mdb, *.accdb)}};DBQ={file}", access.Text);
        Assert.Equal("PWD", access.Secret!.Key);
        Assert.False(DatabaseSources.NeedsPassword("odbc", access.Text));
    }

    [Fact]
    public void TheStoreKeepsAuthorisationsAndSavedPasswordsAcrossStarts()
    {
        string file = Path.Combine(_folder, "bases-dados.json");
        // A command key takes the provider, the connection, an optional table and the query; a
        // connection key takes only the provider and the connection.
        string command = DatabaseSources.CommandKey("odbc", "DSN=a", null, "SELECT 1"), connection = DatabaseSources.ConnectionKey("odbc", "DSN=a");
        var store = new DatabaseStore(file);
        store.Authorize(command);
        store.Remember(connection, new DatabaseSources.Secret("PWD", "s3gredo"), true);
        // The saved password must not appear in the file as plain text.
        Assert.DoesNotContain("s3gredo", File.ReadAllText(file));

        var again = new DatabaseStore(file);
        Assert.True(again.IsAuthorized(command));
        // A table whose name equals the query text gives a different key, so a table read and a
        // query read never share an authorisation.
        Assert.False(again.IsAuthorized(DatabaseSources.CommandKey("odbc", "DSN=a", new DatabaseSources.TableName(null, "SELECT 1"), null)));
        Assert.Equal("s3gredo", again.Password(connection)!.Value);
        // Not saving forgets the stored password but keeps it for this session.
        again.Remember(connection, new DatabaseSources.Secret("PWD", "outro"), false);
        Assert.False(again.HasSavedPassword(connection));
        Assert.Equal("outro", again.Password(connection)!.Value);
        Assert.Null(new DatabaseStore(file).Password(connection));
    }

    [Fact]
    public void AReadNotChosenAndNotAuthorisedStopsBeforeConnecting()
    {
        var store = new DatabaseStore(Path.Combine(_folder, "bases-dados.json"));
        var message = new Dictionary<string, object?> { ["provider"] = "odbc", ["connection"] = "DSN=a", ["query"] = "SELECT 1" };
        // Getting the authorisation code instead of a missing-DSN error shows the check runs
        // before any connection.
        Assert.Equal("origemNaoAutorizada", Assert.Throws<RequestException>(() => DatabaseRequests.Read(message, store, CultureInfo.InvariantCulture)).Code);

        message.Remove("query");
        // With neither query nor table, the read falls back to a table and fails with the
        // invalid-table text for an empty name.
        Assert.Equal(Texts.DatabaseTableInvalid(""), Assert.Throws<InvalidOperationException>(() => DatabaseRequests.Read(message, store, CultureInfo.InvariantCulture)).Message);
    }
}
