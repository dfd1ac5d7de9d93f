/*
 * Bundles a PDF request: the document, its options and an integer Labels.
 */
using System.Collections.Generic;

namespace Fenvaza.Desktop
{
    public sealed record PdfRequest(object Document, IReadOnlyDictionary<string, object> Options, int Labels);
}
