/*
 * Tests what the editor page can ask the desktop side to export and print, comparing each refusal
 * through Page.Refusal with the text the user would see. Files are named and typed for a save
 * dialog. PDF and raster requests are read, clamped or refused. Results that come back as a data
 * field holding base64 are checked for format and size. Metafile pictures are checked before a
 * converter ever sees them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>
/// xUnit runs classes in the same collection one after another, not in parallel.
/// </summary>
[Collection("Global")]
public sealed class ExportTests
{
    /// <summary>
    /// One 100 x 50 mm page with no elements and a single data field 'a'. Batch rows in these tests
    /// are matched against that one field.
    /// </summary>
    const string Page1 = "{'pages':[{'widthMm':100,'heightMm':50,'elements':[]}],'dataFields':['a']}";

    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    static string DevTools(string data) => "{\"data\":\"" + data + "\"}";

    [Fact]
    public void ExportIsNamedAndTypedForTheSaveDialog()
    {
        // The path part of the name is dropped and the extension comes from the kind, so
        // '../pasta/Relatório' becomes 'Relatório.csv'.
        var file = ExportFiles.Parse(Page.Message("{'kind':'csv','name':'../pasta/Relatório','data':'" + B64("a;b\n1;2") + "'}"), 1000);
        Assert.Equal("Relatório.csv", file.FileName);
        Assert.Equal(Texts.CsvFilter, file.Kind.Filter);
        Assert.Equal("a;b\n1;2", Encoding.UTF8.GetString(file.Content));
        // An extension that is already present is kept whatever its case. A different extension
        // gets the new one appended after it.
        Assert.Equal("r.PDF", ExportFiles.WithExtension("r.PDF", ".pdf"));
        Assert.Equal("r.txt.pdf", ExportFiles.WithExtension("r.txt", ".pdf"));
    }

    [Theory]
    [InlineData("{'kind':'exe','data':'QUJD'}", "FileTypeNotAllowed")]
    [InlineData("{'kind':'pdf'}", "ContentMissing")]
    [InlineData("{'kind':'pdf','data':'***'}", "ContentInvalid")]
    [InlineData("{'kind':'pdf','data':'JVBERi0xLjcgeHh4eHh4eHh4eHh4eHh4eA=='}", "FileTooLarge")]
    [InlineData("{'kind':'pdf','data':'QUJD'}", "NotPdf")]
    [InlineData("{'kind':'csv','data':'/w=='}", "NotCsv")]
    [InlineData("{'kind':'zpl','data':'QUJD'}", "NotZpl")]
    public void ExportRefusals(string json, string text)
        => Assert.Equal(Page.Text(text), Page.Refusal(() => ExportFiles.Parse(Page.Message(json), 16)));

    [Fact]
    public void PdfRequestCarriesItsOptionsAndCountsTheMergedLabels()
    {
        // startSlot 12000 must be lowered to MaxStartSlot, and the label count is the sum of the
        // batch copies, 2 + 3 = 5.
        var request = PdfExport.Parse(Page.Message("{'document':" + Page1 + ",'bleedMm':3,'cropMarks':true,'startSlot':12000,"
            + "'batch':{'rows':[['x'],['y']],'copies':[2,3]},'part':{'from':0,'to':2}}"));
        Assert.Equal(3.0, request.Options["bleedMm"]);
        Assert.Equal(true, request.Options["cropMarks"]);
        Assert.Equal(PdfExport.MaxStartSlot, request.Options["startSlot"]);
        Assert.Equal(5, request.Labels);
        Assert.NotNull(request.Options["part"]);

        // 5000 copies are lowered to MaxCopies, and with no paper size given the paper is 210 x
        // 297 mm. A width of 2001 mm is refused rather than lowered.
        var print = PdfExport.ParsePrint(Page.Message("{'document':" + Page1 + ",'copies':5000,'printer':'Zebra'}"));
        Assert.Equal((PdfExport.MaxCopies, 210.0, 297.0, "Zebra"), (print.Copies, print.PaperWidthMm, print.PaperHeightMm, print.Printer));
        Assert.Equal(Texts.PaperSizeInvalid, Page.Refusal(() => PdfExport.ParsePrint(Page.Message("{'document':" + Page1 + ",'paperWidthMm':2001}"))));
    }

    /// <summary>
    /// A bleed of 11 mm is out of range where 3 mm was accepted above. A batch row with two values
    /// against a document with one data field is refused.
    /// </summary>
    [Theory]
    [InlineData("{}", "NoPages")]
    [InlineData("{'document':" + Page1 + ",'bleedMm':11}", "BleedRange")]
    [InlineData("{'document':" + Page1 + ",'batch':{'rows':[['x','y']],'copies':[1]}}", "BatchInvalid")]
    public void PdfRequestRefusals(string json, string text)
        => Assert.Equal(Page.Text(text), Page.Refusal(() => PdfExport.Parse(Page.Message(json))));

    [Fact]
    public void PdfResultMustBeAPdfWithinTheCap()
    {
        var pdf = B64("%PDF-1.7\n%%EOF");
        // A PDF result comes back as the same base64 it was given. A cap of 4 bytes is below the
        // size of the sample.
        Assert.Equal(pdf, PdfExport.ReadResult(DevTools(pdf)));
        Assert.Equal(Texts.PdfInvalid, Page.Refusal(() => PdfExport.ReadResult(DevTools(B64("ABC")))));
        Assert.Equal(Texts.PdfTooLarge, Page.Refusal(() => PdfExport.ReadResult(DevTools(pdf), 4)));
    }

    [Fact]
    public void RasterFitsTheViewportToTheTurnedPageAndChecksTheCapture()
    {
        const string document = "'document':{'pages':[{'widthMm':20,'heightMm':40,'turn':'left'},{'widthMm':20,'heightMm':40}]}";
        // Both pages are 20 x 40 mm, but the first is turned, so its viewport must be wider than
        // tall. At 300 dpi the scale factor asserted below is 3.125, that is 300 / 96.
        var turned = RasterExport.Parse(Page.Message("{" + document + ",'dpi':300,'pageIndex':0}"));
        var upright = RasterExport.Parse(Page.Message("{" + document + ",'dpi':300,'pageIndex':1}"));
        Assert.True(turned.ViewportWidth > turned.ViewportHeight);
        Assert.True(upright.ViewportWidth < upright.ViewportHeight);
        Assert.Contains("\"deviceScaleFactor\":3.125", turned.Metrics);
        Assert.Equal(Texts.DpiInvalid, Page.Refusal(() => RasterExport.Parse(Page.Message("{" + document + ",'dpi':72,'pageIndex':0}"))));
        // Index 2 of a two-page document is reported as page 3 missing.
        Assert.Equal(Texts.PageNumberMissing(3), Page.Refusal(() => RasterExport.Parse(Page.Message("{" + document + ",'dpi':203,'pageIndex':2}"))));

        // The measured page rectangle becomes the capture clip at scale 1. A rectangle 5000 wide,
        // far beyond the page, means the page was not drawn and is refused.
        Assert.Contains("\"clip\":{\"x\":1,\"y\":1,\"width\":20,\"height\":10,\"scale\":1}",
            RasterExport.CaptureParameters("{\"x\":1,\"y\":1,\"width\":20,\"height\":10}", turned));
        Assert.Equal(Texts.PageNotDrawn, Page.Refusal(() => RasterExport.CaptureParameters("{\"x\":0,\"y\":0,\"width\":5000,\"height\":10}", turned)));

        // A short PNG header. ReadResult hands valid base64 back unchanged, and a cap of 8 bytes
        // is below its size.
        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 1, 0, 0, 0, 1 };
        var data = Convert.ToBase64String(png);
        Assert.Equal(data, RasterExport.ReadResult(DevTools(data)));
        png[19] = 0;   // no width
        Assert.Equal(Texts.PageImageInvalid, Page.Refusal(() => RasterExport.ReadResult(DevTools(Convert.ToBase64String(png)))));
        Assert.Equal(Texts.PageImageTooLarge, Page.Refusal(() => RasterExport.ReadResult(DevTools(data), 8)));
    }

    // A red rectangle without a border, 100 x 50 at 96 units per inch, as a WMF (placeable or not).
    static byte[] Wmf(bool placeable)
    {
        var records = new ushort[]
        {
            5, 0, 0x020B, 0, 0,                 // SETWINDOWORG
            5, 0, 0x020C, 50, 100,              // SETWINDOWEXT 100 x 50
            7, 0, 0x02FC, 0, 0x00FF, 0, 0,      // CREATEBRUSHINDIRECT solid red
            4, 0, 0x012D, 0,                    // SELECTOBJECT 0
            8, 0, 0x02FA, 5, 0, 0, 0, 0,        // CREATEPENINDIRECT null pen
            4, 0, 0x012D, 1,                    // SELECTOBJECT 1
            7, 0, 0x041B, 50, 100, 0, 0,        // RECTANGLE
            3, 0, 0,                            // EOF
        };
        // The standard header's size field counts 16-bit words: its own nine plus every record
        // word.
        var total = 9 + records.Length;
        var words = new List<ushort>();
        if (placeable)
        {
            words.AddRange(new ushort[] { 0xCDD7, 0x9AC6, 0, 0, 0, 100, 50, 96, 0, 0 });
            // The placeable header ends with a checksum word, the XOR of the ten words before it.
            words.Add((ushort)words.Aggregate(0, (x, w) => x ^ w));
        }
        words.AddRange(new ushort[] { 1, 9, 0x0300, (ushort)total, 0, 2, 8, 0, 0 });
        words.AddRange(records);
        return words.SelectMany(BitConverter.GetBytes).ToArray();
    }

    static byte[] Emf()
    {
        // An 88-byte EMF header, with record type 1 in the first byte and the ' EMF' signature at
        // offset 40.
        var header = new byte[88];
        header[0] = 1;
        Encoding.ASCII.GetBytes(" EMF").CopyTo(header, 40);
        return header;
    }

    static Dictionary<string, object> Picture(byte[] bytes) => Page.Message("{'data':'" + Convert.ToBase64String(bytes) + "'}");

    [Fact]
    public void OnlyAMetafileReachesTheConverterAndAFailureIsRefused()
    {
        // The converter is replaced by one that returns a single byte, so each accepted metafile
        // must give just that byte in base64.
        foreach (var metafile in new[] { Wmf(true), Wmf(false), Emf() })
            Assert.Equal(Convert.ToBase64String(new byte[] { 7 }), Page.Reply(Metafiles.Reply(Picture(metafile), _ => new byte[] { 7 }))["data"]);
        // Forty zero bytes, and an EMF header cut to 60 bytes (signature kept but short of 88),
        // must be refused before conversion. Had the converter run, its 'nunca' message would have
        // been the refusal instead.
        foreach (var other in new[] { new byte[40], Emf().Take(60).ToArray() })
            Assert.Equal(Texts.MetafileInvalid, Page.Refusal(() => Metafiles.Reply(Picture(other), _ => throw new InvalidOperationException("nunca"))));
        // An ArgumentException from the converter is turned into the same refusal. A bare EMF
        // header with no records fails in the real converter.
        Assert.Equal(Texts.MetafileInvalid, Page.Refusal(() => Metafiles.Reply(Picture(Wmf(true)), _ => throw new ArgumentException("Parameter is not valid."))));
        Assert.Equal(Texts.MetafileInvalid, Page.Refusal(() => Metafiles.Reply(Picture(Emf()), MetafileSandbox.ToPng)));
    }

    [Fact]
    public void AWmfBecomesAPngAtThreeHundredDpi()
    {
        var reply = Page.Reply(Metafiles.Reply(Picture(Wmf(true)), MetafileSandbox.ToPng));
        using var image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)reply["data"])));
        Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
        // 100 x 50 units at 96 per inch drawn at 300 dpi gives 100 × 300 / 96 = 312.5 and 50 × 300
        // / 96 = 156.25, which come out as 312 x 156.
        Assert.Equal((312, 156), (image.Width, image.Height));
        // Mono's libgdiplus plays a metafile into a smaller part of the rectangle than GDI+ does: the
        // corner is red with both.
        var corner = image.GetPixel(5, 5);
        Assert.Equal((255, 255, 0, 0), (corner.A, corner.R, corner.G, corner.B));
    }
}
