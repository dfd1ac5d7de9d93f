using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

public static class ExportFiles
{
    public static ExportFile Parse(Dictionary<string, object?> message, long maxBytes) => throw new NotImplementedException();
    public static string WithExtension(string path, string extension) => throw new NotImplementedException();
    public static bool IsPdf(byte[] bytes) => throw new NotImplementedException();
}
