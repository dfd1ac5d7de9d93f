namespace Fenvaza.Desktop;

using System;
using System.Collections.Generic;

// Which actions are allowed in each mode. This is the one place the names are
// compared — the bridge and the editor call it.
static class BridgeRequests
{
    // One row per request: whether it may be reached in operator mode, whether
    // it is still available while the license is locked, and whether it writes
    // to disk.
    internal readonly record struct Rule(
        bool OperatorAllowed,
        bool LicenseLockedAllowed,
        bool TouchesDisk);

    /// <summary>
    /// Carried by the RequestException that OperatorRefusal returns for every refused request
    /// except the file round trip.
    /// </summary>
    internal const string OperatorRefusedCode = "operatorMode";

    /// <summary>
    /// Flags run in record order: operator allowed, licence-locked allowed, touches disk. So `Open`
    /// is allowed while locked but refused in operator mode.
    /// </summary>
    static readonly Rule Open = new(false, true, false);
    static readonly Rule Disk = new(false, true, true);
    static readonly Rule Operator = new(true, true, false);
    static readonly Rule OperatorDisk = new(true, true, true);
    /// <summary>
    /// Refused both in operator mode and while the licence is locked.
    /// </summary>
    static readonly Rule Output = new(false, false, true);
    static readonly Rule OperatorOutput = new(true, false, true);

    /// <summary>
    /// Ordinal comparison: request names match case included, so "Print" is an unknown request. A
    /// request missing here is unknown to every check below.
    /// </summary>
    static readonly Dictionary<string, Rule> Table = new(StringComparer.Ordinal)
    {
        ["printers"] = Operator,
        ["print"] = OperatorOutput,
        ["printRaw"] = OperatorOutput,
        ["renderRaster"] = OperatorOutput,
        ["renderPdf"] = Output,
        ["saveFile"] = Output,
        ["converterImagem"] = Open,
        ["gravarHistorico"] = OperatorDisk,
        ["historico"] = Disk,
        ["entradaHistorico"] = Disk,
        ["modoOperador"] = Operator,
        ["gravarModoOperador"] = Disk,
        ["sairModoOperador"] = Operator,
        ["documentosOperador"] = OperatorDisk,
        ["documentoOperador"] = OperatorDisk,
        ["pastasVigiadas"] = Disk,
        ["gravarPastaVigiada"] = Disk,
        ["retirarPastaVigiada"] = Disk,
        ["escolherPastaVigiada"] = Disk,
        ["escolherDocumentoVigiado"] = Disk,
        ["trabalho"] = OperatorDisk,
        ["trabalhoFeito"] = OperatorDisk,
        ["gravarPdfTrabalho"] = Disk,
        ["abrirLote"] = Disk,
        ["gravarLote"] = Disk,
        ["escolherDocumentosLote"] = Disk,
        ["escolherRegistosLote"] = Disk,
        ["lerFicheiroLote"] = Disk,
        ["confiarLote"] = Disk,
        ["pontoLote"] = Disk,
        ["guardarPontoLote"] = Disk,
        ["esquecerPontoLote"] = Disk,
        ["contadores"] = OperatorDisk,
        ["reservarContadores"] = OperatorDisk,
        ["devolverContadores"] = OperatorDisk,
        ["definirContador"] = Disk,
        ["gravarLinguagemImpressora"] = Disk,
        ["acertosImpressoras"] = OperatorDisk,
        ["gravarAcertoImpressora"] = Disk,
        ["nomesImpressoras"] = OperatorDisk,
        ["gravarNomesImpressoras"] = Disk,
        ["fontes"] = OperatorDisk,
        ["ficheiroFonte"] = OperatorDisk,
        ["version"] = Operator,
        ["ready"] = Disk,
        ["associateFiles"] = Disk,
        ["openDialog"] = Disk,
        ["openData"] = Disk,
        ["openDropped"] = Disk,
        ["save"] = Disk,
        ["recentes"] = Disk,
        ["abrirRecente"] = Disk,
        ["retirarRecente"] = Disk,
        ["abrirPasta"] = Disk,
        ["gravarRecuperacao"] = Disk,
        ["ligarOrigem"] = Disk,
        ["lerOrigem"] = Disk,
        ["infoBasesDados"] = Disk,
        ["ligarBaseDados"] = Disk,
        ["escolherFicheiroAccess"] = Disk,
        ["lerBaseDados"] = Disk,
        ["infoWeb"] = Disk,
        ["lerWeb"] = Disk,
        ["log"] = OperatorDisk,
        ["supportInfo"] = Open,
        ["posto"] = Operator,
        ["openLogFolder"] = Disk,
        ["installation"] = Open,
        ["install"] = Disk,
        ["removeOldInstallation"] = Disk,
        ["restartToUpdate"] = Disk,
        ["procurarAtualizacoes"] = Disk,
        ["versoesDeTeste"] = Disk,
        ["arranque"] = Disk,
        ["politica"] = Open,
        ["definicoesHistorico"] = Disk,
        ["enviarRelatorio"] = Disk,
        ["falhaPendente"] = Disk,
        ["falhaVista"] = Disk,
        ["setLanguage"] = Disk,
        ["licenca"] = Operator,
        ["ativarLicenca"] = Disk,
        ["licencaPedirCodigo"] = Open,
        ["licencaEntrar"] = Open,
        ["licencaRenovar"] = Operator,
        // Allowed where the paid features are locked: turning the licence off
        // is what an installation with a spent allotment needs.
        ["licencaDesativar"] = Open,
    };

    internal static IReadOnlyCollection<string> Types => Table.Keys;

    internal static bool IsKnown(string type) => type is not null && Table.ContainsKey(type);

    /// <summary>
    /// Null or unknown names are refused in operator mode.
    /// </summary>
    internal static bool OperatorAllowed(string type) =>
        type is not null && Table.TryGetValue(type, out var rule) && rule.OperatorAllowed;

    /// <summary>
    /// The reverse of the operator check: a null or unknown name passes the licence-lock check.
    /// Only a listed row with the flag off blocks it.
    /// </summary>
    internal static bool LicenseLockedAllowed(string type) =>
        type is null || !Table.TryGetValue(type, out var rule) || rule.LicenseLockedAllowed;

    /// <summary>
    /// Null or unknown names count as not writing to disk.
    /// </summary>
    internal static bool TouchesDisk(string type) =>
        type is not null && Table.TryGetValue(type, out var rule) && rule.TouchesDisk;

    // The exception a request raises in operator mode, or `null` when it is
    // allowed there. The file round trip (`save` / `gravarRecuperacao`) raises
    // an operation failure with the `Texts.OperatorNoSave` wording; everything
    // else gets a request failure carrying the operator-mode code.
    internal static InvalidOperationException? OperatorRefusal(string type)
    {
        // Outside operator mode nothing is refused here, unknown names included.
        if (!OperatorMode.Active || OperatorAllowed(type))
        {
            return null;
        }

        // These two names are matched here by exact string, apart from the table. A renamed row
        // must be renamed here too, or it falls back to the request failure.
        return type is "save" or "gravarRecuperacao"
            ? new InvalidOperationException(Texts.OperatorNoSave)
            : new RequestException(Texts.OperatorRequestRefused, OperatorRefusedCode);
    }
}
