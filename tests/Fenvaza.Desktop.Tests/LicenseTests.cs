/*
 * Tests three types. LicenseStore keeps the licence proof, session, token and latest server time
 * as files in a data folder. LicenseSession talks to the licence server and updates that store
 * from each answer. LicenseLock decides when a missing or lapsed licence locks the editor. The
 * server is a FakeServer handler that records each request in _requests and answers from a
 * function of the path, and the clock is fixed at Now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenvaza.Desktop;
using Xunit;

namespace Fenvaza.Desktop.Tests;

/// <summary>
/// A licença guardada, a sessão com o servidor e o bloqueio. Não há chaves nem comprovativos:
/// sem chaves, tudo o que se mostra ao programa fica atrás da verificação.
/// </summary>
[Collection("Global")]
public sealed class LicenseTests : IDisposable
{
    const string Machine = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    static readonly Uri Base = new("http://127.0.0.1/api/licencas/");
    static readonly DateTime Now = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    // A pasta de dados também é a temporária: o registo (Log) não escreve no perfil do utilizador.
    readonly TempData _data = new();
    readonly string _folder;
    readonly LicenseStore _store;
    /// <summary>
    /// Every request the fake server receives, in order; the tests read entries by position.
    /// </summary>
    readonly List<(string Path, string Body)> _requests = new();

    public LicenseTests()
    {
        _folder = _data.Root;
        _store = new LicenseStore(_folder);
    }

    public void Dispose() => _data.Dispose();

    /// <summary>Um corpo de comprovativo que se lê mas não está assinado por nenhuma chave conhecida.</summary>
    static byte[] UnsignedProof() => Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object?>
    {
        ["dados"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"formato\":2,\"chave\":1}")),
        ["assinatura"] = Convert.ToBase64String(new byte[] { 1, 2, 3 }),
    }));

    [Fact]
    public void CommandLineJobIsRefusedWithoutALicence()
    {
        // LicenseStore.Current is the static store, not the temporary _store, and the job must be
        // refused with the reason 'none'.
        var store = LicenseStore.Current;
        var problem = CommandLine.LicenseProblem(store.Check(Licenses.Keys, Machine, Now), store.ReadSession());
        Assert.Equal(Texts.JobNoLicense("none"), problem);
    }

    [Theory]
    [InlineData("texto", "invalid")]
    [InlineData("", "invalid")]
    [InlineData(null, "needsUpdate")]
    public void StoredProofsThatDoNotVerifyRefuseTheJob(string? content, string reason)
    {
        // Plain text and an empty file are invalid, while a readable but unsigned proof gives
        // needsUpdate.
        var bytes = content == null ? UnsignedProof() : Encoding.UTF8.GetBytes(content);
        File.WriteAllBytes(Path.Combine(_folder, "licenca.json"), bytes);
        var problem = CommandLine.LicenseProblem(_store.Check(Licenses.Keys, Machine, Now), _store.ReadSession());
        Assert.Equal(Texts.JobNoLicense(reason), problem);
    }

    [Fact]
    public void AnUnreadableProofGivesAStateNotAnException()
    {
        var path = Path.Combine(_folder, "licenca.json");
        File.WriteAllBytes(path, UnsignedProof());
        // FileShare.None keeps the file locked so Check cannot read it. The result must be
        // Invalid, not an IOException.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(LicenseStatus.Invalid, _store.Check(Licenses.Keys, Machine, Now).Status);
    }

    [Fact]
    public void ActivatingAFileThatDoesNotVerifyStoresNothing()
    {
        // The verdict is returned but the file is not written, so a later Check still finds no
        // licence.
        var state = _store.Activate(UnsignedProof(), Licenses.Keys, Machine, Now);
        Assert.Equal(LicenseStatus.NeedsUpdate, state.Status);
        Assert.Equal(LicenseStatus.None, _store.Check(Licenses.Keys, Machine, Now).Status);
        Assert.False(File.Exists(Path.Combine(_folder, "licenca.json")));
    }

    [Fact]
    public void TheLicenceThePageShowsCarriesTheSession()
    {
        _store.SaveSession(new LicenseSessionInfo { Email = "a@b.pt", ServerState = "ativa", RenewedUtc = Now, SignInAgain = true });
        // signedIn follows whether a token exists, and none was saved here. The session fields
        // pass through, with RenewedUtc as an ISO string in UTC.
        var info = Licenses.ToEditor(_store.Check(Licenses.Keys, Machine, Now), Machine, "PC", _store.ReadSession(),
            _store.ReadToken() is not null);
        Assert.Equal("none", info["status"]);
        Assert.Equal(false, info["signedIn"]);
        Assert.Equal("ativa", info["serverState"]);
        Assert.Equal("2025-03-10T12:00:00Z", info["renewedAt"]);
        Assert.Equal(true, info["signInAgain"]);
    }

    [Fact]
    public void SessionAndTokenRoundTripAndAreForgotten()
    {
        var session = new LicenseSessionInfo { Email = "a@b.pt", Company = "C", ServerState = "trial", RenewedUtc = Now, AttemptUtc = Now.AddHours(1) };
        _store.SaveSession(session);
        Assert.Equal(session, _store.ReadSession());
        _store.DeleteSession();
        Assert.Equal(new LicenseSessionInfo(), _store.ReadSession());

        _store.SaveToken(Encoding.UTF8.GetBytes("segredo-do-pc"));
        Assert.Equal("segredo-do-pc", Encoding.UTF8.GetString(_store.ReadToken()!));
        // The token file must not hold the token as plain UTF-8 text.
        Assert.DoesNotContain("segredo-do-pc", File.ReadAllText(Path.Combine(_folder, "licenca-token.dat"), Encoding.UTF8));
        _store.DeleteToken();
        Assert.Null(_store.ReadToken());
        // A second delete, with no file left, must not throw.
        _store.DeleteToken();
    }

    [Fact]
    public void DamagedSessionAndTokenFilesReadAsNone()
    {
        File.WriteAllText(Path.Combine(_folder, "licenca-sessao.json"), "{ estragado");
        File.WriteAllBytes(Path.Combine(_folder, "licenca-token.dat"), new byte[] { 1, 2, 3, 4 });
        Assert.Equal(new LicenseSessionInfo(), _store.ReadSession());
        Assert.Null(_store.ReadToken());
    }

    [Fact]
    public void ServerTimeIsNeverLowered()
    {
        // Unreadable contents give no server time. An earlier time must leave the stored one in
        // place, while a later one replaces it.
        File.WriteAllText(Path.Combine(_folder, "licenca-hora.json"), "nada");
        Assert.Null(_store.ServerTime());
        _store.RecordServerTime(Now);
        _store.RecordServerTime(Now.AddDays(-3));
        Assert.Equal(Now, _store.ServerTime());
        _store.RecordServerTime(Now.AddDays(1));
        Assert.Equal(Now.AddDays(1), _store.ServerTime());
    }

    // ---- a sessão com o servidor ----

    sealed class FakeServer : HttpMessageHandler
    {
        readonly Func<string, HttpResponseMessage> _answer;
        readonly List<(string, string)> _requests;

        public FakeServer(Func<string, HttpResponseMessage> answer, List<(string, string)> requests)
        {
            _answer = answer;
            _requests = requests;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // The path and body are recorded before answering, so a request is listed even when
            // the answer function throws.
            _requests.Add((request.RequestUri!.AbsolutePath, await request.Content!.ReadAsStringAsync()));
            return _answer(request.RequestUri.AbsolutePath);
        }
    }

    static HttpResponseMessage Answer(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Each session uses the temporary store, a LicenseServer over the fake handler, the machine
    /// name 'PC', version '1.0.0', and a clock fixed at the given time or Now.
    /// </summary>
    LicenseSession Session(Func<string, HttpResponseMessage> answer, DateTime? now = null)
        => new(_store, () => new LicenseServer(Base, new FakeServer(answer, _requests)), Licenses.Keys,
            Machine, "PC", "1.0.0", () => now ?? Now);

    [Fact]
    public void SignInIsRefused()
    {
        var session = Session(_ => Answer(HttpStatusCode.BadRequest, "{\"erro\":\"dados_invalidos\"}"));
        // The e-mail is sent trimmed. Both steps are refused with the server's error code, and no
        // token is stored.
        var asked = session.RequestCode(" a@b.pt ", null, "pt-PT", false);
        var confirmed = session.Confirm("a@b.pt", "123456", null);

        Assert.Equal((LicenseReplyKind.Refused, "dados_invalidos"), (asked.Kind, asked.Error));
        Assert.Equal((LicenseReplyKind.Refused, "dados_invalidos"), (confirmed.Kind, confirmed.Error));
        Assert.Equal("/api/licencas/entrar/pedir", _requests[0].Path);
        Assert.Contains("\"email\":\"a@b.pt\"", _requests[0].Body);
        Assert.Equal("/api/licencas/entrar/confirmar", _requests[1].Path);
        Assert.Null(_store.ReadToken());
    }

    [Fact]
    public void AProofThisPcCannotVerifyIsNotSaved()
    {
        var proof = Encoding.UTF8.GetString(UnsignedProof());
        var session = Session(_ => Answer(HttpStatusCode.OK,
            "{\"estado\":\"ativa\",\"agora\":\"2025-03-10T12:00:00Z\",\"tokenPc\":\"t\",\"comprovativo\":" + proof + "}"));
        // The server accepts, but the proof does not verify here. The outcome is Ok with the error
        // comprovativo_invalido, no token or proof is saved, and only the server's 'agora' time is
        // kept.
        var outcome = session.Confirm("a@b.pt", "123456", null);

        Assert.Equal((LicenseReplyKind.Ok, "comprovativo_invalido"), (outcome.Kind, outcome.Error));
        Assert.Null(_store.ReadToken());
        Assert.Equal(LicenseStatus.None, _store.Check(Licenses.Keys, Machine, Now).Status);
        Assert.Equal(Now, _store.ServerTime());
    }

    [Fact]
    public void RenewalAnsweredUnauthorizedForgetsTheToken()
    {
        _store.SaveToken(Encoding.UTF8.GetBytes("t"));
        _store.SaveSession(new LicenseSessionInfo { Email = "a@b.pt", AttemptUtc = Now.AddHours(-2) });
        // A 401 on renewal drops the token and asks for a new sign-in. It keeps the e-mail and
        // clears the attempt time.
        var outcome = Session(_ => Answer(HttpStatusCode.Unauthorized, "{}")).Renew();

        Assert.Equal(LicenseReplyKind.TokenInvalid, outcome.Kind);
        Assert.Equal("/api/licencas/renovar", _requests[0].Path);
        Assert.Null(_store.ReadToken());
        var saved = _store.ReadSession();
        Assert.True(saved.SignInAgain);
        Assert.Null(saved.AttemptUtc);
        Assert.Equal("a@b.pt", saved.Email);
    }

    [Fact]
    public void RenewalOfflineRecordsTheAttemptAndWaitsAnHour()
    {
        _store.SaveToken(Encoding.UTF8.GetBytes("t"));
        // A network failure records the attempt time and keeps the token. The daily renewal is
        // then held back until more than an hour has passed: not at 59 minutes, but at 61.
        var outcome = Session(_ => throw new HttpRequestException("sem rede")).Renew();

        Assert.Equal((LicenseReplyKind.Offline, "sem_ligacao"), (outcome.Kind, outcome.Error));
        Assert.Equal(Now, _store.ReadSession().AttemptUtc);
        Assert.NotNull(_store.ReadToken());
        Assert.False(Session(_ => throw new InvalidOperationException(), Now.AddMinutes(59)).ShouldRenew(false));
        Assert.True(Session(_ => throw new InvalidOperationException(), Now.AddMinutes(61)).ShouldRenew(false));
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, false)]
    [InlineData(HttpStatusCode.Unauthorized, true)]
    public void DeactivationClearsThePcOnlyWhenTheServerLetsGo(HttpStatusCode status, bool cleared)
    {
        var proof = Path.Combine(_folder, "licenca.json");
        File.WriteAllBytes(proof, UnsignedProof());
        _store.SaveToken(Encoding.UTF8.GetBytes("t"));
        _store.SaveSession(new LicenseSessionInfo { Email = "a@b.pt" });
        // A 400 leaves the token, proof and session in place. A 401 is taken as the server letting
        // go, and the PC is cleared of all three.
        var outcome = Session(_ => Answer(status, "{\"erro\":\"dados_invalidos\"}")).Deactivate();

        Assert.Equal(cleared, outcome.Ok);
        Assert.Equal("/api/licencas/desativar", _requests[0].Path);
        Assert.Equal(cleared, _store.ReadToken() == null);
        Assert.Equal(cleared, !File.Exists(proof));
        Assert.Equal(cleared ? null : "a@b.pt", _store.ReadSession().Email);
    }

    [Fact]
    public void WithoutATokenNothingIsRenewedOrAsked()
    {
        // The fake server throws if asked, so an empty _requests proves that no call was made
        // without a token.
        var session = Session(_ => throw new InvalidOperationException("não devia perguntar"));
        Assert.False(session.ShouldRenew(false));
        Assert.False(session.ShouldRenewOnUse());
        Assert.Equal("sem_sessao", session.Renew().Error);
        Assert.Equal("sem_sessao", session.Deactivate().Error);
        Assert.Empty(_requests);
    }

    /// <summary>Minutos antes de agora (null: nunca) da última renovação e tentativa.</summary>
    [Theory]
    [InlineData(null, null, false, true, true)]
    [InlineData(null, 30, false, false, true)]
    [InlineData(120, 10, false, false, false)]
    [InlineData(120, null, true, false, true)]
    [InlineData(25 * 60, null, true, true, true)]
    [InlineData(10, null, false, true, false)]
    [InlineData(-30, null, true, true, true)]
    public void WhenARenewalIsDue(int? renewedAgo, int? attemptAgo, bool renewedThisRun, bool daily, bool onUse)
    {
        _store.SaveToken(Encoding.UTF8.GetBytes("t"));
        _store.SaveSession(new LicenseSessionInfo
        {
            RenewedUtc = renewedAgo is { } r ? Now.AddMinutes(-r) : null,
            AttemptUtc = attemptAgo is { } a ? Now.AddMinutes(-a) : null,
        });
        // Row by row: with no renewal and no attempt, both checks are due. An attempt 30 minutes
        // ago holds back the daily renewal but not the one on use, and an attempt 10 minutes ago
        // holds back both. A renewal 10 minutes ago holds back only the one on use. After a
        // renewal in this run, one two hours old is not due daily again, but one 25 hours old, or
        // one dated 30 minutes in the future, is.
        var session = Session(_ => throw new InvalidOperationException());
        Assert.Equal(daily, session.ShouldRenew(renewedThisRun));
        Assert.Equal(onUse, session.ShouldRenewOnUse());
    }

    [Fact]
    public void TheErrorReportGoesToTheSameServer()
    {
        // Error reports go through LicenseServer to /api/erros, and the answer's 'estado' field is
        // returned.
        using var server = new LicenseServer(Base, new FakeServer(_ => Answer(HttpStatusCode.OK, "{\"estado\":\"recebido\"}"), _requests));
        var reply = server.SendErrorReport(new Dictionary<string, object?> { ["mensagem"] = "falhou" });
        Assert.Equal((LicenseReplyKind.Ok, "recebido"), (reply.Kind, reply.Estado));
        Assert.Equal("/api/erros", _requests[0].Path);
    }

    // ---- o bloqueio ----

    [Fact]
    public void TheLockIsConfiguredByTheEmbeddedSettingsAndOnlyInTestModeByTheCommandLine()
    {
        var args = new[] { "Fenvaza.exe", "--lock-licenses", "--lock-warning", "30" };
        // The embedded settings alone can turn the lock on. Outside test mode the command-line
        // switches are ignored, and damaged settings leave the lock off. In test mode a warning of
        // 0 falls back to DefaultWarning.
        Assert.True(LicenseLock.Configured(new string[0], "{\"bloquearLicencas\":true}", false).Enabled);
        Assert.False(LicenseLock.Configured(args, "{ estragado", false).Enabled);
        var test = LicenseLock.Configured(args, "", true);
        Assert.True(test.Enabled);
        Assert.Equal(TimeSpan.FromSeconds(30), test.Warning);
        Assert.Equal(LicenseLock.DefaultWarning, LicenseLock.Configured(new[] { "--lock-warning", "0" }, "", true).Warning);
    }

    [Theory]
    [InlineData(LicenseStatus.Valid, false, "ativa", null)]
    [InlineData(LicenseStatus.Valid, false, "retirada", "withdrawn")]
    [InlineData(LicenseStatus.Valid, true, "retirada", null)]
    [InlineData(LicenseStatus.Expired, false, null, "expired")]
    [InlineData(LicenseStatus.None, false, null, "none")]
    public void TheLockReason(LicenseStatus status, bool manual, string? serverState, string? reason)
    {
        // A licence withdrawn on the server locks only when it is not manual. An expired or
        // missing licence gives its status as the reason.
        var state = new LicenseState(status, new LicenseData { Manual = manual });
        Assert.Equal(reason, LicenseLock.Reason(state, new LicenseSessionInfo { ServerState = serverState }));
    }

    [Fact]
    public void TheLockBitesAtOnceOnTheFirstCheckAndAfterTheWarningLater()
    {
        var lockNow = new LicenseLock(true, TimeSpan.FromMinutes(10));
        var at = Now.AddMilliseconds(400);
        // Update returns true when the lock state changes. The first reason locks at once, the
        // same reason again changes nothing, and null unlocks.
        Assert.True(lockNow.Update("none", at));
        Assert.True(lockNow.IsLocked(at));
        Assert.False(lockNow.Update("none", at));
        Assert.True(lockNow.Update(null, at));
        Assert.False(lockNow.IsLocked(at));
        Assert.Null(lockNow.ToEditor(at));

        // After unlocking, a new reason waits out the warning first. From at, 400 ms past Now, the
        // deadline is 12:10:00.4 and the editor sees 12:10:01. The lock is still open at Now plus
        // 10 minutes and shut one second later.
        Assert.True(lockNow.Update("expired", at));
        Assert.Equal("2025-03-10T12:10:01Z", lockNow.ToEditor(at)!["deadline"]);
        Assert.False(lockNow.IsLocked(Now.AddMinutes(10)));
        Assert.True(lockNow.IsLocked(Now.AddMinutes(10).AddSeconds(1)));

        // A lock that is not enabled ignores the reason and stays open.
        var off = new LicenseLock(false, TimeSpan.FromMinutes(10));
        Assert.False(off.Update("none", at));
        Assert.False(off.IsLocked(at));
    }
}
