namespace Fenvaza.Desktop;

using System.Collections.Generic;

/// <summary>Arquivo de uma linha do lote: o caminho e o caminho relativo.</summary>
public sealed record BatchFileRef(string Path, string RelativePath);

/// <summary>Uma linha do lote de impressão: documento, registros, impressora, cópias e quantidade.</summary>
public sealed record BatchLine(BatchFileRef Document, BatchFileRef Records, string Printer, int Copies, int Quantity);

/// <summary>Lote de impressão: se imprime ao abrir e as linhas, na ordem.</summary>
public sealed record DocumentBatch(bool PrintOnOpen, IReadOnlyList<BatchLine> Lines);
