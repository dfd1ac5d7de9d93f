/*
 * Lists installed fonts and serves the bytes of one listed face. Each .ttf, .otf or .ttc file in
 * the given folders is parsed by its big-endian sfnt header, and its name, head and OS/2 tables
 * give one WindowsFont per face. The result for the default folders is cached under a lock.
 * FontFile returns bytes only for a path and index pair already in a known list, and it turns a
 * collection face into a standalone font through Extract. Reply and FileReply wrap these results
 * as anonymous objects, with the file data base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fenvaza.Desktop;

/// <summary>
/// قائمة خطوط Windows المثبّتة (من مجلد الخطوط العام ومجلد خطوط المستخدم في %LOCALAPPDATA%) وملفاتها للواجهة.
/// لا يُسلَّم ملف خط إلا إذا كان مساره ورقم وجهه في القائمة المعروضة.
/// </summary>
public static class WindowsFonts
{
    /// <summary>
    /// Files above 64 MiB are skipped when scanning and refused when serving, a single served face
    /// may be at most 10 MiB, and the list holds at most 5000 faces.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;
    public const int MaxFontBytes = 10 * 1024 * 1024;
    public const int MaxFonts = 5000;

    static readonly string[] Extensions = [".ttf", ".otf", ".ttc"];
    static readonly object Gate = new();
    // مسح مجلدي الخطوط (مئات الملفات + قراءة الرؤوس) مكلف، فتُحفظ نتيجته أول مرة.
    // الكاش لا يُلغى تلقائياً.
    static List<WindowsFont> _list;

    /// <summary>مجلدا الخطوط بالترتيب: العام ثم خطوط تثبيت المستخدم.</summary>
    public static IReadOnlyList<string> Folders() =>
        [Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")];

    public static IReadOnlyList<WindowsFont> List()
    {
        // Concurrent first callers wait here for one scan, and afterwards every caller gets the
        // same list instance.
        lock (Gate)
            return _list ??= List(Folders());
    }

    public static List<WindowsFont> List(IEnumerable<string> folders)
    {
        var all = new List<WindowsFont>();
        foreach (var folder in folders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            IEnumerable<string> files;
            // ToList forces the enumeration inside the try, so an I/O or access error that happens
            // while listing is caught, and only this folder is skipped.
            try { files = Directory.EnumerateFiles(folder).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var file in files)
            {
                // The match ignores case, so "ARIAL.TTF" passes.
                if (!Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                all.AddRange(ReadFaces(file));
                // One .ttc file can add many faces at once and push the count past the limit, so
                // Take trims it to exactly MaxFonts. Which faces are kept depends on the
                // enumeration order, not on the sort.
                if (all.Count >= MaxFonts) return Sorted(all.Take(MaxFonts));
            }
        }
        return Sorted(all);
    }

    /// <summary>
    /// Families are compared by ordinal value ignoring case, and within a family false sorts before
    /// true, so regular comes first, then italic, bold and bold italic.
    /// </summary>
    static List<WindowsFont> Sorted(IEnumerable<WindowsFont> fonts) =>
        fonts.OrderBy(f => f.Family, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Bold).ThenBy(f => f.Italic).ToList();

    /// <summary>العائلات/الأوجُه في ملف خطٍّ واحد. ttc يضم وجوهاً عدة — تُعامَل كلٌّ منها على حدة.</summary>
    public static List<WindowsFont> ReadFaces(string path)
    {
        var list = new List<WindowsFont>();
        try
        {
            using var fs = File.OpenRead(path);
            // A file shorter than the 12-byte header yields no faces.
            if (fs.Length < 12 || fs.Length > MaxFileBytes) return list;
            var head = ReadAt(fs, 0, 12);
            if (Tag(head, 0) == "ttcf")
            {
                // In a collection, the face count is at byte 8 and is capped at 256, and 4-byte
                // face offsets follow from byte 12. An offset table that runs past the end makes
                // ReadAt throw, and the catch below then ends the file's scan.
                var count = (int)Math.Min(U32(head, 8), 256u);
                var dir = ReadAt(fs, 12, count * 4);
                for (var i = 0; i < count; i++)
                {
                    var f = ReadFace(fs, U32(dir, i * 4), path, i);
                    if (f != null) list.Add(f);
                }
            }
            else
            {
                var f = ReadFace(fs, 0, path, 0);
                if (f != null) list.Add(f);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) { }
        // After a read error, this still holds any faces added before the failing one.
        return list;
    }

    static WindowsFont ReadFace(Stream fs, long offset, string path, int index)
    {
        // أول 12 بايت من الوجه: الوسم 'OTTO' (OpenType CFF) أو 'true' أو الإصدار 0x00010000 (TrueType).
        var head = ReadAt(fs, offset, 12);
        var tag = Tag(head, 0);
        // A face is accepted only when it starts with one of the three sfnt version values.
        if (tag != "OTTO" && tag != "true" && U32(head, 0) != 0x00010000u) return null;
        var tables = U16(head, 4);
        // numTables is at byte 4, and each 16-byte record holds tag, checksum, offset and length.
        // Offsets count from the start of the file, even inside a collection, so they are used as
        // they stand.
        var dir = ReadAt(fs, offset + 12, tables * 16);
        (long Offset, int Length)? name = default, os2 = default, headTable = default;
        for (var i = 0; i < tables; i++)
        {
            int r = i * 16;
            var loc = ((long)U32(dir, r + 8), (int)Math.Min(U32(dir, r + 12), int.MaxValue));
            switch (Tag(dir, r))
            {
                case "name": name = loc; break;
                case "OS/2": os2 = loc; break;
                case "head": headTable = loc; break;
            }
        }
        // macStyle sits at byte 44 of head, so a head table shorter than 54 bytes is treated as
        // broken.
        if (name == null || headTable == null || headTable.Value.Length < 54) return null;
        // At most 1 MiB of the name table is read.
        var family = FamilyName(ReadAt(fs, name.Value.Offset, Math.Min(name.Value.Length, 1 << 20)));
        if (family == null) return null;
        var macStyle = U16(ReadAt(fs, headTable.Value.Offset + 44, 2), 0);
        int fsType = 0, sel = 0;
        // fsType is at byte 8 of OS/2, and fsSelection at byte 62 is used only when all 64 bytes
        // are present. Otherwise both stay 0, and only macStyle decides the style.
        if (os2 != null && os2.Value.Length >= 10)
        {
            var o2 = ReadAt(fs, os2.Value.Offset, Math.Min(os2.Value.Length, 64));
            fsType = U16(o2, 8);
            if (o2.Length >= 64) sel = U16(o2, 62);
        }
        // Either source can set a flag. For bold these are fsSelection bit 5 and macStyle bit 0,
        // and for italic fsSelection bit 0 and macStyle bit 1.
        var bold = (sel & 0x20) != 0 || (macStyle & 0x1) != 0;
        var italic = (sel & 0x01) != 0 || (macStyle & 0x2) != 0;
        return new WindowsFont(family, bold, italic, fsType, path, index);
    }

    /// <summary>اسم العائلة من جدول name (يُفضَّل Windows الإنجليزي ثم سائر Windows ثم Unicode ثم Mac)، مُنقّى من محارف CSS والمحارف الضابطة.</summary>
    public static string FamilyName(byte[] table)
    {
        if (table.Length < 6) return null;
        var count = U16(table, 2);
        // The header holds count at byte 2 and the string storage offset at byte 4, and the
        // 12-byte records start at byte 6.
        var stringsAt = U16(table, 4);
        string raw = null;
        var best = int.MaxValue;
        // The loop also stops when a record would run past the buffer, so a count larger than the
        // table cannot read out of bounds.
        for (var i = 0; i < count && 6 + i * 12 + 12 <= table.Length; i++)
        {
            int r = 6 + i * 12;
            int platform = U16(table, r), encoding = U16(table, r + 2), language = U16(table, r + 4);
            int nameId = U16(table, r + 6), length = U16(table, r + 8), offset = stringsAt + U16(table, r + 10);
            if (nameId != 1 || offset + length > table.Length) continue;
            // Only name ID 1 (family) records are kept. A record replaces the current one only
            // when its rank is strictly lower, so among equal ranks the first one wins. For
            // example, a Windows record in language 0x0407 (rank 1) is replaced by a later 0x0409
            // one (rank 0).
            var rank = platform == 3 && language == 0x0409 ? 0 : platform == 3 ? 1 : platform == 0 ? 2 : (platform == 1 && encoding == 0) ? 3 : -1;
            if (rank < 0 || rank >= best) continue;
            // Mac Roman records are decoded as Latin-1, and all other kept records as UTF-16
            // big-endian, with an odd length rounded down to even.
            raw = platform == 1 ? System.Text.Encoding.GetEncoding(28591).GetString(table, offset, length)
                : System.Text.Encoding.BigEndianUnicode.GetString(table, offset, length & ~1);
            best = rank;
        }
        var s = raw == null ? "" : new string(raw.Where(c => c >= 0x20 && c != 0x7f && "'\"\\;{}<>".IndexOf(c) < 0).ToArray()).Trim();
        if (s.Length > 100) s = s.Substring(0, 100).Trim();
        // A name that is empty after filtering returns null, which makes ReadFace drop the face.
        return s.Length == 0 ? null : s;
    }

    /// <summary>ملف الخط الخام للعائلة/الوجه — بشرط أن يكون في قائمة العرض الراهنة لا مساراً عشوائياً.</summary>
    public static byte[] FontFile(string path, int index, IReadOnlyList<WindowsFont> known)
    {
        // The path is compared ignoring case, and the index must match exactly.
        if (path == null || !known.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase) && f.Index == index))
            throw new InvalidOperationException(Texts.FontNotFound);
        byte[] file;
        try
        {
            // This InvalidOperationException is not matched by the catch filter, so it reaches the
            // caller unchanged.
            if (new FileInfo(path).Length > MaxFileBytes) throw new InvalidOperationException(Texts.FontTooBig(10));
            file = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new InvalidOperationException(Texts.FontNotRead(e.Message)); }
        var font = Extract(file, index);
        // A face extracted from a collection can pass the file limit and still be over the 10 MiB
        // face limit.
        if (font.Length > MaxFontBytes) throw new InvalidOperationException(Texts.FontTooBig(10));
        return font;
    }

    /// <summary>وجه واحد يُستخرج من المجموعة (ttc → خط مستقل)؛ ما سواها يرجَع كما هو. تُتحقَّق حدود الجداول قبل النسخ.</summary>
    public static byte[] Extract(byte[] file, int index)
    {
        if (file.Length < 12 || Tag(file, 0) != "ttcf")
        {
            // A plain font has a single face, so only index 0 is valid, and the file is returned
            // unchanged.
            if (index != 0) throw new InvalidOperationException(Texts.FontNotFound);
            return file;
        }
        var count = U32(file, 8);
        if (index < 0 || index >= count || 12 + (index + 1) * 4 > file.Length) throw new InvalidOperationException(Texts.FontNotFound);
        var offset = (int)U32(file, 12 + index * 4);
        if (offset + 12 > file.Length) throw new InvalidOperationException(Texts.FontNotFound);
        var numTables = U16(file, offset + 4);
        if (offset + 12 + numTables * 16 > file.Length) throw new InvalidOperationException(Texts.FontNotFound);
        // رأس مستقل + دليل الجداول ثم بيانات كل جدول كما هي، كلٌّ محاذى إلى 4 بايت.
        long size = 12L + numTables * 16;
        // This first pass checks every table's bounds before anything is allocated. Each length is
        // padded to 4 bytes, so 13 becomes 16.
        for (var i = 0; i < numTables; i++)
        {
            var rec = offset + 12 + i * 16;
            var len = (long)U32(file, rec + 12);
            if (U32(file, rec + 8) + len > file.Length) throw new InvalidOperationException(Texts.FontNotFound);
            size += (len + 3) & ~3L;
        }
        if (size > MaxFileBytes) throw new InvalidOperationException(Texts.FontTooBig(10));
        var font = new byte[size];
        // The header is copied from the face's own offset, so the new file starts with that face's
        // version and numTables.
        Buffer.BlockCopy(file, offset, font, 0, 12);
        var at = 12 + numTables * 16;
        for (var i = 0; i < numTables; i++)
        {
            var rec = offset + 12 + i * 16;
            var dir = 12 + i * 16;
            var dataOffset = (int)U32(file, rec + 8);
            var length = (int)U32(file, rec + 12);
            // Tag and checksum are copied, and the offset is rewritten to the table's new
            // position. The padding bytes stay zero from the new array.
            Buffer.BlockCopy(file, rec, font, dir, 8);
            WriteU32(font, dir + 8, (uint)at);
            WriteU32(font, dir + 12, (uint)length);
            Buffer.BlockCopy(file, dataOffset, font, at, length);
            at += (length + 3) & ~3;
        }
        return font;
    }

    /// <summary>رد الواجهة: قائمة الأوجه بعائلتها ونمطها ومسار ملفها ورقمها فيه.</summary>
    public static object Reply(IReadOnlyList<WindowsFont> fonts) =>
        new { fonts = fonts.Select(f => new { f.Family, f.Bold, f.Italic, f.FsType, f.Path, f.Index }).ToList() };

    /// <summary>
    /// -1 is passed as the default index, which ReadFaces never assigns, so a request without an
    /// index matches no face read by ReadFaces and throws FontNotFound.
    /// </summary>
    public static object FileReply(Dictionary<string, object> message, IReadOnlyList<WindowsFont> known) =>
        new { data = Convert.ToBase64String(FontFile(Json.GetString(message, "path"), Json.GetInt(message, "index", -1), known)) };

    static byte[] ReadAt(Stream s, long offset, int length)
    {
        // A range past the end throws InvalidDataException, which ReadFaces catches.
        if (offset < 0 || length < 0 || offset + length > s.Length) throw new InvalidDataException();
        var b = new byte[length];
        s.Position = offset;
        var got = 0;
        // Read may return fewer bytes than asked, so it is repeated, and 0 means the stream ended
        // early.
        while (got < length)
        {
            var n = s.Read(b, got, length - got);
            if (n == 0) throw new InvalidDataException();
            got += n;
        }
        return b;
    }

    static string Tag(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
    /// <summary>
    /// Both readers and WriteU32 use big-endian order, as sfnt does.
    /// </summary>
    static int U16(byte[] b, int at) => b[at] << 8 | b[at + 1];
    static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
    static void WriteU32(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
}

/// <summary>وجه واحد من ملف خط: <c>Index</c> موضعه في المجموعة (ttc)، وإلا فهو 0.</summary>
public sealed record WindowsFont(string Family, bool Bold, bool Italic, int FsType, string Path, int Index);
