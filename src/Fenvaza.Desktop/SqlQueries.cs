using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Desktop;

/// <summary>How the connection quotes and guards its own sessions.</summary>
public enum SqlDialect { Generic, TSql, MySql, Access, Postgres }

/// <summary>
/// Decides whether a query text is a single read-only statement.
/// </summary>
/// <remarks>
/// Read-only means that the whole text is one query made of SELECT, or WITH ... SELECT, with
/// at most one trailing semicolon. Writes and DDL, EXEC/CALL, SELECT ... INTO, functions with
/// side effects and any second statement are refused. So are characters, comments and quoting
/// that the lexer cannot vouch for in the given dialect.
/// </remarks>
public static class SqlQueries
{
    /// <summary>A deployment's ODBC product name maps to a dialect; unknown names get the generic one.</summary>
    public static SqlDialect FromProduct(string name)
    {
        // Null reads as an empty name and falls through to Generic. The first match wins, so a
        // name holding both "mysql" and "sql server" maps to MySql.
        var n = (name ?? "").ToLowerInvariant();
        if (n.Contains("mysql") || n.Contains("mariadb")) return SqlDialect.MySql;
        if (n.Contains("access")) return SqlDialect.Access;
        if (n.Contains("postgres")) return SqlDialect.Postgres;
        if (n.Contains("sql server") || n.Contains("adaptive server") || n.Contains("sybase")) return SqlDialect.TSql;
        return SqlDialect.Generic;
    }

    /// <summary>
    /// The statement that makes the session itself read-only, or null where the dialect has none here.
    /// </summary>
    public static string? ReadOnlySessionStatement(SqlDialect dialect) => dialect switch
    {
        SqlDialect.MySql => "SET SESSION TRANSACTION READ ONLY",
        SqlDialect.Postgres => "SET SESSION CHARACTERISTICS AS TRANSACTION READ ONLY",
        _ => null,
    };

    /// <summary>
    /// True only for one read-only SELECT or WITH ... SELECT statement. Any doubt in lexing or
    /// structure answers false, never throws.
    /// </summary>
    public static bool IsReadOnlySelect(string query, SqlDialect dialect)
    {
        // Blank text and anything over 20000 characters are refused before lexing.
        if (string.IsNullOrWhiteSpace(query) || query.Length > 20000) return false;

        // Characters, comments and literals the dialect cannot vouch for fail the lexer.
        if (!TryLex(query, dialect, out var t)) return false;

        // One trailing semicolon is dropped. A second one, such as ";;", stays and is caught
        // below.
        if (t.Count > 0 && t[t.Count - 1].Kind == Kind.Symbol && t[t.Count - 1].Value == ";") t.RemoveAt(t.Count - 1);
        // Any semicolon left starts a second statement.
        if (t.Count == 0 || t.Any(x => x.Kind == Kind.Symbol && x.Value == ";")) return false; // nothing, or a tail

        // The first word after any opening parentheses decides what the statement is.
        int at = 0;
        while (at < t.Count && t[at] is { Kind: Kind.Symbol, Value: "(" }) at++;
        // A text made only of parentheses, or one opening with a symbol or a quoted token, is
        // refused.
        if (at == t.Count || t[at].Kind != Kind.Word) return false;

        // A WITH must introduce a SELECT.
        switch (t[at].Value)
        {
            // WITH is followed through its CTE list; "WITH a AS (SELECT 1) DELETE ..." fails here.
            case "WITH": if (!MainSelect(t, at)) return false; break;
            case "SELECT": break;
            default: return false; // writes, DDL, SET/USE/DECLARE, EXEC/CALL, PRINT, a variable, ...
        }
        // The word checks run over the whole stream, CTE bodies included, after the shape test has
        // passed.
        return WordsAllowed(t, dialect);
    }

    /// <summary>The same test in the generic dialect.</summary>
    public static bool IsReadOnlySelect(string query) => IsReadOnlySelect(query, SqlDialect.Generic);

