/*
 * Tests for the messages between the page and the desktop side. Replies keep the request id, with
 * ok and a result or an error, and an unknown request carries its code. Only a supported language
 * tag becomes the window.fenvazaLanguage script, and only a user click on an http or https address
 * opens the browser.
 */
using System;
using System.Collections.Generic;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

public class BridgeTests
{
    [Fact]
    public void AnswersKeepTheIdAndTheRequestCode()
    {
        Assert.Equal("{\"id\":7,\"ok\":true,\"result\":{\"a\":1}}", EditorBridge.Success(7, new { a = 1 }));
        Assert.Equal("{\"id\":8,\"ok\":false,\"error\":\"falhou\"}", EditorBridge.Failure(8, new InvalidOperationException("falhou")));
        var unknown = EditorBridge.Failure(9, EditorBridge.UnknownRequest("apagarTudo"));
        Assert.Contains("\"code\":\"" + EditorBridge.UnknownRequestCode + "\"", unknown);
    }

    [Theory]
    [InlineData("pt-BR", true)]
    [InlineData("\"; alert(1); \"", false)]
    public void OnlyASupportedLanguageReachesThePage(string? language, bool accepted)
    {
        var message = new Dictionary<string, object?> { ["language"] = language };
        if (accepted)
        {
            Assert.Equal(language, EditorBridge.ParseLanguage(message));
            Assert.Equal($"window.fenvazaLanguage = \"{language}\";", EditorBridge.LanguageScript(language!));
        }
        else
        {
            Assert.Throws<InvalidOperationException>(() => EditorBridge.ParseLanguage(message));
            Assert.Throws<ArgumentException>(() => EditorBridge.LanguageScript(language!));
        }
    }

    [Theory]
    [InlineData(true, "https://www.exemplo.com/ajuda", true)]
    [InlineData(true, "http://exemplo.com", true)]
    [InlineData(false, "https://www.exemplo.com/ajuda", false)]
    [InlineData(true, "file:///C:/Windows/notepad.exe", false)]
    [InlineData(true, null, false)]
    public void OnlyAClickOnAWebAddressOpensTheBrowser(bool userInitiated, string? uri, bool expected)
        => Assert.Equal(expected, WebViewPolicy.ShouldOpenExternal(userInitiated, uri));
}
