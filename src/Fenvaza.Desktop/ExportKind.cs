using System;

namespace Fenvaza.Desktop;

/// <summary>One report kind: its file type, save dialog, and a content check.</summary>
public sealed record ExportKind(string Name, string Extension, string Filter, string Title, Func<byte[], bool> Accepts, string NotAccepted);

/// <summary>One exported report, named and typed for the save dialog.</summary>
public sealed record ExportFile(string FileName, byte[] Content, ExportKind Kind);
