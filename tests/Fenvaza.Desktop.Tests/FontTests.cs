/*
 * Reads real font files from the Debian DejaVu folder. ReadFaces parses one file into its faces.
 * List gathers the faces of several folders, sorted by family ignoring case. FileReply hands out a
 * file's bytes only for a path and face index that List returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

// Os tipos de letra reais do pacote fonts-dejavu-core do Debian.
public class FontTests
{
    const string DejaVu = "/usr/share/fonts/truetype/dejavu";

    [Fact]
    public void ReadsTheFaceOfARealFontFile()
    {
        var face = Assert.Single(WindowsFonts.ReadFaces(Path.Combine(DejaVu, "DejaVuSans-BoldOblique.ttf")));
        Assert.Equal(("DejaVu Sans", true, true, 0, 0), (face.Family, face.Bold, face.Italic, face.FsType, face.Index));
        // A file that is not a font gives no faces rather than an error.
        Assert.Empty(WindowsFonts.ReadFaces("/etc/hostname"));
    }

    [Fact]
    public void ListsTheFacesAndHandsOutOnlyTheirFiles()
    {
        // A folder that does not exist is passed as well, and it must not stop the listing.
        var fonts = WindowsFonts.List(new[] { DejaVu, Path.Combine(DejaVu, "nada") });
        Assert.Contains(fonts, f => f.Family == "DejaVu Sans Mono" && f.Bold && !f.Italic);
        Assert.Equal(fonts.Select(f => f.Family).OrderBy(f => f, StringComparer.OrdinalIgnoreCase), fonts.Select(f => f.Family));

        var sans = fonts.Single(f => Path.GetFileName(f.Path) == "DejaVuSans.ttf");
        var reply = Json.ParseObject(Json.Serialize(WindowsFonts.FileReply(new Dictionary<string, object> { ["path"] = sans.Path, ["index"] = 0 }, fonts)));
        Assert.Equal(File.ReadAllBytes(sans.Path), Convert.FromBase64String((string)reply["data"]));

        // Index 1 of a file with one face, and a path outside the list, are both refused as not
        // found.
        Assert.Equal(Texts.FontNotFound, Assert.Throws<InvalidOperationException>(
            () => WindowsFonts.FileReply(new Dictionary<string, object> { ["path"] = sans.Path, ["index"] = 1 }, fonts)).Message);
        Assert.Equal(Texts.FontNotFound, Assert.Throws<InvalidOperationException>(
            () => WindowsFonts.FileReply(new Dictionary<string, object> { ["path"] = "/etc/hostname", ["index"] = 0 }, fonts)).Message);
    }
}
