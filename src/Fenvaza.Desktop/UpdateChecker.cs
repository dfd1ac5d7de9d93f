using System;
using System.Threading;

namespace Fenvaza.Desktop;

/// <summary>Procura periódica de atualizações, uma de cada vez.</summary>
public sealed class UpdateChecker : IDisposable
{
    /// <summary>
    /// The first check waits this long after start-up; later ones repeat every Interval.
    /// </summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    private readonly Func<bool, UpdateResult> _check;
    private readonly Action<UpdateManifest> _ready;
    private readonly Action<UpdateResult>? _settled;
    private readonly Timer _timer;
    private readonly object _gate = new();

    public UpdateChecker(Func<bool, UpdateResult> check, Action<UpdateManifest> ready, TimeSpan first, TimeSpan interval, Action<UpdateResult>? settled = null)
    {
        _settled = settled;
        _check = check;
        _ready = ready;
        // The fields are set before the timer exists because its callback runs Run on a pool
        // thread as soon as `first` elapses.
        _timer = new Timer(_ => Run(), null, first, interval);
    }

    /// <summary>Uma de cada vez; se uma procura ainda corre, esta nem arranca.</summary>
    public void Run()
    {
        // A tick that finds the gate taken by a timer or manual check is dropped, not queued, so
        // ticks never pile up behind a slow check.
        if (!Monitor.TryEnter(_gate))
        {
            return;
        }
        try
        {
            Check(manual: false);
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    /// <summary>Procura manual: espera a procura em curso e responde ao menu.</summary>
    public UpdateResult CheckNow()
    {
        // Unlike Run, this waits for a running check to finish, so the menu always gets a result
        // of its own.
        lock (_gate)
        {
            // Check returns null only after logging an exception, so the menu still gets an
            // Unavailable answer.
            return Check(manual: true) ?? new UpdateResult(UpdateStatus.Unavailable, null, "erro inesperado");
        }
    }

    private UpdateResult? Check(bool manual)
    {
        try
        {
            var result = _check(manual);
            if (result.Status == UpdateStatus.Ready && result.Manifest is { } manifest)
            {
                _ready(manifest);
            }
            // _settled sees every completed result, including UpToDate and Invalid, but not one
            // whose check threw.
            _settled?.Invoke(result);
            return result;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Everything but OutOfMemoryException is swallowed so a failure never escapes onto the
            // timer thread. This includes exceptions from _ready or _settled, which turn the
            // result into null.
            Log.Error("atualizacao", $"A procura de atualizações falhou: {ex.Message}", ex);
            return null;
        }
    }

    public void Dispose() => _timer.Dispose();
}

/// <summary>
/// Quem pode descobrir e aplicar versões novas: nem o modo operador nem a política
/// que desliga as atualizações o permitem.
/// </summary>
public static class UpdateGate
{
    public static bool Locked => OperatorMode.Active || Policy.UpdatesDisabled;

    /// <summary>Se a versão nova pode ser aplicada no arranque.</summary>
    public static bool AllowsApplyAtStartup => !Locked;

    /// <summary>A procura sem autorização não chega a ser feita.</summary>
    public static UpdateResult Search(bool manual, Func<bool, UpdateResult> search) =>
        Locked ? new UpdateResult(UpdateStatus.Unavailable, detail: Policy.UpdatesDisabled ? "política" : "modo operador") : search(manual);

    /// <summary>Falha se as atualizações estão desligadas ou bloqueadas.</summary>
    public static void Require()
    {
        // This is tested before Locked, which also covers the policy, so a policy lock reports the
        // policy message and not the operator one.
        if (Policy.UpdatesDisabled)
        {
            throw new InvalidOperationException(Texts.PolicyNoUpdate);
        }
        if (Locked)
        {
            throw new InvalidOperationException(Texts.OperatorNoUpdate);
        }
    }
}

/// <summary>Os parâmetros de uma procura de atualizações.</summary>
public sealed record UpdateSearch(bool Manual = false, DateTime? NowUtc = null);
