// Stand-in do servidor das licenças da Norvale, que não se pode ter aqui.
//
// Um servidor HTTP local (só 127.0.0.1) que fala o protocolo de src/Fenvaza.Desktop/LicenseServer.cs:
// POST com JSON em /api/licencas/entrar/pedir, /api/licencas/entrar/confirmar,
// /api/licencas/renovar, /api/licencas/desativar e /api/erros. Como servidor das licenças
// recusa SEMPRE: não conhece e-mails, não manda chaves, não emite comprovativos nem tokens
// (as chaves de assinatura são do editor). Os relatórios de erro que recebe escreve-os na
// saída e responde 200.
//
//   dotnet run --project stubs/LicenseServer -- 5080
//
// e o Fenvaza aponta para http://127.0.0.1:5080/api/licencas/.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Fenvaza.Stubs.LicenseServer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("Uso: dotnet run --project stubs/LicenseServer -- <porta>");
            return 2;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        listener.Start();
        Console.WriteLine($"Servidor das licenças (stand-in, recusa tudo) em http://127.0.0.1:{port}/api/licencas/");
        while (true)
        {
            var context = listener.GetContext();
            try { Answer(context); }
            catch (Exception ex) when (ex is IOException or HttpListenerException)
            {
                Console.Error.WriteLine($"{context.Request.Url?.AbsolutePath}: {ex.Message}");
            }
        }
    }

    static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod != "POST")
        {
            Reply(context, 405, new { erro = "metodo_nao_permitido" });
            return;
        }
        string text;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            text = reader.ReadToEnd();
        JsonElement body;
        try
        {
            using var document = JsonDocument.Parse(text);
            body = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            Reply(context, 400, new { erro = "dados_invalidos" });
            return;
        }
        if (body.ValueKind != JsonValueKind.Object)
        {
            Reply(context, 400, new { erro = "dados_invalidos" });
            return;
        }
        switch (path)
        {
            case "/api/licencas/entrar/pedir":
            case "/api/licencas/entrar/confirmar":
                // Não conhece nenhum e-mail nem nenhuma chave.
                Reply(context, 400, new { erro = "dados_invalidos" });
                break;
            case "/api/licencas/renovar":
                // Não conhece nenhum PC.
                Reply(context, 401, new { erro = "token_invalido" });
                break;
            case "/api/licencas/desativar":
                Reply(context, 400, new { erro = "dados_invalidos" });
                break;
            case "/api/erros":
                Console.WriteLine("Relatório de erro recebido:");
                Console.WriteLine(JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = true }));
                Reply(context, 200, new { estado = "recebido" });
                break;
            default:
                Reply(context, 404, new { erro = "nao_encontrado" });
                break;
        }
    }

    static void Reply(HttpListenerContext context, int status, object body)
    {
        var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(body));
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {status}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
