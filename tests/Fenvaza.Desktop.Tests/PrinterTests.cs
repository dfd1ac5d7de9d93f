/*
 * Tests printer-name resolution, base64 decoding of raw print data and the per-printer settings
 * saved by PrinterLanguages, PrinterOffsets and PrinterNames. Each instance points DesktopSettings
 * at its own temporary data folder. The settings therefore start empty in every test and are
 * deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public sealed class PrinterTests : IDisposable
{
    /// <summary>
    /// The installed queues handed to Printers.Installed, one of them a network-share style name.
    /// </summary>
    static readonly string[] Installed = { "Zebra GK420d", "HP LaserJet", @"\\servidor\Balcão" };

    readonly string _temp = Path.Combine(Path.GetTempPath(), "fenvaza-impressoras-" + Guid.NewGuid().ToString("N"));
    readonly string? _data = DesktopSettings.CustomDataFolder;

    public PrinterTests()
    {
        Directory.CreateDirectory(_temp);
        DesktopSettings.UseDataFolder(_temp);
    }

    public void Dispose()
    {
        DesktopSettings.UseDataFolder(_data!);
        Directory.Delete(_temp, true);
    }

    [Theory]
    [InlineData(" zebra gk420d ", "Zebra GK420d")]
    [InlineData(null, "HP LaserJet")]
    public void InstalledGivesTheInstalledSpellingAndBlankIsTheDefault(string? requested, string expected)
    {
        // The request is trimmed and matched ignoring case, and the installed spelling comes back.
        // A null request uses the default callback, which is matched the same way, so hp laserjet
        // becomes HP LaserJet.
        Assert.Equal(expected, Printers.Installed(requested, Installed, () => "hp laserjet"));
    }

    [Fact]
    public void InstalledRefusesAPrinterThatIsNotThere()
    {
        // A name that is not installed is refused with the name in the message. A blank request
        // with no default gives PrinterMissing.
        Assert.Equal(Texts.PrinterNotInstalled("Brother QL"),
            Assert.Throws<InvalidOperationException>(() => Printers.Installed("Brother QL", Installed, () => "HP LaserJet")).Message);
        Assert.Equal(Texts.PrinterMissing,
            Assert.Throws<InvalidOperationException>(() => Printers.Installed(" ", Installed, () => null)).Message);
    }

    [Theory]
    [InlineData("XlhBXlha", "^XA^XZ")]
    [InlineData(null, null)]
    [InlineData("não é base64", null)]
    public void BytesOfReadsTheBase64Data(string? data, string? expected)
    {
        // Shaped like a page message, with the base64 text under data.
        var message = new Dictionary<string, object?> { ["data"] = data };
        var bytes = RawPrinter.BytesOf(message);
        // Null and non-base64 data both give null bytes instead of an exception.
        Assert.Equal(expected, bytes == null ? null : System.Text.Encoding.ASCII.GetString(bytes));
    }

    [Fact]
    public void LanguagesOffsetsAndNamesAreSavedAndReadBack()
    {
        // As linguagens e os acertos partilham o impressoras.json: gravar um não apaga o outro.
        PrinterLanguages.Save("Zebra GK420d", " ZPL ");
        // The values read back are 1.23 and -20: the first is rounded to two decimals, and -35
        // comes back as -20.
        PrinterOffsets.Save("Zebra GK420d", 1.234, -35);
        // The language is stored trimmed and in lower case.
        Assert.Equal(new PrinterLanguageChoice("Zebra GK420d", "zpl"), Assert.Single(PrinterLanguages.List()));
        Assert.Equal(new PrinterOffset("Zebra GK420d", 1.23, -20), Assert.Single(PrinterOffsets.List()));

        // "nenhuma" fica gravada e vence o que o controlador sugere; sem escolha volta a sugestão.
        PrinterLanguages.Save("zebra gk420d", PrinterLanguages.None);
        // The choice was saved under a lower-case name, yet ChoiceFor finds it for the installed
        // spelling.
        var choice = PrinterLanguages.ChoiceFor(PrinterLanguages.List(), "Zebra GK420d");
        // An explicit None makes Effective return null even though the driver name would suggest a
        // language.
        Assert.Null(PrinterLanguages.Effective("ZDesigner GK420d", choice));
        PrinterLanguages.Save("Zebra GK420d", null);
        // After Save with null removes the choice, Effective falls back to what the driver name
        // suggests.
        Assert.Equal("zpl", PrinterLanguages.Effective("ZDesigner GK420d", PrinterLanguages.ChoiceFor(PrinterLanguages.List(), "Zebra GK420d")));
        // A language outside the known set is refused.
        Assert.Equal(Texts.PrinterLanguageUnknown,
            Assert.Throws<InvalidOperationException>(() => PrinterLanguages.Save("Zebra GK420d", "pcl")).Message);
        // The offset survived three language saves to the same file.
        Assert.Single(PrinterOffsets.List());

        // A lista vem da página como o JavaScriptSerializer a lê: nomes repetidos ou longos de mais saem.
        var page = Json.ParseObject("{\"names\":[{\"name\":\"Balcão\",\"printer\":\"Zebra GK420d\"},"
            + "{\"name\":\"balcão\",\"printer\":\"HP LaserJet\"},{\"name\":\"" + new string('x', 41) + "\",\"printer\":\"HP\"}]}");
        // Save takes the untyped graph that Json.ParseObject gives. The second entry repeats the
        // first name ignoring case, and the third name is 41 characters long, so only the first
        // entry is kept.
        PrinterNames.Save(page["names"]);
        Assert.Equal(new PrinterName("Balcão", "Zebra GK420d"), Assert.Single(PrinterNames.List()));
    }
}
