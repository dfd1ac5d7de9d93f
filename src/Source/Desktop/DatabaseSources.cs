using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace Fenvaza.Desktop
{
    public static class DatabaseSources
    {
        public sealed class Secret(string key, string value)
        {
            public string Key { get; } = key;
            public string Value { get; } = value;
        }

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

        public static bool IsProvider(string? provider) => throw new NotImplementedException();
        public static Connection Canonical(string? provider, string? connection) => throw new NotImplementedException();
        public static Connection FromForm(string? provider, string? connection, string? dsn, string? server, string? database,
            bool windowsAuth, string? user, string? password, string? file) => throw new NotImplementedException();
        public static string ConnectionKey(string provider, string text) => throw new NotImplementedException();
        public static string CommandKey(string provider, string text, TableName? table, string? query) => throw new NotImplementedException();
        public static bool NeedsPassword(string provider, string text) => throw new NotImplementedException();
        public static T With<T>(string provider, string text, Secret? secret, Func<DbConnection, T> action) => throw new NotImplementedException();
        public static List<TableInfo> Describe(DbConnection connection) => throw new NotImplementedException();
        public static List<List<string>> Read(DbConnection connection, TableName? table, string? query, CultureInfo culture,
            int maxRows, int maxColumns, Dictionary<string, string> parameters) => throw new NotImplementedException();
        public static List<DataSourceName> DataSourceNames() => throw new NotImplementedException();
        public static List<string> OdbcDrivers() => throw new NotImplementedException();
        public static List<string> OleDbProviders() => throw new NotImplementedException();
        public static string CheckAccessFile(string path) => throw new NotImplementedException();
    }
}
