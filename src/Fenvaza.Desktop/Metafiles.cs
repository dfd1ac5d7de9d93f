using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Fenvaza.Desktop;

/// <summary>
/// The pictures of an imported document that the page cannot draw itself (WMF and EMF):
/// <c>converterImagem</c> sends the bytes and gets a PNG back.
/// </summary>
public static class Metafiles
{
    /// <summary>A picture inside a document is far below this.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Reads base64 "data" and answers base64 PNG. Every refusal is an InvalidOperationException
    /// carrying a Texts message.
    /// </summary>
    public static object Reply(Dictionary<string, object?> message, Func<byte[], byte[]> toPng)
    {
        var data = Json.GetString(message, "data");
        if (string.IsNullOrEmpty(data)) throw Invalid();
        // Base64 gives 3 bytes per 4 characters, so the size is checked before decoding allocates
        // anything. The +2 covers padding: exactly 64 MiB encodes to 89478488 characters, which
        // estimates 67108866.
        if (data!.Length / 4L * 3L > MaxBytes + 2) throw new InvalidOperationException(Texts.FileTooLarge);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { throw Invalid(); }
        // Only a real metafile reaches the converter; anything else is refused here.
        if (!IsMetafile(bytes)) throw Invalid();
        byte[] png;
        try { png = toPng(bytes); }
        catch (Exception e) when (e is ArgumentException or ExternalException or OutOfMemoryException
                                      or InvalidOperationException)
        {
            // GDI+ answers a picture it cannot read with any of these, OutOfMemory included.
            throw Invalid();
        }
        return new { data = Convert.ToBase64String(png) };
    }

    /// <summary>A WMF (placeable or not) or an EMF, by its header.</summary>
    public static bool IsMetafile(byte[] bytes)
    {
        if (bytes.Length >= 40 && UInt32(bytes, 0) == 0x9AC6CDD7) return true;   // placeable WMF
        if (bytes.Length >= 18 && UInt16(bytes, 0) is 1 or 2 && UInt16(bytes, 2) == 9
            && UInt16(bytes, 4) is 0x0100 or 0x0300) return true;                    // WMF without the placeable header
        return bytes.Length >= 88 && UInt32(bytes, 0) == 1 && UInt32(bytes, 40) == 0x464D4520;   // EMF: EMR_HEADER and " EMF"
    }

    static InvalidOperationException Invalid() => new(Texts.MetafileInvalid);

    /// <summary>
    /// Little-endian, as metafile headers are stored.
    /// </summary>
    static uint UInt16(byte[] b, int at) => (uint)(b[at] | b[at + 1] << 8);

    static uint UInt32(byte[] b, int at) => (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
}

/// <summary>
/// The conversion itself, kept apart and bounded: the picture is played into a bitmap of
/// a fixed most pixels, whatever size the metafile claims, and nothing else is read.
/// </summary>
public static class MetafileSandbox
{
    /// <summary>The density the picture is drawn at: the labels print at 203 to 600 DPI.</summary>
    public const int Dpi = 300;

    /// <summary>The longest side of the PNG, in pixels.</summary>
    public const int MaxSide = 4000;

    public static byte[] ToPng(byte[] metafile)
    {
        using var input = new MemoryStream(metafile, false);
        using var picture = new Metafile(input);
        var header = picture.GetMetafileHeader();
        if (!header.IsWmf() && !header.IsEmfOrEmfPlus()) throw new InvalidOperationException(Texts.MetafileInvalid);
        if (picture.Width <= 0 || picture.Height <= 0) throw new InvalidOperationException(Texts.MetafileInvalid);

        // A missing resolution would divide by zero below, so 96 is assumed.
        var dpiX = picture.HorizontalResolution > 0 ? picture.HorizontalResolution : 96f;
        var dpiY = picture.VerticalResolution > 0 ? picture.VerticalResolution : 96f;
        double width = picture.Width * Dpi / dpiX;
        double height = picture.Height * Dpi / dpiY;
        // Never scales up, only down to MaxSide on the longer side. Example: 1920×960 at 96 DPI
        // becomes 6000×3000 at 300 DPI, so scale is 2/3 and the PNG is 4000×2000.
        var scale = Math.Min(1, MaxSide / Math.Max(width, height));
        // Keeps a very thin picture at least one pixel wide, since Bitmap refuses zero.
        var pixelsWide = Math.Max(1, (int)Math.Round(width * scale));
        var pixelsHigh = Math.Max(1, (int)Math.Round(height * scale));

        using var bitmap = new Bitmap(pixelsWide, pixelsHigh, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(Dpi, Dpi);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(picture, new Rectangle(0, 0, pixelsWide, pixelsHigh));
        }
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