    /// <summary>WITH [RECURSIVE] name [(cols)] AS [NOT] [MATERIALIZED] (query) [, ...] followed by SELECT.</summary>
    static bool MainSelect(List<Token> t, int at)
    {
        // at holds WITH, so the scan starts on the word after it.
        int i = at + 1;
        if (i < t.Count && t[i].Kind == Kind.Word && t[i].Value == "RECURSIVE") i++;
        for (; ; )
        {
            // A CTE name may be a word or a quoted name, never a symbol.
            if (i >= t.Count || t[i].Kind == Kind.Symbol) return false;
            // An optional column list; SkipParens leaves i just past its closing parenthesis.
            if (++i < t.Count && t[i].Kind == Kind.Symbol && t[i].Value == "(" && (i = SkipParens(t, i)) < 0) return false;
            if (i >= t.Count || t[i].Kind != Kind.Word || t[i].Value != "AS") return false;
            if (++i < t.Count && t[i].Kind == Kind.Word && t[i].Value == "NOT") i++;
            if (i < t.Count && t[i].Kind == Kind.Word && t[i].Value == "MATERIALIZED") i++;
            // The CTE body must be parenthesized and balanced.
            if (i >= t.Count || t[i].Kind != Kind.Symbol || t[i].Value != "(" || (i = SkipParens(t, i)) < 0) return false;
            // A comma after a body introduces another CTE; anything else ends the list.
            if (i < t.Count && t[i] is { Kind: Kind.Symbol, Value: "," }) i++; else break;
        }
        while (i < t.Count && t[i] is { Kind: Kind.Symbol, Value: "(" }) i++; // a parenthesized main query
        // "WITH a AS (SELECT 1) (SELECT ...)" passes; a missing main query fails.
        return i < t.Count && t[i].Kind == Kind.Word && t[i].Value == "SELECT";
    }

    /// <summary>Index just past the parentheses an opening parenthesis starts, or -1 on a mismatch.</summary>
    static int SkipParens(List<Token> t, int at)
    {
        // t[at] is "(", so depth is 1 after the first step. For "( a ( b ) )" with at = 0 it
        // returns 6.
        int depth = 0;
        for (int i = at; i < t.Count; i++)
        {
            if (t[i].Kind == Kind.Symbol && t[i].Value == "(") depth++;
            else if (t[i].Kind == Kind.Symbol && t[i].Value == ")" && --depth == 0) return i + 1;
        }
        // The text ran out before the parentheses balanced.
        return -1;
    }

    /// <summary>
    /// Refuses INTO, effect functions (quoted names too), a statement word right after an opening parenthesis
    /// or a semicolon, and in the Generic, T-SQL and MySQL dialects any of their statement
    /// words. A word after a dot is part of a qualified name and passes.
    /// </summary>
    static bool WordsAllowed(List<Token> t, SqlDialect dialect)
    {
        for (int at = 0; at < t.Count; at++)
        {
            // Symbols carry no words. A word after a dot, as in "s.SET", is taken as a qualified
            // name.
            if (t[at].Kind == Kind.Symbol || (at > 0 && t[at - 1] is { Kind: Kind.Symbol, Value: "." })) continue;
            string w = t[at].Value;
            // Literals carry an empty value and match nothing. Quoted names keep their spelling,
            // and the set ignores case.
            if (t[at].Kind == Kind.Text) { if (EffectFunctions.Contains(w)) return false; continue; } // a quoted name: the effect functions only
            // INTO is refused anywhere and in every dialect, which also stops SELECT ... INTO.
            if (w == "INTO" || EffectFunctions.Contains(w)) return false;
            // A statement word that opens a nested statement.
            if (StartsStatement.Contains(w) && at > 0 && t[at - 1] is { Kind: Kind.Symbol, Value: "(" } or { Kind: Kind.Symbol, Value: ";" }) return false;
            // Access and PostgreSQL rely only on the checks above.
            if (dialect is SqlDialect.Generic or SqlDialect.TSql or SqlDialect.MySql && RefusedStatementWords.Contains(w)) return false;
        }
        return true;
    }

    /// <summary>A line feed or carriage return.</summary>
    static bool IsLineEnd(char c) => c is '\n' or '\r';

