namespace Fenvaza.Desktop
{
    // Um pedido de impressão: impressora, cópias, papel em milímetros e,
    // quando o há, o PDF.
    public sealed record PrintRequest(string Printer, int Copies, double PaperWidthMm, double PaperHeightMm, PdfRequest Pdf);
}
