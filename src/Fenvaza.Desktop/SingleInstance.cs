using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop;

/// <summary>
/// Only one Fenvaza per Windows user and session. A second one delivers the document to the first.
/// Without this, an operator gets one window per job.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    const int MaxMessageBytes = 64 * 1024;
    const int MaxFiles = 20;
    /// <summary>
    /// One secret per folder, case-insensitive, so every pipe name built in this process uses the
    /// same value.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> Secrets = new(StringComparer.OrdinalIgnoreCase);

    // Space between two attempts at creating the server pipe or serving a request: long enough
    // not to spin, short enough not to block anything while shutting down.
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    // How long a job handed to the open Fenvaza may take before its answer is given up on.
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromHours(6) + TimeSpan.FromMinutes(10);

    readonly Mutex _mutex;

    SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// Uses the user SID when available, otherwise the user name.
    /// </summary>
    static string Name => InstanceName(WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName,
        System.Diagnostics.Process.GetCurrentProcess().SessionId, DesktopSettings.CustomDataFolder);
    static string PipeBase => PipeName(Name, PipeSecret(DesktopSettings.UserFolder));

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafePipeHandle CreateNamedPipe(
        string name, uint openMode, uint pipeMode, uint maxInstances,
        uint outBuffer, uint inBuffer, uint defaultTimeout, ref SecurityAttributes attributes);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(nint pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    readonly CancellationTokenSource _stop = new();
    /// <summary>Segredo do utilizador no nome do pipe: sem ele, o pipe pertence a quem chegar primeiro.</summary>
    public static string PipeName(string name, string secret) => secret.Length == 0 ? name : name + "-" + secret;

    /// <summary>
    /// Segredo do utilizador, usado no nome do pipe: CreateNamedPipe falha quando já existe, mesmo de outro dono.
    /// O ficheiro escreve-se num temporário e renomeia-se: a escrita/leitura entre processos do mesmo sistema não é atómica.
    /// </summary>
    public static string PipeSecret(string folder) => Secrets.GetOrAdd(folder, LoadSecret);

    static string LoadSecret(string folder)
    {
        var file = Path.Combine(folder, "pipe.segredo");
        // Up to 4 attempts, with a 30 ms pause after an IO or access error.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                if (File.Exists(file))
                {
                    var text = File.ReadAllText(file).Trim();
                    // A valid secret is 32 lowercase hex characters (16 bytes); any other content
                    // is deleted and regenerated.
                    if (text.Length == 32 && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) return text;
                    File.Delete(file);
                }
                Directory.CreateDirectory(folder);
                var secret = new byte[16];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                    random.GetBytes(secret);
                var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, BitConverter.ToString(secret).Replace("-", "").ToLowerInvariant());
                // If another process renamed its file first, the move fails and our temp is
                // removed. The next pass then reads the winner's file, so every process ends up
                // with the same secret.
                try { File.Move(temp, file); }
                catch (IOException) { File.Delete(temp); }
            }
            // Another process may have the file open at this moment — try again in a moment.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(30);
            }
        }
        Log.Error("janela única", "Não foi possível guardar o segredo do pipe (pipe.segredo).");
        // An empty secret makes PipeName return the bare instance name.
        return "";
    }

    internal static NamedPipeServerStream CreateServer(string name, PipeDirection direction, int instances,
        PipeSecurity security, bool first)
    {
        // Only the listener's first creation goes through CreateNamedPipe with the first-instance
        // flag. That way creation fails if any process already holds the name, instead of joining
        // its pipe.
        if (!first)
            return new NamedPipeServerStream(name, direction, instances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);

        var descriptor = security?.GetSecurityDescriptorBinaryForm();
        nint pointer = 0;
        try
        {
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)) };
            if (descriptor != null)
            {
                pointer = Marshal.AllocHGlobal(descriptor.Length);
                Marshal.Copy(descriptor, 0, pointer, descriptor.Length);
                attributes.Descriptor = pointer;
            }
            var handle = CreateNamedPipe("\\\\.\\pipe\\" + name,
                (direction == PipeDirection.In ? 1u : 3u) | 0x40000000 | 0x00080000,
                8 /* rejeita clientes remotos */, (uint)(instances == NamedPipeServerStream.MaxAllowedServerInstances ? 255 : instances), 0, 0, 0, ref attributes);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                // Access denied becomes UnauthorizedAccessException, and any other error
                // IOException; both are the exceptions the listen loops retry on.
                if (error == 5) throw new UnauthorizedAccessException(new System.ComponentModel.Win32Exception(error).Message);
                throw new IOException(new System.ComponentModel.Win32Exception(error).Message);
            }
            // The stream takes ownership of the handle, is asynchronous to match the overlapped
            // flag, and is not yet connected.
            return new NamedPipeServerStream(direction, true, false, handle);
        }
        finally
        {
            // The descriptor copy is only needed during the CreateNamedPipe call.
            if (pointer != 0) Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>Confirma que o processo do outro lado do pipe é do mesmo utilizador: o pipe do Windows pode apontar a outro processo.</summary>
    public static bool IsOwnedBy(PipeStream pipe, SecurityIdentifier owner)
    {
        // O token do processo dono tem de ser examinado por dentro, e ser o mesmo utilizador confirma-se depois pela identidade.
        nint process = 0, token = 0;
        try
        {
            // Asks Windows which process serves the pipe, then compares that process's token user
            // with the expected SID.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverProcessId)) return false;
            process = OpenProcess(0x1000, false, serverProcessId); // QUERY_LIMITED_INFORMATION
            if (process == 0 || !OpenProcessToken(process, 0x8, out token)) return false; // TOKEN_QUERY
            using var identity = new WindowsIdentity(token);
            return identity.User is { } user && user.Equals(owner);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.SecurityException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            // Both handles are closed on every path, including the early returns.
            if (token != 0) CloseHandle(token);
            if (process != 0) CloseHandle(process);
        }
    }

    /// <summary>O outro lado do pipe tem de ser outro Fenvaza do mesmo utilizador; caso contrário perde-se o pedido em vez de o entregar a quem não é nosso.</summary>
    static bool ServerIsOurs(PipeStream pipe, string pipeName)
    {
        var me = WindowsIdentity.GetCurrent().User;
        // A null current SID always fails the check, so the request is not delivered.
        if (me != null && IsOwnedBy(pipe, me)) return true;
        Log.Error("janela única", $"O pipe {pipeName} pertence a outro processo; o pedido não foi entregue.");
        return false;
    }

    /// <summary>Formato do nome do Fenvaza do utilizador e sessão, com a marca dos dados quando estes foram movidos.</summary>
    public static string InstanceName(string user, int session, string? dataFolder) =>
        dataFolder == null ? $"Fenvaza-{user}-{session}" : $"Fenvaza-{user}-{session}-{FolderHash(dataFolder)}";

    /// <summary>Marca da pasta de dados, para não misturar Fenvaza com pastas diferentes na mesma sessão.</summary>
    public static string FolderHash(string folder)
    {
        using var sha = SHA256.Create();
        // Upper-casing makes paths that differ only in case give the same mark. The first 8 hash
        // bytes give 16 hex characters.
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(folder.ToUpperInvariant())), 0, 8).Replace("-", "");
    }

    /// <summary>
    /// Returns null when another Fenvaza is already open for this user and session.
    /// </summary>
    public static SingleInstance? TryAcquire()
    {
        // The Local\ namespace confines the mutex to this session; created is false when another
        // process already has the name.
        var mutex = new Mutex(true, @"Local\" + Name, out var created);
        if (created) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>Sends the documents to the first Fenvaza; returns false when there is no first or it does not answer.</summary>
    public static bool Send(IReadOnlyCollection<string> files, bool operatorMode = false)
    {
        try
        {
            AllowSetForegroundWindow(-1); // autoriza o primeiro Fenvaza a trazer a janela para a frente
            var pipeName = PipeBase;
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // If nobody connects within 5 s, the TimeoutException is caught below and the method
            // returns false.
            client.Connect(5000);
            if (!ServerIsOurs(client, pipeName)) return false;
            var payload = System.Text.Encoding.UTF8.GetBytes(RequestText(files, operatorMode));
            // No length prefix: the message ends when the client closes, and the server reads to
            // end of stream.
            client.Write(payload, 0, payload.Length);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Texto enviado ao processo inicial: opções de operador primeiro, documentos a seguir.</summary>
    public static string RequestText(IEnumerable<string> files, bool operatorMode) =>
        string.Join("\n", (operatorMode ? new[] { CliOptions.Operator } : []).Concat(files));

    /// <summary>Recebe o pedido enviado por outro processo do utilizador, com o limite de ficheiros.</summary>
    public static (List<string> Files, bool Operator) ParseRequest(string text)
    {
        // Empty lines are dropped and lines trimmed. The operator option counts wherever it
        // appears, and at most 20 files go on to path checks.
        var lines = text.Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
        var operatorMode = lines.Any(l => CliOptions.Is(l, CliOptions.Operator));
        return (FilesFromArgs(lines
            .Where(l => !CliOptions.Is(l, CliOptions.Operator))
            .Take(MaxFiles).ToList()), operatorMode);
    }

    // falhas sucessivas escrevem no diário uma vez só, e pausa-se de novo para não rodar em vão
    static async Task<int> PauseAfterAsync(Exception ex, string pipe, int failures, CancellationToken token)
    {
        // Only the first of a run of failures is logged; a successful connection resets the count.
        if (failures == 0) Log.Error("janela única", $"O pipe {pipe} falhou: {ex.Message}");
        try { await Task.Delay(RetryDelay, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* shutting down */ }
        return failures + 1;
    }

    /// <summary>Pipe servidor por utilizador; instâncias separadas de sessões distintas não se cruzam.</summary>
    public void Listen(Action<List<string>> onFiles, Action? onOperator = null)
    {
        var user = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException(Texts.WindowsUserUnknown);
        // Only the current user is granted access. CreateNewInstance lets this process create the
        // next server instance.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(user,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));
        var token = _stop.Token;
        var pipeName = PipeBase;
        _ = Task.Run(async () =>
        {
            var failures = 0;
            var first = true;
            // Pipes fechados ou pedidos sem ligação terminam as tentativas e criam outro pipe.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // One inbound instance at a time. Disposing it after each request makes the
                    // next pass create a fresh one.
                    using var server = CreateServer(pipeName, PipeDirection.In, 1, security, first);
                    first = false;
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    failures = 0;
                    using var buffer = new MemoryStream();
                    var chunk = new byte[4096];
                    int read;
                    while ((read = await server.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false)) > 0)
                    {
                        buffer.Write(chunk, 0, read);
                        // Ultrapassado o limite, pára-se de ler e descarta-se o pedido inteiro.
                        if (buffer.Length > MaxMessageBytes) break;
                    }
                    // The loop stops just past 64 KiB, so an oversized request is dropped without
                    // being parsed.
                    if (buffer.Length > MaxMessageBytes) continue; // pacote demasiado grande: descarta-se
                    var (files, operatorMode) = ParseRequest(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
                    // Operador primeiro: com --operator, o mesmo pedido traz a abertura da gestão e o pedido de criar documento.
                    if (operatorMode) onOperator?.Invoke();
                    onFiles(files);
                }
                catch (OperationCanceledException) { break; }
                // O pipe já pode existir: tenta-se de novo depois de uma pausa.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failures = await PauseAfterAsync(ex, pipeName, failures, token).ConfigureAwait(false);
                }
            }
        }, token);
    }

    public static bool TakesValue(string option) => CliOptions.IsStartupWithValue(option);

    /// <summary>Paths from the command line that are real documents: .tix to open, batches, .pub, ZPL, PDF and .json.</summary>
    public static List<string> FilesFromArgs(IList<string> args)
    {
        var files = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // An option that takes a value also skips that value, so it is not read as a path.
            if (TakesValue(arg)) { i++; continue; }
            if (arg.StartsWith("--", StringComparison.Ordinal)) continue;
            if (!IsDocument(arg)) continue;
            // A relative path is sent from the wrong directory to the other process.
            try
            {
                var full = Path.GetFullPath(arg);
                // Files that do not exist are dropped; duplicates are compared case-insensitively.
                if (File.Exists(full) && !files.Contains(full, StringComparer.OrdinalIgnoreCase)) files.Add(full);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException
                                           or System.Security.SecurityException) { }
        }
        return files;
    }

    static bool IsDocument(string path) =>
        path.EndsWith(".tix", StringComparison.OrdinalIgnoreCase)
        || DocumentBatches.IsBatch(path)
        || path.EndsWith(".pub", StringComparison.OrdinalIgnoreCase)
        || DocumentFiles.IsZpl(path) || DocumentFiles.IsPdf(path)
        || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    static string JobPipe => PipeBase + "-trabalhos";

    /// <summary>A first Fenvaza of this user runs, to hand it a job.</summary>
    public static bool IsRunning()
    {
        // Only proves the mutex exists, not that the job pipe is listening; a failed connect still
        // returns null below.
        if (!Mutex.TryOpenExisting(@"Local\" + Name, out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Sends a job to the already-open Fenvaza. Null when there is not one, or it does not answer —
    /// the caller then runs the job itself, in a job window.
    /// </summary>
    public static WatchResult? SendJob(PrintJob job, int connectMs = 3000, TimeSpan? replyTimeout = null)
    {
        if (!IsRunning()) return null;
        NamedPipeClientStream client;
        try
        {
            client = new NamedPipeClientStream(".", JobPipe, PipeDirection.InOut);
            client.Connect(connectMs);
            if (!ServerIsOurs(client, JobPipe)) { client.Dispose(); return null; }
        }
        // The open Fenvaza may not accept the connection in time, or may be gone.
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { return null; }
        using (client)
        {
            // If sending fails, null lets the caller run the job itself.
            try { WriteMessage(client, Json.Serialize(JobRequest(job))); }
            catch (IOException) { return null; }
            try
            {
                // Reads on a worker so the wait can be bounded. A timeout returns a failure and
                // not null, because the other process may already be running the job and the
                // caller would otherwise run it a second time.
                var reading = Task.Run(() => ReadMessage(client));
                if (!reading.Wait(replyTimeout ?? ReplyTimeout))
                {
                    // Observa a falha da leitura que ficou para trás, para não ficar por observar.
                    reading.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    Log.Error("linha de comandos", "O Fenvaza aberto não respondeu a tempo ao trabalho.");
                    return new WatchResult(1, Texts.JobNoReply);
                }
                // A connection closed mid-reply gives null, which becomes IOException and is
                // reported as JobStopped.
                return ReadJobReply(reading.GetAwaiter().GetResult() ?? throw new IOException());
            }
            // O Fenvaza aberto pode terminar a meio da espera.
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
            {
                return new WatchResult(1, Texts.JobStopped);
            }
        }
    }

    public static Dictionary<string, object?> JobRequest(PrintJob job) => new()
    {
        ["documento"] = job.Document,
        ["registos"] = job.Records,
        ["impressora"] = job.Printer,
        ["copias"] = job.Copies,
        ["quantidade"] = job.Quantity,
        ["pdf"] = job.Pdf,
        ["silencioso"] = job.Silent,
        ["continuar"] = job.Resume,
    };

    /// <summary>Job sent by another Fenvaza of the same user: the same definition the command line builds, with valid paths.</summary>
    public static (PrintJob? Job, WatchResult? Error) ReadJobRequest(string json)
    {
        Dictionary<string, object?> fields;
        try { fields = Json.ParseObject(json); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        { return (null, new WatchResult(2, Texts.DataMissing)); }
        var document = Json.GetString(fields, "documento") ?? "";
        // Rebuilds a command line so the job goes through the same CommandLine.Parse rules as a
        // real one.
        var args = new List<string> { CliOptions.Print, document };
        var records = Json.GetString(fields, "registos");
        if (records != null) args.AddRange([CliOptions.Records, records]);
        var printer = Json.GetString(fields, "impressora");
        if (printer != null) args.AddRange([CliOptions.Printer, printer]);
        // Um lote manda cada ficha com as suas cópias: o envio não repete a que vem cruzada com o registo.
        if (!DocumentBatches.IsBatch(document))
        {
            // Copies and quantity default to "1" when absent.
            args.AddRange([CliOptions.Copies, Raw(fields, "copias") ?? "1"]);
            args.AddRange([CliOptions.Quantity, Raw(fields, "quantidade") ?? "1"]);
        }
        if (Json.GetBool(fields, "silencioso")) args.Add(CliOptions.Silent);
        if (Json.GetBool(fields, "continuar")) args.Add(CliOptions.Resume);
        if (Json.GetString(fields, "pdf") is { } pdf) args.AddRange([CliOptions.Pdf, pdf]);
        // Só se aceitam caminhos válidos e absolutos: o outro processo pode ter outra pasta actual.
        for (var i = 1; i < args.Count; i++)
        {
            if (args[i - 1] is CliOptions.Print or CliOptions.Records or CliOptions.Pdf)
            {
                if (!CommandLine.IsValidPath(args[i]))
                    return (null, new WatchResult(2, Texts.JobPathInvalid(args[i - 1], args[i])));
                if (!Path.IsPathRooted(args[i]))
                    return (null, new WatchResult(2, Texts.DataMissing));
            }
        }
        var parsed = CommandLine.Parse(args);
        return parsed.Job is { } job ? (job, null) : (null, new WatchResult(2, parsed.Error ?? ""));
    }

    static string? Raw(Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) && v != null
            ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    public static string JobReply(WatchResult result) =>
        Json.Serialize(new Dictionary<string, object?> { ["codigo"] = result.Code, ["mensagem"] = result.Message });

    public static WatchResult ReadJobReply(string json)
    {
        var fields = Json.ParseObject(json);
        // A missing codigo counts as failure (1).
        return new WatchResult(Json.GetInt(fields, "codigo", 1), Json.GetString(fields, "mensagem") ?? "");
    }

    /// <summary>Pipe where another Fenvaza of the same user hands over a job; the answer is the watcher's result.</summary>
    public void ListenJobs(Func<PrintJob, Task<WatchResult>> run)
    {
        var user = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException(Texts.WindowsUserUnknown);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(user,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));
        var token = _stop.Token;
        var jobPipe = JobPipe;
        _ = Task.Run(async () =>
        {
            var failures = 0;
            var first = true;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Unlimited instances: each connection is served on its own task while the
                    // loop creates the next instance.
                    var server = CreateServer(jobPipe, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, security, first);
                    first = false;
                    try { await server.WaitForConnectionAsync(token).ConfigureAwait(false); }
                    catch { server.Dispose(); throw; }
                    failures = 0;
                    // Cada trabalho é servido à parte, para o pipe continuar a aceitar pedidos.
                    _ = Task.Run(async () =>
                    {
                        using (server)
                        {
                            try
                            {
                                var text = ReadMessage(server);
                                // A truncated or oversized message gets no reply and the
                                // connection is closed.
                                if (text == null) return;
                                var (job, error) = ReadJobRequest(text);
                                WatchResult result;
                                // A request that fails to parse is answered with its error,
                                // without running anything.
                                try { result = error ?? await run(job!).ConfigureAwait(false); }
                                // Uma falha interna do trabalho não pode escapar do bloco de escuta.
                                catch (Exception ex) when (ex is not OutOfMemoryException)
                                {
                                    Log.Error("linha de comandos", ex.Message, ex);
                                    result = new WatchResult(1, ex.Message);
                                }
                                WriteMessage(server, JobReply(result));
                            }
                            catch (IOException) { /* o outro lado fechou a ligação */ }
                        }
                    });
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failures = await PauseAfterAsync(ex, jobPipe, failures, token).ConfigureAwait(false);
                }
            }
        }, token);
    }

    /// <summary>Escreve a mensagem com o comprimento à frente; acima do limite falha com IOException.</summary>
    static void WriteMessage(Stream stream, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        if (bytes.Length > MaxMessageBytes) throw new IOException();
        // 4-byte length prefix in this machine's byte order, which matches ReadMessage because
        // both ends use BitConverter.
        stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>Lê uma mensagem completa, até ao limite de bytes: um comprimento inválido ou uma ligação cortada devolve null.</summary>
    static string? ReadMessage(Stream stream)
    {
        var header = ReadExactly(stream, 4);
        if (header == null) return null;
        var length = BitConverter.ToInt32(header, 0);
        // Negative or over-limit lengths are refused before any buffer is allocated.
        if (length is < 0 or > MaxMessageBytes) return null;
        var body = ReadExactly(stream, length);
        return body == null ? null : System.Text.Encoding.UTF8.GetString(body);
    }

    /// <summary>Lê exactamente o número pedido de bytes, ou null quando a ligação fecha antes.</summary>
    static byte[]? ReadExactly(Stream stream, int count)
    {
        var data = new byte[count];
        var read = 0;
        while (read < count)
        {
            var chunk = stream.Read(data, read, count - read);
            if (chunk == 0) return null;
            read += chunk;
        }
        return data;
    }

    public void Dispose()
    {
        // Cancelling ends both listen loops at their next wait; disposing the mutex gives up this
        // process's handle to the instance name.
        _stop.Cancel();
        _mutex.Dispose();
    }

    // --- atributos de segurança passados a CreateNamedPipe

    [StructLayout(LayoutKind.Sequential)]
    struct SecurityAttributes
    {
        public int Length;
        public nint Descriptor;
        public int InheritHandle;
    }
}
