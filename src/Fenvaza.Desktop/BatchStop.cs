using System;

namespace Fenvaza.Desktop;

/// <summary>
/// Onde um lote parou: a linha, o item, o total de itens quando se conhece e o momento.
/// </summary>
public sealed record BatchStop(
    int Line,
    int Item,
    int? Items,
    bool Records,
    DateTime AtUtc);
