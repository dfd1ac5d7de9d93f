using System;
using System.Collections.Generic;

namespace Fenvaza.Desktop;

/// <summary>Erro de um pedido do editor, com um código que o editor reconhece.</summary>
public sealed class RequestException : InvalidOperationException
{
    public RequestException(string message, string code) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// Mensagens da ponte entre o editor web e a aplicação: respostas em JSON
/// e idioma da interface.
/// </summary>
internal static class EditorBridge
{
    /// <summary>
    /// The editor matches on these code strings, so changing them changes how it handles the
    /// errors.
    /// </summary>
    public const string UnknownRequestCode = "unknownRequest";
    public const string FileTypeNotAllowedCode = "fileTypeNotAllowed";

    public static RequestException UnknownRequest(string type) => new(Texts.UnknownRequest(type), UnknownRequestCode);
    public static RequestException FileTypeNotAllowed() => new(Texts.FileTypeNotAllowed, FileTypeNotAllowedCode);

    /// <summary>Resposta de sucesso com o resultado da operação (<c>id</c> preserva-se).</summary>
    public static string Success(int id, object? result) => Json.Serialize(new { id, ok = true, result });

    /// <summary>Resposta de erro com a mensagem e, quando existir, o código do pedido.</summary>
    public static string Failure(int id, Exception error)
        => error is RequestException { Code: { } code }
            ? Json.Serialize(new { id, ok = false, error = error.Message, code })
            : Json.Serialize(new { id, ok = false, error = error.Message });

    /// <summary>Lê e valida o idioma pedido na mensagem.</summary>
    public static string ParseLanguage(Dictionary<string, object?> message)
    {
        message.TryGetValue("language", out var value);
        var raw = value as string;
        // A value that is not a string is also refused. Its ToString goes into the message so the
        // user sees what was sent.
        return Texts.IsSupported(raw)
            ? raw!
            : throw new InvalidOperationException(Texts.UnknownLanguage(raw ?? value?.ToString()));
    }

    /// <remarks>O idioma é validado com <c>Texts.IsSupported</c> antes de entrar no script.</remarks>
    public static string LanguageScript(string language)
    {
        // Checked again because the language is joined into script text as is. Only values that
        // Texts.IsSupported accepts may reach the quotes.
        if (!Texts.IsSupported(language)) throw new ArgumentException(Texts.UnknownLanguage(language), nameof(language));
        return "window.fenvazaLanguage = \"" + language + "\";";
    }
}
