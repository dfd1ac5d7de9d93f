using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// The records of an XML file, as the JSON twin reads them: an element repeated under the root, or
    /// under <c>registos</c>/<c>registros</c>/<c>records</c>, with the fields in attributes or child
    /// elements; <c>documento</c> and <c>impressora</c> (attributes of the root or elements under it) name
    /// the document and the printer.
    /// </summary>
    public static class XmlRecords
    {
        public sealed record File(List<Dictionary<string, string>> Records, string? Document, string? Printer);

        /// <summary>The most records, header counted, as a data source holds (<see cref="DataSources.MaxRows"/>).</summary>
        public const int MaxRecords = DataSources.MaxRows;

        private static readonly string[] RecordsNames = ["registos", "registros", "records"];
        private static readonly string[] DocumentNames = ["documento", "document"];
        private static readonly string[] PrinterNames = ["impressora", "printer"];

        public static File Read(string path)
        {
            string name = Path.GetFileName(path);
            XElement root;
            try
            {
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true
                };
                using var reader = XmlReader.Create(new MemoryStream(BoundedFile.ReadAllBytes(path, DataFiles.MaxBytes, FileShare.Read)), settings);
                root = XDocument.Load(reader).Root!;
            }
            catch (XmlException ex)
            {
                throw new InvalidOperationException(Texts.WatchXmlInvalid(name, ex.Message));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(Texts.DataSourceUnreadable(name, ex.Message));
            }

            // Only the first records or registos or registros container counts. Without one,
            // records sit directly under the root.
            XElement container = root.Elements().FirstOrDefault(e => Is(e, RecordsNames)) ?? root;
            // Under the root, the element that repeats most is the record; the document and the printer are not.
            List<XElement> records = container.Elements()
                .Where(e => !Is(e, RecordsNames) && !Is(e, DocumentNames) && !Is(e, PrinterNames))
                .GroupBy(e => e.Name.LocalName, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault()?.ToList() ?? new List<XElement>();
            if (records.Count == 0) { throw new InvalidOperationException(Texts.WatchXmlNoRecords(name)); }
            // MaxRecords counts a header row too, so one fewer record is allowed.
            if (records.Count > MaxRecords - 1) { throw new InvalidOperationException(Texts.WatchXmlTooManyRecords(name, MaxRecords)); }

            var result = new List<Dictionary<string, string>>(records.Count);
            foreach (XElement record in records)
            {
                // Keys are case-sensitive and the first occurrence wins. An attribute takes
                // precedence over a child element of the same name.
                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (XAttribute attribute in record.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    if (!fields.ContainsKey(attribute.Name.LocalName)) { fields[attribute.Name.LocalName] = attribute.Value; }
                }
                foreach (XElement field in record.Elements())
                {
                    // field.Value joins all the descendant text of a nested element.
                    if (!fields.ContainsKey(field.Name.LocalName)) { fields[field.Name.LocalName] = field.Value; }
                }
                result.Add(fields);
            }
            return new File(result, Named(root, DocumentNames), Named(root, PrinterNames));
        }

        private static bool Is(XElement element, string[] names) => names.Contains(element.Name.LocalName, StringComparer.OrdinalIgnoreCase);

        /// <summary>The value of the root's attribute or child element with one of these names; null when empty.</summary>
        private static string? Named(XElement root, string[] names)
        {
            // A root attribute takes precedence over a child element. Names match
            // case-insensitively.
            string? value = root.Attributes().FirstOrDefault(a => names.Contains(a.Name.LocalName, StringComparer.OrdinalIgnoreCase))?.Value
                ?? root.Elements().FirstOrDefault(e => Is(e, names))?.Value;
            return string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
        }
    }
}
