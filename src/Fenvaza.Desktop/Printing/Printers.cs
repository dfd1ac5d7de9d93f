using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

public sealed record PrinterInfo(string Name, bool IsDefault, bool IsZebra, string? Language, string? Detected, string? Choice,
    int? Dpi, string Driver, List<string> Problems, string Port);

public static class Printers
{
    public static List<PrinterInfo> List() => throw new NotImplementedException();
    public static IReadOnlyList<(string Name, string Port, bool Default)> Queues() => throw new NotImplementedException();
    public static IReadOnlyList<string> Names() => throw new NotImplementedException();
    public static string Installed(string? requested, IReadOnlyList<string> names) => throw new NotImplementedException();
}

public static class RawPrinter
{
    public static byte[]? BytesOf(Dictionary<string, object?> message) => throw new NotImplementedException();
    public static void Send(string printer, string documentName, byte[] data) => throw new NotImplementedException();
}