    /// <summary>
    /// Vertical tab, form feed, DEL, NEL, the Unicode line and paragraph separators, and C0
    /// controls other than tab, CR and LF. Only CR and LF end a line comment here.
    /// </summary>
    static bool Odd(char c) => c is '\v' or '\f' or '\x7f' or '\x85' or '\u2028' or '\u2029' || (c < ' ' && !IsLineEnd(c) && c != '\t');

    /// <summary>Letters, digits, _, @ and $, non-ASCII letters and digits, plus T-SQL's # temp tables.</summary>
    static bool IsWordChar(char c, SqlDialect d = SqlDialect.TSql)
        => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '@' or '$'
           || (c == '#' && d == SqlDialect.TSql)
           || c > 127 && char.IsLetterOrDigit(c);

    /// <summary>The token stream; false for characters and delimiters the dialect cannot vouch for.</summary>
    static bool TryLex(string q, SqlDialect d, out List<Token> tokens)
    {
        tokens = new List<Token>();
        int n = q.Length;
        int i = 0;
        bool mysql = d == SqlDialect.MySql;
        // The strict dialects refuse constructs the others accept or lex differently.
        bool strict = d is SqlDialect.TSql or SqlDialect.Generic; // refuse what they cannot read one way only
        while (i < n)
        {
            char c = q[i];
            if (c is ' ' or '\t' or '\n' or '\r') { i++; continue; }
            // Non-ASCII characters must be letters or digits; non-ASCII spaces and punctuation end
            // the test.
            if (Odd(c) || c > 127 && !char.IsLetterOrDigit(c)) return false;

            if (c == '-' && i + 1 < n && q[i + 1] == '-')
            {
                // End of text counts as whitespace, so a closing "--" is an empty comment.
                char after = i + 2 < n ? q[i + 2] : '\n';
                // Without whitespace after it, MySQL reads -- as two minus signs; the strict dialects refuse it.
                if ((mysql || strict) && after is not (' ' or '\t' or '\n' or '\r'))
                {
                    if (strict) return false;
                    // "--x" becomes two minus symbols and lexing continues at x.
                    tokens.Add(new(Kind.Symbol, "-")); tokens.Add(new(Kind.Symbol, "-")); i += 2;
                }
                else if (!LineComment(q, ref i)) return false;
            }
            else if (c == '#' && mysql)
            {
                if (!LineComment(q, ref i)) return false;
            }
            else if (c is '#' && d == SqlDialect.Access)
            {
                // An Access date literal: #...# holding date and time characters only.
                int h = q.IndexOf('#', i + 1);
                // Runs to the next '#'. The body may hold only letters, digits, space and , - . /
                // :. An empty "##" passes.
                if (h < 0 || q.Substring(i + 1, h - i - 1).Any(ch => !char.IsLetterOrDigit(ch) && ch != ' ' && ch != ',' && ch != '-' && ch != '.' && ch != '/' && ch != ':')) return false;
                i = h + 1;
                // A date literal carries no words.
                tokens.Add(new(Kind.Text, ""));
            }
            else if (c == '#' && strict)
            {
                // In PostgreSQL '#' is lexed as a plain symbol; here it is refused.
                return false;
            }
            else if (c == '/' && i + 1 < n && q[i + 1] == '*')
            {
                // MySQL applies the body of /*! ... */ and /*M! ... */. Those markers are the one
                // way comment content becomes code.
                if ((mysql || strict) && i + 2 < n && (q[i + 2] == '!' || q[i + 2] == 'M' && i + 3 < n && q[i + 3] == '!')) return false;
                // Nesting is counted for T-SQL and PostgreSQL. The strict dialects refuse a nested
                // opener before nesting matters.
                if (!BlockComment(q, ref i, nested: d is SqlDialect.TSql or SqlDialect.Postgres, rejectOpener: strict)) return false;
            }
            else if (c == '\'' || c == '"' && mysql)
            {
                // '"' is a string literal only in MySQL; elsewhere it quotes a name below.
                if (!Quoted(q, ref i, c, BackslashEscapes(q, i, d), rejectBackslash: strict)) return false;
                tokens.Add(new(Kind.Text, ""));
            }
            else if (c == '"') // quoted identifier; the content is a name, never keywords
            {
                int start = i;
                if (!Quoted(q, ref i, '"', false, rejectBackslash: strict)) return false;
                // Content between the quotes, with doubled quotes left doubled: "\"ab\"" gives ab.
                tokens.Add(new(Kind.Text, q.Substring(start + 1, i - start - 2))); // the name, for the effect functions
            }
            else if (c == '`') // MySQL quoted identifier; refused elsewhere
            {
                int start = i;
                // Outside MySQL a back-quote is refused.
                if (!mysql || !Quoted(q, ref i, '`', false, false)) return false;
                tokens.Add(new(Kind.Text, q.Substring(start + 1, i - start - 2)));
            }
            else if (c == '[' && (d is SqlDialect.Generic or SqlDialect.TSql))
            {
                int j = i + 1; // identifier bracket: ]] is an escaped ], and the name is not a keyword list
                // Each "]]" is skipped as an escaped ']'. In "[a]]b]" the name ends at the last
                // ']'. No closing bracket refuses the text.
                while (true) { j = q.IndexOf(']', j); if (j < 0) return false; if (j + 1 >= n || q[j + 1] != ']') break; j += 2; }
                // Only the bracket's content is searched for a backslash.
                if (strict && q.IndexOf('\\', i, j - i) >= 0) return false;
                i = j + 1;
                // The bracketed name is not kept, so it joins no word list.
                tokens.Add(new(Kind.Text, ""));
            }
            else if (c == '$' && (d == SqlDialect.Postgres || strict) && (i == 0 || !IsWordChar(q[i - 1], d))
                     && i + 1 < n && (q[i + 1] == '$' || char.IsLetter(q[i + 1]) || q[i + 1] == '_'))
            {
                // A dollar-quoted body is opaque to any reserved-word list.
                if (strict) return false; // the strict dialects have no dollar quoting to vouch for
                int close = q.IndexOf('$', i + 1);
                if (close < 0) return false;
                // The tag includes both dollars, as in "$fn$"; "$$" is an empty tag.
                string tag = q.Substring(i, close - i + 1);
                // PostgreSQL's dollar tags are plain identifiers; anything else is rejected rather than guessed around.
                if (tag.Substring(1, tag.Length - 2).Any(ch => ch != '_' && !char.IsLetterOrDigit(ch))) return false;
                // The body ends at the next occurrence of the same tag, compared ordinally.
                int end = q.IndexOf(tag, close + 1, StringComparison.Ordinal);
                if (end < 0) return false;
                i = end + tag.Length;
                tokens.Add(new(Kind.Text, ""));
                continue;
            }
            else if (c == '\\') return false; // a backslash outside a literal is refused
            else if (IsWordChar(c, d))
            {
                int j = i + 1;
                while (j < n && IsWordChar(q[j], d)) j++;
                // Words are upper-cased here, so every later word comparison is case-free.
                tokens.Add(new(Kind.Word, q.Substring(i, j - i).ToUpperInvariant()));
                i = j;
            }
            else { tokens.Add(new(Kind.Symbol, c.ToString())); i++; }
        }
        return true;
    }

