/*
 * Tests the log, policy values and the external-path helpers. TempData gives each test its own
 * data folder, which is also where Log writes. Dispose clears any policy a test installed before
 * removing that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

[Collection("Global")]
public class SharedTests : IDisposable
{
    private readonly TempData _data = new();

    public void Dispose()
    {
        Policy.Use(null);
        _data.Dispose();
    }

    [Fact]
    public void LogKeepsTheEditorsLinesAndDropsFilesPastThePolicy()
    {
        // A single policy source, named teste, sets LogDays to 2.
        Policy.Use(PolicyValues.Build(new[] { ("teste", (IReadOnlyDictionary<string, object?>?)new Dictionary<string, object?> { ["LogDays"] = 2 }) }));
        Directory.CreateDirectory(Log.Folder);
        // A log file named after the local date five days back, older than the two days the policy
        // keeps.
        var old = Path.Combine(Log.Folder, DateTime.Now.AddDays(-5).ToString("yyyy-MM-dd") + ".log");
        File.WriteAllText(old, "velho\n");

        // Level erro and the message appear as ERRO [editor] followed by the message text.
        Log.FromEditorMessage(new Dictionary<string, object?> { ["nivel"] = "erro", ["mensagem"] = "falhou a previsualizacao" });
        // A message that is not a string is logged as the LogMessageInvalid text rather than
        // rejected.
        Log.FromEditorMessage(new Dictionary<string, object?> { ["mensagem"] = 42 });

        // lines[0] is the line written first.
        var lines = Log.Recent(Log.Folder, 10);
        Assert.Equal(2, lines.Count);
        Assert.Contains("ERRO [editor] falhou a previsualizacao", lines[0]);
        Assert.Contains(Texts.LogMessageInvalid, lines[1]);
        // Writing to the log removed the file older than LogDays.
        Assert.False(File.Exists(old));
    }

    [Theory]
    [InlineData("DisableUpdates", 1, true)]
    [InlineData("DisableUpdates", 2, null)]
    [InlineData("LogDays", 365, 365)]
    [InlineData("LogDays", 0, null)]
    [InlineData("UpdateSource", 3, null)]
    public void PolicyValuesMustFitTheirKey(string key, object value, object? expected)
    {
        // Validate returns the typed value, or null when the value does not fit the key.
        // DisableUpdates accepts 1 and not 2, LogDays accepts 365 and not 0, and UpdateSource does
        // not accept a number.
        Assert.Equal(expected, PolicyValues.Validate(Policy.Find(key)!, value));
    }

    [Fact]
    public void TheFirstValidSourceOfAPolicyWins()
    {
        // The sources are listed in priority order, first to last.
        var values = PolicyValues.Build(new (string, IReadOnlyDictionary<string, object?>?)[]
        {
            ("máquina", new Dictionary<string, object?> { ["LogDays"] = 900, ["Nada"] = true }),
            ("utilizador", new Dictionary<string, object?> { ["logdays"] = 7 }),
            ("ficheiro", new Dictionary<string, object?> { ["LogDays"] = 9 }),
        });
        // The machine value 900 does not pass validation, so the user value 7 wins, even though
        // its key is written in lower case. The file's 9 is never used.
        Assert.Equal(7, values.Number(Policy.LogDays));
        Assert.Equal("utilizador", values.OriginOf(Policy.LogDays));
        // Two of the entries that did not win are recorded in Ignored.
        Assert.Equal(2, values.Ignored.Count);
    }

    [Fact]
    public void ExternalPathsNeverTakeNetworkOrRelativePaths()
    {
        var inside = Path.Combine(_data.Root, "a", "b.csv");
        Assert.True(ExternalPaths.IsInside(inside, _data.Root));
        // A sibling folder that only shares the root's name as a prefix is not inside it.
        Assert.False(ExternalPaths.IsInside(_data.Root + "-outro" + Path.DirectorySeparatorChar + "b.csv", _data.Root));
        Assert.True(ExternalPaths.IsNetworkOrDevice(@"\\servidor\partilha\b.csv"));
        Assert.False(ExternalPaths.IsNetworkOrDevice(inside));
        // A relative path has no full form here, so the result is null.
        Assert.Null(ExternalPaths.Full("relativo.csv"));
        Assert.Null(ExternalPaths.LocalHint(@"\\servidor\partilha", _ => false));
        // LocalHint returns the share path only when the callback accepts it.
        Assert.Equal(@"\\servidor\partilha", ExternalPaths.LocalHint(@"\\servidor\partilha", _ => true));
        // A "." segment does not stop two paths from counting as the same.
        Assert.True(ExternalPaths.Same(inside, Path.Combine(_data.Root, "a", ".", "b.csv")));
    }
}
