/*
 * Sends HTTP requests and reads their answers within a total deadline, an idle timeout and a byte
 * cap. CreateHandler and CreateClient build a client without automatic redirects, cookies or its
 * own timeout, optionally behind the system proxy. SendAsync builds a fresh request for each
 * address and follows redirects by hand within a count and an optional approval check. It returns
 * a Reply that carries the response together with the deadline source it armed. The Reply's body
 * is read whole through ReadBodyAsync or streamed through BodyStream, and both go through
 * ReadWithinAsync for every read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Fenvaza.Desktop
{
    // Every outbound connection shares one timeout and one body cap. A
    // misbehaving server must not stall an operation, answer indefinitely, or
    // run the machine out of memory.
    public static class BoundedHttp
    {
        /// <summary>
        /// Total covers the whole exchange, from sending to the last body byte. Idle bounds any
        /// single read, and MaxBytes caps the body bytes read from the content stream.
        /// </summary>
        public sealed record Limits(TimeSpan Total, TimeSpan Idle, long MaxBytes);

        /// <summary>
        /// Deriving from IOException lets a caller that already catches I/O failures also catch a
        /// tripped limit.
        /// </summary>
        public sealed class TooLargeException : IOException
        {
            public TooLargeException(string message) : base(message) { }
        }

        public sealed class TimedOutException : IOException
        {
            public TimedOutException(string message) : base(message) { }
        }

        /// <summary>
        /// With systemProxy false, UseProxy is off and Proxy is null, so connections go direct.
        /// </summary>
        public static HttpClientHandler CreateHandler(bool systemProxy = true) => new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = systemProxy,
            Proxy = systemProxy ? SystemProxy() : null,
            // A hostile server could otherwise answer a few kilobytes that
            // expand into gigabytes after the size check on the wire.
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };

        public static HttpClient CreateClient(HttpMessageHandler handler)
        {
            // The infinite timeout leaves timing to the deadline tokens, so HttpClient's own
            // default cannot cut a download short independently of Limits.Total.
            var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            // ToString(3) keeps major, minor and build, so version 1.4.2 gives the agent
            // "Fenvaza/1.4.2".
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Fenvaza/" + Installer.CurrentVersion.ToString(3));
            return client;
        }

        public static IWebProxy SystemProxy()
        {
            var proxy = WebRequest.GetSystemWebProxy();
            // The proxy authenticates as the signed-in Windows user.
            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            return proxy;
        }

        /// <summary>
        /// Only 301, 302, 303, 307 and 308 count as redirects, so 300 and 304 are returned as they
        /// are.
        /// </summary>
        public static bool IsRedirect(HttpStatusCode code) =>
            code is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.RedirectMethod
                or HttpStatusCode.TemporaryRedirect || (int)code == 308;

        public const string TooManyRedirects = "demasiados redirecionamentos";
        public const string RedirectRefused = "redirecionamento recusado";

        // Follows a redirection by hand. Automatic redirection is off, so an
        // accepted download cannot bounce to a host the caller did not approve.
        public static async Task<Reply> SendAsync(HttpClient client, Uri address,
            Func<Uri, HttpRequestMessage> build, Limits limits, int maxRedirects = 0,
            Func<Uri, Uri, bool>? mayRedirect = null, CancellationToken cancel = default)
        {
            // This source is linked to the caller's token and armed once here. On success it
            // passes to the Reply, so body reads spend the same remaining budget as the redirects
            // did.
            var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            deadline.CancelAfter(limits.Total);
            try
            {
                var current = address;
                for (var hop = 0; ; hop++)
                {
                    HttpResponseMessage response;
                    // A new request is built for each hop because an HttpRequestMessage cannot be
                    // sent twice. It is disposed as soon as its headers arrive.
                    using (var request = build(current))
                        response = await client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
                    // With the default maxRedirects of 0, a 3xx answer is handed back to the
                    // caller unchanged.
                    if (maxRedirects <= 0 || !IsRedirect(response.StatusCode))
                        return new Reply(response, current, limits, deadline, cancel);
                    // A relative Location is resolved against the current address, not the first
                    // one.
                    var next = response.Headers.Location is { } location
                        ? location.IsAbsoluteUri ? location : new Uri(current, location) : null;
                    response.Dispose();
                    // With maxRedirects 2, hops 0 and 1 may redirect, and a third redirect at hop
                    // 2 throws because 3 > 2. A redirect with no Location throws the same error.
                    if (next == null || hop + 1 > maxRedirects)
                        throw new IOException(TooManyRedirects);
                    // mayRedirect sees both the old and the new address. When it is null, any
                    // target is followed.
                    if (mayRedirect != null && !mayRedirect(current, next))
                        throw new IOException(RedirectRefused);
                    current = next;
                }
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested && deadline.IsCancellationRequested)
            {
                // Only expiry of the deadline becomes a timeout; the caller's own cancellation
                // propagates unchanged. On any failure the source is disposed here because no
                // Reply took ownership of it.
                deadline.Dispose();
                throw new TimedOutException($"sem resposta em {limits.Total.TotalSeconds:0} s");
            }
            catch { deadline.Dispose(); throw; }
        }

        // The answer and its deadline travel together. Reading the body
        // afterwards — the usual shape with HttpClient — would start a fresh
        // budget, so a server could extend an hour download by dripping the
        // stream. The connection is open for the whole answer instead.
        public sealed class Reply : IDisposable
        {
            private readonly HttpResponseMessage _response;
            private readonly CancellationTokenSource _deadline;
            private readonly CancellationToken _user;
            private readonly Limits _limits;

            internal Reply(HttpResponseMessage response, Uri address, Limits limits,
                CancellationTokenSource deadline, CancellationToken user)
            {
                _response = response;
                // Address is the final address after any redirects, which may differ from the one
                // requested.
                Address = address;
                _limits = limits;
                _deadline = deadline;
                _user = user;
            }

            public Uri Address { get; }
            public HttpStatusCode StatusCode => _response.StatusCode;
            public bool IsSuccess => _response.IsSuccessStatusCode;
            public long? ContentLength => _response.Content.Headers.ContentLength;
            public string? ContentType => _response.Content.Headers.ContentType?.ToString();

            public async Task<byte[]> ReadAllAsync() => await ReadBodyAsync(_response,
                _limits.MaxBytes, _limits.Idle, _deadline.Token, _user).ConfigureAwait(false);
            /// <summary>
            /// This blocks the calling thread until the whole body is read or a limit trips.
            /// </summary>
            public byte[] ReadAll() => ReadAllAsync().GetAwaiter().GetResult();

            // The owner must keep the reply and dispose both together.
            public Stream OpenBody() =>
                new BodyStream(this, _response.Content.ReadAsStreamAsync().GetAwaiter().GetResult());

            /// <summary>
            /// Unlike ReadBodyAsync, this stream does not reject a declared Content-Length in
            /// advance. It counts bytes after each read instead.
            /// </summary>
            private sealed class BodyStream : Stream
            {
                private readonly Reply _owner;
                private readonly Stream _inner;
                private long _total;

                public BodyStream(Reply owner, Stream inner) { _owner = owner; _inner = inner; }

                public override bool CanRead => true;
                public override bool CanSeek => false;
                public override bool CanWrite => false;
                public override long Length => throw new NotSupportedException();
                public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
                public override void Flush() { }
                public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
                public override void SetLength(long value) => throw new NotSupportedException();
                public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

                public override int Read(byte[] buffer, int offset, int count)
                {
                    var read = ReadWithinAsync(_owner._response, _inner, buffer, offset, count,
                        _owner._limits.Idle, _owner._deadline.Token, _owner._user).GetAwaiter().GetResult();
                    _total += read;
                    // With a cap of 100, a total of 80 followed by a read of 30 throws instead of
                    // returning those 30 bytes.
                    if (_total > _owner._limits.MaxBytes) throw new TooLargeException("resposta demasiado grande");
                    return read;
                }

                protected override void Dispose(bool disposing)
                {
                    // Disposing the stream also disposes the Reply, which releases the response
                    // and the deadline source.
                    if (disposing) { _inner.Dispose(); _owner.Dispose(); }
                    base.Dispose(disposing);
                }
            }

            public void Dispose()
            {
                _response.Dispose();
                _deadline.Dispose();
            }
        }

        // Reads the body under an overall deadline and an idle timeout, and
        // refuses to continue past the cap. The stream is closed when it
        // trips, so a server answering forever cannot hold the request.
        public static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, long max,
            TimeSpan idle, CancellationToken deadline, CancellationToken user = default)
        {
            // An oversized declared length is refused before any byte is read. A body with no
            // declared length still meets the running check below.
            if (response.Content.Headers.ContentLength is { } declared && declared > max)
                throw new TooLargeException("resposta demasiado grande");
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[81920];
            while (true)
            {
                var read = await ReadWithinAsync(response, stream, buffer, 0, buffer.Length,
                    idle, deadline, user).ConfigureAwait(false);
                if (read <= 0) return memory.ToArray();
                // With max 100000, holding 81920 bytes and reading 20000 more gives 101920, which
                // throws before the bytes are written.
                if (memory.Length + read > max) throw new TooLargeException("resposta demasiado grande");
                memory.Write(buffer, 0, read);
            }
        }

        // One read inside both deadlines. A body nobody can drain shows
        // nothing on until then, so the task is observed and the socket freed
        // in the background rather than waited for.
        internal static async Task<int> ReadWithinAsync(HttpResponseMessage response, Stream stream,
            byte[] buffer, int offset, int count, TimeSpan idle, CancellationToken deadline, CancellationToken user)
        {
            // The user token is checked up front because the pending read only receives the
            // deadline token.
            user.ThrowIfCancellationRequested();
            var read = stream.ReadAsync(buffer, offset, count, deadline);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(deadline);
            // The watchdog is linked to the deadline, so when the total deadline expires the delay
            // ends too and WhenAny returns.
            var watchdog = Task.Delay(idle, wait.Token);
            if (await Task.WhenAny(read, watchdog).ConfigureAwait(false) == read)
            {
                // Cancelling the watchdog stops its timer from outliving a read that has finished.
                wait.Cancel();
                try { return await read.ConfigureAwait(false); }
                catch (OperationCanceledException) when (deadline.IsCancellationRequested && !user.IsCancellationRequested)
                { throw new TimedOutException("prazo total esgotado"); }
            }
            // Cancellation is captured before the response is disposed, so the reason for the stop
            // is kept.
            var cancelled = user.IsCancellationRequested;
            // Disposing the response is what breaks a read that is stuck waiting.
            response.Dispose();
            // The abandoned read is observed so that its fault is not left unobserved.
            _ = read.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            if (cancelled) throw new OperationCanceledException(user);
            // The message names the total deadline if that has expired, and the idle timeout
            // otherwise.
            throw new TimedOutException(deadline.IsCancellationRequested
                ? "prazo total esgotado"
                : $"sem dados durante {idle.TotalSeconds:0} s");
        }
    }
}