    /// <summary>A line comment, up to the next line end; a control character in it is refused.</summary>
    static bool LineComment(string q, ref int i)
    {
        // The line end is not consumed; the whitespace skip takes it.
        int n = q.Length, j = i;
        while (j < n && !IsLineEnd(q[j]))
        {
            if (Odd(q[j])) return false;
            j++;
        }
        // At end of text i becomes n and lexing stops.
        i = j;
        return true;
    }

    /// <summary>
    /// Whether \ escapes inside the literal opening at i: PostgreSQL's E'' literals treat \ as an escape,
    /// as MySQL does in any literal (its back-quoted names aside).
    /// </summary>
    internal static bool BackslashEscapes(string q, int i, SqlDialect d)
        => d == SqlDialect.MySql && q[i] != '`'
           || d == SqlDialect.Postgres && q[i] == '\'' && i > 0 && q[i - 1] is 'E' or 'e' && (i < 2 || !IsWordChar(q[i - 2], d));

    /// <summary>A block comment; nested ones are counted where asked, or refused.</summary>
    internal static bool BlockComment(string q, ref int i, bool nested, bool rejectOpener)
    {
        int n = q.Length, depth = 1, j = i + 2;
        while (j < n)
        {
            if (Odd(q[j]) && !IsLineEnd(q[j])) return false; // CR and LF may stand in a comment, other controls not
            if (q[j] == '*' && j + 1 < n && q[j + 1] == '/') { j += 2; if (--depth == 0) { i = j; return true; } }
            else if (q[j] == '/' && j + 1 < n && q[j + 1] == '*')
            {
                // The strict dialects refuse a nested opener outright.
                if (rejectOpener) return false;
                if (nested) { depth++; j += 2; continue; }
                j++;
            }
            else j++;
        }
        // Unclosed comment.
        return false;
    }

