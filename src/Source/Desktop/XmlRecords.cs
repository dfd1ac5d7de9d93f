using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop
{
    public static class XmlRecords
    {
        public sealed record File(List<Dictionary<string, string>> Records, string? Document, string? Printer);
        public static File Read(string path) => throw new NotImplementedException();
    }
}
