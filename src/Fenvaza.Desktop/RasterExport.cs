using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fenvaza.Desktop
{
  /// <summary>A parsed raster request: the document, the page, the density,
  /// the render options, the viewport metrics JSON and the viewport size.</summary>
  public sealed record RasterRequest(
    object Document, int PageIndex, int Dpi,
    IReadOnlyDictionary<string, object> Options, string Metrics,
    int ViewportWidth, int ViewportHeight);

  /// <summary>
  /// Label export as PNG image: a page of the document captured from the
  /// WebView (mode "raster") at the chosen density (203/300/600 DPI) — the
  /// CSS size of the page multiplied by the scale, turned labels swapped.
  /// </summary>
  public static class RasterExport
  {
    /// <summary>PNG file cap: 64 MB.</summary>
    public const long MaxPngBytes = 67108864;
    /// <summary>Pixel cap: absurd at any density (an A4 at 203 DPI is ~4M).</summary>
    public const long MaxPixels = 100000000;
    /// <summary>Maximum length of a hidden item id.</summary>
    public const int MaxIdLength = 200;
    /// <summary>CSS pixels per millimeter (96 CSS px per inch).</summary>
    const double CssPxPerMm = 96.0 / 25.4;
    /// <summary>Script returning the first page's rect (CSS px, scroll included), or null.</summary>
    public const string RectScript = "(() => { const e = document.querySelector(\"[data-sheet='0']\"); if (!e) return null; const r = e.getBoundingClientRect(); return { x: r.x + window.scrollX, y: r.y + window.scrollY, width: r.width, height: r.height }; })()";
    /// <summary>Capture timeout.</summary>
    public static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Reading the message (pure): the document, the density, the
    /// page number and the items to hide. Any problem throws with a
    /// <see cref="Texts"/> message.
    /// <para>
    /// The metrics adapt the viewport to the label: a label turned left or
    /// right has its width and height swapped.
    /// </para>
    /// </summary>
    public static RasterRequest Parse(Dictionary<string, object> message)
    {
      var parts = PdfExport.ReadDocument(message);
      var document = parts.Document;
      var sheets = parts.Pages;
      var dpi = PdfExport.Number(message.TryGetValue("dpi", out var dpiV) ? dpiV : null);
      // Only exactly 203, 300 or 600 passes; a missing or non-numeric dpi (null) fails too.
      if (dpi is not (203 or 300 or 600))
        throw new InvalidOperationException(Texts.DpiInvalid);

      var pageNumber = PdfExport.Number(message.TryGetValue("pageIndex", out var pageV) ? pageV : null);
      // Fractions such as 1.5 are rejected. The index is zero-based.
      if (!pageNumber.HasValue || pageNumber != Math.Floor(pageNumber.Value))
        throw new InvalidOperationException(Texts.PageMissing);
      if (pageNumber.Value < 0 || pageNumber.Value >= sheets.Count)
        throw new InvalidOperationException(Texts.PageNumberMissing((long)pageNumber.Value + 1));
      var pageIndex = (int)pageNumber.Value;

      var hide = HideIds(message);
      var sheet = (IDictionary<string, object>)sheets[pageIndex];
      var turned = sheet.TryGetValue("turn", out var turn) && turn is "left" or "right";
      var widthMm = PdfExport.Number(sheet[turned ? "heightMm" : "widthMm"]);
      var heightMm = PdfExport.Number(sheet[turned ? "widthMm" : "heightMm"]);
      // 100 mm × 96 / 25.4 = 377.95, which rounds up to 378 CSS px.
      var widthPx = (int)Math.Ceiling((double)widthMm! * CssPxPerMm);
      var heightPx = (int)Math.Ceiling((double)heightMm! * CssPxPerMm);
      // 300 DPI gives 3.125, 600 gives 6.25, and 203 gives about 2.1146.
      var scale = (double)dpi / 96d;
      // The cap is checked in device pixels. A 378 CSS px side at 300 DPI (scale 3.125) gives
      // ceil(1181.25) = 1182.
      if (Math.Ceiling(widthPx * scale) * Math.Ceiling(heightPx * scale) > MaxPixels)
        throw new InvalidOperationException(Texts.PageTooLargeForDpi((int)dpi));
      // The viewport is the page plus a pixel on each side; deviceScaleFactor
      // gives the chosen density.
      var viewport = $"{{\"width\":{widthPx + 2},\"height\":{heightPx + 2}," +
                     $"\"deviceScaleFactor\":{scale.ToString("R", CultureInfo.InvariantCulture)}," +
                     "\"mobile\":false}";
      var options = new Dictionary<string, object>
      {
        ["mode"] = "raster",
        ["pageIndex"] = pageIndex,
        ["hideIds"] = hide,
      };
      // The viewport size is kept so that CaptureParameters can check that the clip fits inside
      // it.
      return new RasterRequest(document, pageIndex, (int)dpi, options, viewport,
        widthPx + 2, heightPx + 2);
    }

    /// <summary>The items to hide: ids sent with the message.</summary>
    static List<string> HideIds(Dictionary<string, object> message)
    {
      // A missing or null hideIds means nothing is hidden.
      if (!message.TryGetValue("hideIds", out var raw) || raw == null)
        return new List<string>();
      // The whole list is rejected if it has too many entries or any id is not a non-empty string
      // of at most 200 characters.
      if (!(raw is System.Collections.IList list) || list.Count > PdfExport.MaxElements ||
          !list.Cast<object>().All(id => id is string s && s.Length > 0 && s.Length <= MaxIdLength))
        throw new InvalidOperationException(Texts.HideIdsInvalid);
      // Every element was checked as a string above, so this cast cannot fail.
      return list.Cast<string>().ToList();
    }

    /// <summary>Clip parameters read from the page rect
    /// (<c>getBoundingClientRect</c> of the page, CSS px, with scroll
    /// incorporated). Fails when the page is not in the DOM or the clip falls
    /// outside the viewport. The clip is in CSS px; the density comes from the
    /// viewport's deviceScaleFactor, DPI/96 (300 DPI → 3.125x).</summary>
    public static string CaptureParameters(string rectJson, RasterRequest request)
    {
      Dictionary<string, object> rect;
      // Any parse failure of the rect gives the same "not drawn" message as a missing rect.
      try { rect = Json.ParseObject(rectJson); }
      catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
        or InvalidCastException) { throw NotDrawn(); }
      // A page not drawn yet yields no rect.
      if (rect.Count == 0 ||
          !rect.TryGetValue("x", out var xRaw) || !rect.TryGetValue("y", out var yRaw) ||
          !rect.TryGetValue("width", out var wRaw) || !rect.TryGetValue("height", out var hRaw) ||
          PdfExport.Number(xRaw) is not { } x || PdfExport.Number(yRaw) is not { } y ||
          PdfExport.Number(wRaw) is not { } w || PdfExport.Number(hRaw) is not { } h)
        throw NotDrawn();
      // Whole pixels, without fractional screenshot dimensions.
      var left = (int)Math.Floor(x + 0.001);
      var top = (int)Math.Floor(y + 0.001);
      // The 0.001 tolerance stops float noise from adding a pixel. For x = 10.9995, the floor of
      // 11.0005 is 11; for a right edge of 388.0004, the ceiling of 387.9994 is 388.
      var right = (int)Math.Ceiling(x + w - 0.001);
      var bottom = (int)Math.Ceiling(y + h - 0.001);
      var pixelWidth = right - left;
      var pixelHeight = bottom - top;
      // The clip must lie inside the viewport, which is the page plus 2 px. captureBeyondViewport
      // is false, so anything outside the viewport could not be captured.
      if (left < 0 || top < 0 || pixelWidth <= 0 || pixelHeight <= 0 ||
          left + pixelWidth > request.ViewportWidth || top + pixelHeight > request.ViewportHeight)
        throw NotDrawn();
      // The clip scale is 1 because the density already comes from the viewport's
      // deviceScaleFactor; a larger clip scale would apply it a second time.
      return "{\"format\":\"png\"," +
             $"\"clip\":{{\"x\":{left},\"y\":{top},\"width\":{pixelWidth},\"height\":{pixelHeight},\"scale\":1}}," +
             "\"captureBeyondViewport\":false}";
    }

    /// <summary>Reading the capture (pure): the base64 PNG, checked. The cap is
    /// a parameter so the tests can cover the limit with a handful of bytes.</summary>
    public static string ReadResult(string devToolsJson, long maxBytes = MaxPngBytes)
    {
      Dictionary<string, object> envelope;
      try { envelope = Json.ParseObject(devToolsJson); }
      catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
        or InvalidCastException) { throw Invalid(); }
      var data = Json.GetString(envelope, "data");
      if (data == null || data.Length <= 0) throw Invalid();
      // Every 4 base64 characters decode to at most 3 bytes, so the decoded size is known before
      // any allocation. The +2 allows for padding. With the 64 MB cap, text longer than about 89.5
      // million characters is rejected here.
      if (data.Length / 4 * 3 > maxBytes + 2) throw new InvalidOperationException(Texts.PageImageTooLarge);
      byte[] png;
      try { png = Convert.FromBase64String(data); }
      catch (FormatException) { throw Invalid(); }
      // This is the exact check after decoding. Because of padding, the estimate above can let
      // through up to 2 bytes over the cap.
      if (png.Length > maxBytes) throw new InvalidOperationException(Texts.PageImageTooLarge);
      // 24 bytes covers the signature (8), the first chunk's length and type (8), and IHDR's width
      // and height (8). IHDR must be the first chunk.
      if (png.Length < 24 || !png.Take(8).SequenceEqual(PngSignature) ||
          png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
        throw Invalid();
      // IHDR sanity check: non-empty and within the pixel cap.
      var width = ReadUInt32(png, 16);
      var height = ReadUInt32(png, 20);
      // The product is computed in long, because two uint sides such as 70000 × 70000 would
      // overflow uint.
      if (width == 0 || height == 0 || (long)width * height > MaxPixels) throw Invalid();
      // Returns the base64 text as received, not the decoded bytes.
      return data;
    }

    /// <summary>
    /// PNG stores integers big-endian.
    /// </summary>
    static uint ReadUInt32(byte[] b, int at) =>
      ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

    static InvalidOperationException NotDrawn() => new InvalidOperationException(Texts.PageNotDrawn);
    static InvalidOperationException Invalid() => new InvalidOperationException(Texts.PageImageInvalid);
    static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
  }
}