    /// <summary>A quoted literal or identifier; doubling the quote escapes it.</summary>
    static bool Quoted(string q, ref int i, char quote, bool backslash, bool rejectBackslash)
    {
        // j starts after the opening quote.
        int n = q.Length, j = i + 1;
        while (j < n)
        {
            char c = q[j];
            if (c == '\\')
            {
                // Refused where it may not be read one way only; skips the escaped character where it is an escape.
                if (rejectBackslash) return false;
                // The escaped character is skipped, so \' does not close the literal. A backslash
                // at the very end leaves it unclosed.
                if (backslash) { j += 2; continue; }
            }
            if (c == quote)
            {
                // "''" inside a literal stands for one quote and does not close it.
                if (j + 1 < n && q[j + 1] == quote) j += 2; // doubled quote is literal
                else { i = j + 1; return true; }
            }
            else j++;
        }
        return false; // unclosed literal or identifier
    }

    /// <summary>Statement words refused anywhere in the Generic, T-SQL and MySQL dialects.</summary>
    static readonly HashSet<string> RefusedStatementWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "EXEC", "EXECUTE", "INSERT", "UPDATE", "DELETE", "MERGE", "DROP", "CREATE", "ALTER",
        "TRUNCATE", "GRANT", "REVOKE", "DENY", "DECLARE", "BACKUP", "RESTORE", "SHUTDOWN",
        "KILL", "DBCC", "WAITFOR", "OPENROWSET", "OPENDATASOURCE", "OPENQUERY", "CALL", "USE",
        "SET", "PRINT", "RAISERROR", "THROW", "BULK", "RECONFIGURE",
    };

    /// <summary>Words that start a statement when they follow an opening parenthesis.</summary>
    static readonly HashSet<string> StartsStatement = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "TRUNCATE", "DROP", "CREATE", "ALTER", "GRANT",
        "REVOKE", "CALL", "EXEC", "EXECUTE", "COPY", "DO", "LOAD", "SET", "VACUUM", "REINDEX",
        "LOCK", "REFRESH",
    };

    /// <summary>
    /// Functions with side effects: file access, remote links, settings, sequences, locks and delays.
    /// </summary>
    static readonly HashSet<string> EffectFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "LO_IMPORT", "LO_EXPORT", "LO_UNLINK", "PG_READ_FILE", "PG_READ_BINARY_FILE", "PG_LS_DIR",
        "PG_STAT_FILE", "DBLINK", "DBLINK_EXEC", "DBLINK_CONNECT", "SET_CONFIG",
        "PG_TERMINATE_BACKEND", "PG_CANCEL_BACKEND", "NEXTVAL", "SETVAL", "PG_SLEEP",
        "LOAD_FILE", "GET_LOCK", "RELEASE_LOCK", "SLEEP", "BENCHMARK",
        // shell commands and external data sources
        "SYS_EXEC", "SYS_EVAL", "OPENROWSET", "OPENDATASOURCE", "OPENQUERY",
    };

    /// <summary>A lexed token. Words are upper-cased as they are scanned.</summary>
    readonly record struct Token(Kind Kind, string Value);
    /// <summary>
    /// Word is an upper-cased name or keyword, Symbol a single character, Text a literal with an
    /// empty value or a quoted name.
    /// </summary>
    enum Kind { Word, Symbol, Text }
}
