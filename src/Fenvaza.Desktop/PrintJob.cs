namespace Fenvaza.Desktop;


// A request to open a document and print it, filled in by the command line or
// another process.
public sealed record PrintJob(
    string? Document,
    string? Records,
    string? Printer,
    int Copies,
    int Quantity,
    string? Pdf,
    string? Result = null,
    bool Silent = false,
    // Print the batch marker's last-rendered record instead of the first —
    // only what reaches the printer changes, not which file is opened.
    bool Resume = false,
    // Set only when a watcher starts this process, so the process and its
    // window can close themselves when that watcher goes.
    WatchedFolder? Watch = null)
{
    /// <summary>
    /// Worked out from Document on each read, so a `with` copy that changes Document also changes
    /// IsBatch.
    /// </summary>
    public bool IsBatch => DocumentBatches.IsBatch(Document);
}

// A job together with the reason it could not be read, so the reason can
// reach the window as an alert instead of only a log line.
public sealed record JobArguments(PrintJob Job, string? Error);
