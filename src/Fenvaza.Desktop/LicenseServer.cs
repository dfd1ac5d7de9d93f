using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Fenvaza.Desktop
{
  /// <summary>
  /// The answer from the licence server, already read.
  /// </summary>
  public enum LicenseReplyKind
  {
    Ok = 0,

    /// <summary>
    /// The e-mail does not exist, the key is wrong/expired or the data sent was
    /// invalid. The app says so and tells them to check.
    /// </summary>
    Refused,

    /// <summary>
    /// Too many requests: the server says wait rather than keep guessing.
    /// </summary>
    TooMany,

    /// <summary>
    /// The server no longer knows this PC (moved or revoked): show the licence
    /// screen again.
    /// </summary>
    TokenInvalid,

    /// <summary>
    /// The server cannot be reached or answered nonsense. The card that is on
    /// the PC keeps working.
    /// </summary>
    Offline,
  }

  /// <summary>
  /// One answer from the server, whatever the case.
  /// </summary>
  public sealed class LicenseReply
  {
    public LicenseReply(
      LicenseReplyKind kind,
      Dictionary<string, object?>? body = null,
      string? error = null
    )
    {
      Kind = kind;
      // Body is never null, so callers read keys without checking.
      Body = body ?? new Dictionary<string, object?>();
      Error = error;
    }

    public LicenseReplyKind Kind { get; }

    /// <summary>
    /// The JSON the server sent (empty when it sent none).
    /// </summary>
    public Dictionary<string, object?> Body { get; }

    public string? Error { get; }

    /// <summary>
    /// ativa | trial | expirada — what the server says about this licence.
    /// </summary>
    public string? Estado => Json.GetString(Body, "estado");
  }

  /// <summary>
  /// The calls the app makes to the licence server
  /// (docs/licenses.md §1):
  ///   entrar/pedir      — it knows the e-mail, mails the key
  ///   entrar/confirmar  — it checks the key and, when it is the first PC, ATIVA
  ///                       returning the proof + the token of the PC
  ///   renovar           — the refresh: new proof and the time of the server
  ///   desativar         — frees the seat of this PC
  /// Plus the optional error report.
  /// </summary>
  public sealed class LicenseServer : IDisposable
  {
    /// <summary>
    /// The server that runs in production.
    /// </summary>
    public const string Production = "https://licensing.example/api/licencas/";

    /// <summary>
    /// Anything bigger than 256 KiB is not an answer from the license server,
    /// so it is not buffered.
    /// </summary>
    private const int MaxReplyBytes = 262_144;

    /// <summary>
    /// The limit given to one request.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a reply may go quiet before it is abandoned.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(15);

    private readonly Uri _base;
    private readonly HttpClient _client;
    private readonly TimeSpan _timeout;

    /// <param name="baseUri">
    /// The server, with or without a trailing slash. Has to be https://
    /// (or http://localhost for testing).
    /// </param>
    /// <param name="handler">
    /// The outbound handler; supplied by the tests.
    /// </param>
    public LicenseServer(Uri baseUri, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
      _timeout = timeout ?? Timeout;
      if (!IsAllowed(baseUri))
        throw new ArgumentException(
          "O servidor das licenças tem de ser https (ou local, nos testes).",
          nameof(baseUri)
        );
      // Relative paths resolve against the last "/". Without it, ".../api/licencas" plus "renovar"
      // would become ".../api/renovar" and not ".../api/licencas/renovar".
      _base = baseUri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
        ? baseUri
        : new Uri(baseUri.AbsoluteUri + "/");
      _client = BoundedHttp.CreateClient(handler ?? BoundedHttp.CreateHandler(true));
    }

    public Uri Address => _base;

    /// <summary>
    /// What the server question may point at: https, or http ONLY on this
    /// machine, so that the tests never have to speak https. Anything else
    /// (file://, ftp, an internal network address) is refused.
    /// </summary>
    public static bool IsAllowed(Uri uri) =>
      uri.IsAbsoluteUri
      && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>
    /// Which server a PC uses. Accepted, in this order:
    ///
    ///  · --license-server=URL (docs/licenses.md §10.4), and only in
    ///    test mode: the option exists so the automated tests can point a test
    ///    PC at a mock.
    ///  · "licencas" in .env.json (docs/licenses.md §10.1).
    ///  · the server in production.
    /// </summary>
    public static Uri Configured(IList<string> args, string? embeddedJson, bool testMode)
    {
      var candidates = new List<string>();
      if (testMode)
      {
        // The option must be followed by its value, so a trailing "--license-server" with nothing
        // after it is ignored. Every occurrence is collected, and they are tried in order.
        for (var i = 0; i + 1 < args.Count; i++)
          if (CliOptions.Is(args[i], "--license-server"))
            candidates.Add(args[i + 1]);
      }
      if (!string.IsNullOrWhiteSpace(embeddedJson))
      {
        try
        {
          // A missing "licencas" adds "", which fails Uri.TryCreate, so the next candidate or
          // production wins.
          candidates.Add(Json.GetString(Json.ParseObject(embeddedJson), "licencas") ?? "");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
          // A broken .env.json must not stop the app from starting; the
          // production server is used instead.
        }
      }
      foreach (var candidate in candidates)
      {
        // A candidate that is not absolute or not allowed is skipped silently and does not stop
        // startup.
        if (Uri.TryCreate(candidate?.Trim(), UriKind.Absolute, out var uri) && IsAllowed(uri))
          return uri;
      }
      return new Uri(Production);
    }

    /// <summary>
    /// The first thing the licence screen does: the e-mail, and the key arrives
    /// by e-mail.
    /// </summary>
    public LicenseReply RequestCode(
      string email,
      string? company,
      string machine,
      string version,
      string language,
      bool marketing
    )
    {
      var body = new Dictionary<string, object?>
      {
        ["email"] = email,
        ["maquina"] = machine,
        ["versaoFenvaza"] = version,
        ["lingua"] = language,
        ["marketing"] = marketing,
      };
      // The company is sent only when it has text, and then it is trimmed.
      if (!string.IsNullOrWhiteSpace(company))
        body["empresa"] = company.Trim();
      return Post("entrar/pedir", body);
    }

    /// <summary>
    /// Checks the key and, when it is the first PC of that licence, makes the
    /// activation. 202 is not an error: the reply is the same shape and says
    /// "estado": "ativa". The body has "conta" (the account: e-mail and company
    /// picked in the form) when the server sends one.
    /// </summary>
    public LicenseReply Confirm(
      string email,
      string code,
      string machine,
      string pcName,
      string version,
      string? company
    )
    {
      var body = new Dictionary<string, object?>
      {
        ["email"] = email,
        ["codigo"] = code,
        ["maquina"] = machine,
        ["nomePc"] = pcName,
        ["versaoFenvaza"] = version,
      };
      if (!string.IsNullOrWhiteSpace(company))
        body["empresa"] = company.Trim();
      return Post("entrar/confirmar", body);
    }

    /// <summary>
    /// The daily refresh: new proof and "agora".
    /// </summary>
    public LicenseReply Renew(string token, string machine, string version) =>
      Post(
        "renovar",
        new Dictionary<string, object?>
        {
          ["tokenPc"] = token,
          ["maquina"] = machine,
          ["versaoFenvaza"] = version,
        }
      );

    /// <summary>
    /// Frees this PC for a move or a repair, and on uninstall.
    /// </summary>
    public LicenseReply Deactivate(string token, string machine) =>
      Post(
        "desativar",
        new Dictionary<string, object?> { ["tokenPc"] = token, ["maquina"] = machine }
      );

    /// <summary>
    /// Sends a crash report to the error list.
    ///
    /// Only the usual network errors are absorbed: the user is already inside
    /// the crash screen and must not be left with a second dialog for a report
    /// that did not get through.
    /// </summary>
    public LicenseReply SendErrorReport(Dictionary<string, object?> body) =>
      // baseUri is /api/licencas/, and the report lives at /api/erros.
      Post("../erros", body);

    private LicenseReply Post(string path, Dictionary<string, object?> body)
    {
      try
      {
        // The idle limit is never longer than the whole timeout. With the default 30 s it is 15 s;
        // with a 10 s timeout it is 10 s as well.
        var limits = new BoundedHttp.Limits(_timeout, TimeSpan.FromTicks(Math.Min(_timeout.Ticks, IdleTimeout.Ticks)), MaxReplyBytes);
        // The payload is serialized once, and every request message the factory builds wraps the
        // same string.
        var payload = Json.Serialize(body);
        using var response = BoundedHttp.SendAsync(
          _client,
          new Uri(_base, path),
          uri => new HttpRequestMessage(HttpMethod.Post, uri)
          {
            Content = new StringContent(payload, new UTF8Encoding(false), "application/json"),
          },
          limits).GetAwaiter().GetResult();
        var status = (int)response.StatusCode;
        Dictionary<string, object?> data;
        try
        {
          // The body is parsed for every status, so refusals and other errors also carry the
          // server's JSON.
          data = Json.ParseObject(Encoding.UTF8.GetString(response.ReadAll()));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or (IOException and not BoundedHttp.TimedOutException))
        {
          // An unreadable body counts as Offline even with 200. A reply timeout is kept out of
          // this catch so that it reaches the outer handler.
          return new LicenseReply(LicenseReplyKind.Offline, null, $"resposta {status} ilegível");
        }

        // 202 is treated like 200. Any status not listed, 5xx included, is Offline, so the saved
        // licence keeps working.
        return status switch
        {
          200 or 202 => new LicenseReply(LicenseReplyKind.Ok, data),
          400 => new LicenseReply(
            LicenseReplyKind.Refused,
            data,
            Json.GetString(data, "erro") ?? "dados_invalidos"
          ),
          401 => new LicenseReply(LicenseReplyKind.TokenInvalid, data, "token_invalido"),
          429 => new LicenseReply(LicenseReplyKind.TooMany, data, "demasiados_pedidos"),
          _ => new LicenseReply(LicenseReplyKind.Offline, data, $"resposta {status}"),
        };
      }
      catch (Exception exception) when (UpdateSources.IsSourceProblem(exception))
      {
        // No Internet, DNS, TLS or slow office proxy. This is offline, not a
        // refused license.
        return new LicenseReply(
          LicenseReplyKind.Offline,
          error: exception.InnerException?.Message ?? exception.Message
        );
      }
    }

    public void Dispose() => _client.Dispose();
  }

  /// <summary>
  /// One stage of sign-in, already resolved.
  /// </summary>
  public sealed class LicenseOutcome
  {
    public LicenseOutcome(LicenseReplyKind kind, string? estado = null, string? error = null)
    {
      Kind = kind;
      Estado = estado;
      Error = error;
    }

    public LicenseReplyKind Kind { get; }

    public string? Estado { get; }

    public string? Error { get; }

    /// <summary>
    /// An Ok reply with an error such as "comprovativo_invalido" is not Ok.
    /// </summary>
    public bool Ok => Kind == LicenseReplyKind.Ok && Error == null;
  }

  /// <summary>
  /// The bridge with the server: it holds the licence saved on the PC and the
  /// token, turns a server answer into the server's own proof (the same format,
  /// so the same code checks both), and decides when a refresh is due.
  /// </summary>
  public sealed class LicenseSession
  {
    /// <summary>
    /// The refresh once a day (docs/licenses.md §3).
    /// </summary>
    public static readonly TimeSpan RenewEvery = TimeSpan.FromHours(24);

    /// <summary>
    /// After a failed try, wait this long before trying again.
    /// </summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// How old the last renewal can be when the licence is about to be used
    /// for one of <see cref="RenewOnUseRequests"/>; older than this, it is
    /// renewed first.
    /// </summary>
    public static readonly TimeSpan RenewOnUseAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The requests before which a stale licence is renewed: printing and
    /// rendering.
    /// </summary>
    public static readonly IReadOnlyCollection<string> RenewOnUseRequests = new HashSet<string>
    {
      "print",
      "printRaw",
      "renderPdf",
      "renderRaster",
    };

    private readonly LicenseStore _store;
    private readonly Func<LicenseServer> _server;
    private readonly IReadOnlyList<LicenseKey> _keys;
    private readonly string _machine;
    private readonly string _pcName;
    private readonly string _version;
    private readonly Func<DateTime> _now;
    public LicenseSession(
      LicenseStore store,
      Func<LicenseServer> server,
      IReadOnlyList<LicenseKey> keys,
      string machine,
      string pcName,
      string version,
      Func<DateTime> now
    )
    {
      _store = store;
      _server = server;
      _keys = keys;
      _machine = machine;
      // The name is cut to its first 100 characters, so a 130-character name sends only 100.
      _pcName = pcName.Length > 100 ? pcName.Substring(0, 100) : pcName;
      _version = version;
      _now = now;
    }

    /// <summary>
    /// First stage: mails the user the key. Server off or refused: the screen
    /// says so.
    /// </summary>
    public LicenseOutcome RequestCode(
      string email,
      string? company,
      string language,
      bool marketing
    )
    {
      using var server = _server();
      return Outcome(server.RequestCode(email.Trim(), company, _machine, _version, language, marketing));
    }

    /// <summary>
    /// Second stage: checks the key and, when it is the first PC, makes the
    /// activation. Ok with the proof already saved: the user is activated
    /// and the screen continues.
    /// </summary>
    public LicenseOutcome Confirm(string email, string code, string? company)
    {
      using var server = _server();
      var reply = server.Confirm(email.Trim(), code.Trim(), _machine, _pcName, _version, company);
      if (reply.Kind != LicenseReplyKind.Ok)
        return Outcome(reply);

      // The server time is recorded before the proof is checked, so the clock reference moves
      // forward even when the proof is rejected.
      RecordServerTime(reply);
      var conta = reply.Body.TryGetValue("conta", out var contaValue)
        ? contaValue as Dictionary<string, object?>
        : null;
      var proof = Proof(reply);
      // An Ok reply with no proof saves nothing on the PC, no token included, and only passes on
      // the estado.
      if (proof == null)
        return new LicenseOutcome(LicenseReplyKind.Ok, reply.Estado);

      var token = Json.GetString(reply.Body, "tokenPc");
      var saved = _store.Activate(proof, _keys, _machine, _now());
      // Token and session are written only when the proof is valid here and a token came with it.
      if (saved.Status != LicenseStatus.Valid || string.IsNullOrEmpty(token))
      {
        // The server sent a proof that does not answer this PC (wrong machine
        // in the body, or signed by another key), or no token: nothing more is
        // saved on the PC.
        Log.Error(
          "licenca",
          $"O servidor mandou um comprovativo que não vale neste PC: {saved.Status} ({saved.Detail})."
        );
        return new LicenseOutcome(LicenseReplyKind.Ok, reply.Estado, "comprovativo_invalido");
      }
      _store.SaveToken(Encoding.UTF8.GetBytes(token));
      _store.SaveSession(new LicenseSessionInfo
      {
        Email = conta == null ? saved.Data!.Email : Json.GetString(conta, "email") ?? saved.Data!.Email,
        Company = conta == null ? saved.Data!.Company : Json.GetString(conta, "empresa") ?? saved.Data!.Company,
        ServerState = reply.Estado,
        RenewedUtc = _now(),
      });
      return new LicenseOutcome(LicenseReplyKind.Ok, reply.Estado);
    }

    /// <summary>
    /// Whether it is time for the daily refresh: there is a token, it has not
    /// been tried in the last hour, and, when it was already renewed this run,
    /// a day has gone since the last successful one.
    /// </summary>
    public bool ShouldRenew(bool renewedThisRun)
    {
      if (_store.ReadToken() == null)
        return false;
      var session = _store.ReadSession();
      var now = _now();
      // "now >= attempt" stops a clock set back from blocking retries. With an attempt at 10:00,
      // now 10:30 skips the renewal and now 09:00 renews.
      if (session.AttemptUtc is { } attempt && now - attempt < RetryEvery && now >= attempt)
        return false;
      // The day rule applies only once this run has renewed, so the first check after start renews
      // unless a try failed within the hour.
      if (renewedThisRun && session.RenewedUtc is { } renewed && now - renewed < RenewEvery && now >= renewed)
        return false;
      return true;
    }

    /// <summary>
    /// Whether the licence must be renewed before it is used: there is a
    /// token, and the latest renewal or try is older than
    /// <see cref="RenewOnUseAfter"/>.
    /// </summary>
    public bool ShouldRenewOnUse()
    {
      if (_store.ReadToken() == null)
        return false;
      var session = _store.ReadSession();
      var now = _now();
      // The newer of the two times is used, and a failed try counts too. Renewed at 08:00, tried
      // at 09:50, now 10:00: 10 minutes old, so no renewal before printing.
      var lastRenewal = session.RenewedUtc is { } renewed && session.AttemptUtc is { } attempt && attempt > renewed
        ? attempt
        : session.RenewedUtc ?? session.AttemptUtc;
      // With no time recorded at all, or a clock set back, the licence is renewed first.
      if (lastRenewal is { } last && now - last < RenewOnUseAfter && now >= last)
        return false;
      return true;
    }

    /// <summary>
    /// The daily refresh in three outcomes:
    ///  Ok: the new proof is saved and the time is recorded.
    ///  TokenInvalid: the server no longer remembers this PC: the token is
    ///    forgotten, the licence keeps working on the offline window, and the
    ///    user signs in again.
    ///  Offline: tried at most once an hour.
    /// </summary>
    public LicenseOutcome Renew()
    {
      var tokenBytes = _store.ReadToken();
      if (tokenBytes == null)
        return new LicenseOutcome(LicenseReplyKind.Refused, error: "sem_sessao");

      var session = _store.ReadSession();
      LicenseReply reply;
      using (var server = _server())
        reply = server.Renew(Encoding.UTF8.GetString(tokenBytes), _machine, _version);

      switch (reply.Kind)
      {
        case LicenseReplyKind.Ok:
        {
          RecordServerTime(reply);
          var outcome = new LicenseOutcome(LicenseReplyKind.Ok, reply.Estado);
          var proof = Proof(reply);
          if (proof != null)
          {
            var saved = _store.Activate(proof, _keys, _machine, _now());
            if (saved.Status != LicenseStatus.Valid)
            {
              // The same as on sign-in.
              Log.Error(
                "licenca",
                $"O servidor mandou um comprovativo que não vale neste PC: {saved.Status} ({saved.Detail})."
              );
              outcome = new LicenseOutcome(LicenseReplyKind.Ok, reply.Estado, "comprovativo_invalido");
            }
            else
            {
              // The e-mail and company saved on this PC follow what the
              // licence says.
              session = session with { Email = saved.Data!.Email, Company = saved.Data!.Company };
            }
          }
          // This is saved even when the proof was missing or invalid: RenewedUtc moves on and the
          // retry wait is cleared.
          _store.SaveSession(session with
          {
            ServerState = reply.Estado,
            RenewedUtc = _now(),
            AttemptUtc = null,
            SignInAgain = false,
          });
          return outcome;
        }
        case LicenseReplyKind.TokenInvalid:
          // Only the token goes. The saved licence is kept and keeps working within its offline
          // window.
          _store.DeleteToken();
          _store.SaveSession(session with { SignInAgain = true, AttemptUtc = null });
          return Outcome(reply);
        default:
          // Refused and TooMany also land here, so they wait RetryEvery like a network failure.
          _store.SaveSession(session with { AttemptUtc = _now() });
          return Outcome(reply);
      }
    }

    /// <summary>
    /// Frees the seat. The local state is cleared ONLY when the server
    /// confirms (200 ok) or says it never knew this PC (401 token_invalido,
    /// the identical end result) — if the channel is down, the card stays
    /// here, so the user tries again without losing the licence.
    /// </summary>
    public LicenseOutcome Deactivate()
    {
      var tokenBytes = _store.ReadToken();
      if (tokenBytes == null)
        return new LicenseOutcome(LicenseReplyKind.Refused, error: "sem_sessao");

      LicenseReply reply;
      using (var server = _server())
        reply = server.Deactivate(Encoding.UTF8.GetString(tokenBytes), _machine);

      switch (reply.Kind)
      {
        case LicenseReplyKind.Ok:
        case LicenseReplyKind.TokenInvalid:
          // Licence, token and session are all removed, whether the server freed the seat or never
          // knew it.
          _store.Delete();
          _store.DeleteToken();
          _store.DeleteSession();
          return new LicenseOutcome(LicenseReplyKind.Ok, "desativada");
        default:
          return Outcome(reply);
      }
    }

    /// <summary>
    /// The same, for the moment of uninstalling: the app does not depend on the
    /// network to go. If the server does not confirm, the seat stays booked
    /// against this PC.
    /// </summary>
    public bool TryDeactivate()
    {
      try
      {
        // Post already turns network failures into Offline. The filter catches the local errors
        // that can still escape.
        return Deactivate().Ok;
      }
      catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Security.Cryptography.CryptographicException)
      {
        // The user is uninstalling; a failure is recorded but never stops the
        // uninstaller.
        Log.Error("licenca", "Não foi possível desativar este PC ao desinstalar: " + exception.Message);
        return false;
      }
    }

    /// <summary>
    /// The server's proof, in the same format as the one saved on the PC.
    /// </summary>
    private static byte[]? Proof(LicenseReply reply)
    {
      // Only "dados" and "assinatura" are kept. A missing one is serialized as null and left for
      // Activate to judge.
      if (!reply.Body.TryGetValue("comprovativo", out var value) || value is not Dictionary<string, object?> comprovativo)
        return null;
      return Encoding.UTF8.GetBytes(
        Json.Serialize(
          new Dictionary<string, object?>
          {
            ["dados"] = Json.GetString(comprovativo, "dados"),
            ["assinatura"] = Json.GetString(comprovativo, "assinatura"),
          }
        )
      );
    }

    private void RecordServerTime(LicenseReply reply)
    {
      var agora = Licenses.ParseDate(Json.GetString(reply.Body, "agora"));
      // When "agora" gives no date, nothing is recorded.
      if (agora is { } now)
      {
        try
        {
          _store.RecordServerTime(now);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
          // Recording the server's time is only the clock anti-rollback; the
          // sign-in is valid even if this write failed.
          Log.Error("licenca", "Não foi possível guardar a hora do servidor: " + exception.Message);
        }
      }
    }

    /// <summary>
    /// The Error is the key the licence screen reads to explain what went
    /// wrong.
    /// </summary>
    private static LicenseOutcome Outcome(LicenseReply reply) =>
      reply.Kind switch
      {
        LicenseReplyKind.Ok => new LicenseOutcome(reply.Kind, reply.Estado),
        LicenseReplyKind.Offline => new LicenseOutcome(reply.Kind, error: "sem_ligacao"),
        _ => new LicenseOutcome(reply.Kind, error: reply.Error),
      };
  }
}
