/*
 * Runs a small HTTP/1.1 server on the loopback interface so an add-in can hand documents in for
 * signing, ask about their state, fetch the signed copy and track replies. Start binds the
 * listener and AcceptAsync serves each connection once on the thread pool: ReadAsync parses one
 * request, Answer routes it through Answered and logs a summary, and RespondAsync writes a JSON
 * reply and closes the connection. The request table, the add-in trace, the event list and the log
 * file are shared across connections and guarded by the single lock gate. The host calls Signed
 * when a document has been saved signed, and later GETs report it as signed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Beldefen.Core;

public sealed partial class AddinBridge
{
    /// <summary>
    /// Default loopback port. Start can be given another port, but Report always prints this one.
    /// </summary>
    public const int Port = 47823;

    /// <summary>
    /// One document handed in by the add-in, stored in requests under Id. Id must be at least eight
    /// characters long, because the log lines and Report print Id[..8].
    /// </summary>
    public sealed class Request
    {
        public required string Id { get; init; }
        public required string Item { get; init; }
        public required string Conversation { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Settable because ForgetGone re-points it when the file has moved within To Sign.
        /// </summary>
        public required string ToSign { get; set; }
        /// <summary>
        /// Path of the signed copy. Null means the request is still waiting; only Signed() sets it.
        /// </summary>
        public string? Signed { get; set; }
        /// <summary>
        /// Set by POST documents/{id}/reply, which is accepted only once the request is signed, and
        /// cleared by POST documents/{id}/attached.
        /// </summary>
        public bool ReplyPending { get; set; }
    }

    /// <summary>
    /// Called again on every ForgetGone, so the library root in use at that moment is searched.
    /// </summary>
    readonly Func<Library> library;
    readonly string build;
    /// <summary>
    /// Single lock for requests, trace, Events, the log file and the seen flag.
    /// </summary>
    readonly object gate = new();
    readonly Dictionary<string, Request> requests = [];
    /// <summary>
    /// Lines the add-in posts to /log, capped at the last 100.
    /// </summary>
    readonly List<string> trace = [];
    public string State { get; private set; } = "not started";
    public List<string> Events { get; } = [];
    TcpListener? listener;

    public Action<string>? Show { get; set; }
    public Action<IReadOnlyList<string>>? ShowSeveral { get; set; }
    public Func<byte[], string, byte[]>? ConvertWord { get; set; }
    public string? LogFile { get; init; }
    public string? SeenFile { get; init; }
    /// <summary>
    /// In-memory flag. SeenFile carries the same fact across runs.
    /// </summary>
    bool seen;

    public event Action? AddinSeen;

    /// <summary>
    /// Once SeenFile exists, this stays true in every later run as well.
    /// </summary>
    public bool IsAddinSeen => seen || (SeenFile != null && File.Exists(SeenFile));

    void MarkSeen()
    {
        // Checked and set under the lock, so connections arriving together fire it once.
        lock (gate)
        {
            if (IsAddinSeen) return;
            seen = true;
        }

        // Only the first caller gets past the check above. The file write, event and AddinSeen
        // handlers run once, outside the lock.
        if (SeenFile != null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)!);
                // The content is a round-trip timestamp; only the file's existence is ever
                // checked.
                File.WriteAllText(SeenFile, DateTimeOffset.Now.ToString("O"));
            }
            catch (IOException) { }
        }

        Event("the add-in called for the first time");
        AddinSeen?.Invoke();
    }

    public AddinBridge(Func<Library> library, string build)
    {
        this.library = library;
        this.build = build;
    }

    /// <summary>
    /// Returns a snapshot of the list, but the Request objects in it are the live, mutable ones.
    /// </summary>
    public IReadOnlyList<Request> Requests { get { lock (gate) return [.. requests.Values]; } }

    void Event(string text)
    {
        // Local time with offset, e.g. "2024-03-05T14:07:09+01:00 forgot ...".
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd'T'HH:mm:ssK} {text}";
        lock (gate)
        {
            Events.Add(line);
            // Memory keeps only the last 300 events; the log file is appended without limit, one
            // writer at a time under the lock, and write failures are dropped.
            if (Events.Count > 300) Events.RemoveRange(0, Events.Count - 300);

            if (LogFile != null)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!); File.AppendAllText(LogFile, line + Environment.NewLine); }
                catch (IOException) { }
            }
        }
    }

    public void Start(int port = Port)
    {
        // A second Start while a listener exists does nothing.
        if (listener != null) return;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            State = "listening";
        }
        catch (SocketException error)
        {
            // If the bind fails, for example because the port is taken, the bridge stays unbound
            // with the reason in State, and Start can be called again.
            listener = null;
            State = "not listening – " + error.Message;
            Event($"HTTP 127.0.0.1:{port} {State}");
            return;
        }

        Event($"HTTP 127.0.0.1:{port} listening");
        // The accept loop is not awaited; it runs until Stop.
        _ = AcceptAsync(listener);
    }

    public void Stop()
    {
        // Stopping the listener makes the pending accept throw, which ends the AcceptAsync loop.
        listener?.Stop();
        listener = null;
        State = "stopped";
    }

    async Task AcceptAsync(TcpListener on)
    {
        while (true)
        {
            TcpClient client;
            try { client = await on.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is ObjectDisposedException or SocketException) { break; }
            // Each connection is served on the thread pool, so a slow client does not hold up the
            // next accept.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    sealed record HttpRequest(string Method, string Path, string? Origin, byte[] Body);

    async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 30000;

                // Null when the peer closes before a complete request arrives or sends more than
                // 60 MiB.
                var request = await ReadAsync(stream);
                if (request == null) return;

                // Network errors during the read or the reply end the connection without a
                // response.
                var (status, body) = Answer(request.Method, request.Path, request.Origin, request.Body);
                await RespondAsync(stream, status, body, request.Origin);
            }
            catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Accumulates bytes until the blank line after the headers appears, parses the request line
    /// and headers once, then keeps reading until Content-Length body bytes have arrived. A missing
    /// or unparsable Content-Length means an empty body.
    /// </summary>
    static async Task<HttpRequest?> ReadAsync(NetworkStream stream)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[65536];
        int headerEnd = -1, length = 0;
        string method = "", path = "";
        string? origin = null;
        byte[] data;

        while (true)
        {
            int n = await stream.ReadAsync(chunk);
            if (n == 0) return null;
            buffer.Write(chunk, 0, n);
            if (buffer.Length > 60 * 1024 * 1024) return null;

            // GetBuffer exposes the internal array, which can be longer than the data written.
            // That is why the search is bounded to buffer.Length and the body slice to length.
            data = buffer.GetBuffer();
            if (headerEnd < 0)
            {
                headerEnd = IndexOf(data, (int)buffer.Length, "\r\n\r\n"u8);
                if (headerEnd < 0) continue;

                // Header names are lowercased so they match case-insensitively. Only
                // Content-Length and Origin are kept.
                var lines = Encoding.UTF8.GetString(data, 0, headerEnd).Split("\r\n");
                var requestLine = lines[0].Split(' ');
                method = requestLine.ElementAtOrDefault(0) ?? "";
                path = requestLine.ElementAtOrDefault(1) ?? "";
                foreach (var header in lines.Skip(1))
                {
                    var colon = header.IndexOf(':');
                    if (colon < 0) continue;
                    var name = header[..colon].Trim().ToLowerInvariant();
                    var value = header[(colon + 1)..].Trim();
                    if (name == "content-length") int.TryParse(value, out length);
                    if (name == "origin") origin = value;
                }
            }

            // Example: headers end at 100 and 150 bytes are buffered, so 150 − 104 = 46 body bytes
            // are present. A Content-Length of 46 finishes the read; any bytes past length are
            // ignored.
            if (buffer.Length - (headerEnd + 4) >= length) break;
        }

        return new HttpRequest(method, path, origin, data.AsSpan(headerEnd + 4, length).ToArray());
    }

    static int IndexOf(byte[] bytes, int count, ReadOnlySpan<byte> needle)
        => bytes.AsSpan(0, count).IndexOf(needle);

    static async Task RespondAsync(NetworkStream stream, int status, string body, string? origin)
    {
        var payload = Encoding.UTF8.GetBytes(body);
        // Content-Length counts the UTF-8 bytes of the body, not its characters.
        var head = new StringBuilder($"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\n");
        // CORS headers go out only for an allowed origin, echoing that exact origin. Vary: Origin
        // keeps caches from reusing the reply for another origin, and Allow-Private-Network lets
        // the browser's preflight reach loopback.
        if (origin != null && AllowedOrigins.Contains(origin))
        {
            head.Append($"Access-Control-Allow-Origin: {origin}\r\nVary: Origin\r\n")
                .Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\n")
                .Append("Access-Control-Allow-Private-Network: true\r\n");
        }
        // One request per connection; the client must reconnect for the next one.
        head.Append("Connection: close\r\n\r\n");

        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
        await stream.WriteAsync(payload);
    }

    /// <summary>
    /// Statuses not listed get the reason phrase "Error".
    /// </summary>
    static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        409 => "Conflict",
        422 => "Unprocessable Content",
        _ => "Error"
    };

    public (int, string) Answer(string method, string path, string? origin, byte[] body)
    {
        var (status, json) = Answered(method, path, origin, body);

        // Calls to /log and preflights are left out of the event log.
        if (path != "/log" && method != "OPTIONS")
        {
            var summary = "";
            if (JsonNode.Parse(json) is JsonObject reply)
            {
                if (reply["documents"] is JsonArray all)
                    summary = $" – {all.Count} document(s): {string.Join(", ", all.Select(d => $"{d?["name"]} {d?["state"]}{(d?["replyPending"]?.GetValue<bool>() == true ? " reply-pending" : "")}"))}";
                else if (reply["error"] is { } error)
                    summary = $" – {error}";
                else if (reply["base64"] != null)
                    summary = $" – {reply["name"]} ({json.Length / 1024} kB)";
            }
            // The query string is dropped from the logged path.
            Event($"{method} {path.Split('?')[0]} from {origin ?? "no origin"} → {status}{summary}");
        }

        return (status, json);
    }

    static string Json(object value) => value is JsonNode node ? node.ToJsonString() : "{}";
    static JsonObject Failure(string? error = null) => error == null ? new() { ["ok"] = false } : new() { ["ok"] = false, ["error"] = error };

    /// <summary>
    /// Matched exactly, scheme included. An allowed origin is required for every route except
    /// /ping, POST /log and OPTIONS, and it also gates MarkSeen and the CORS headers.
    /// </summary>
    public static readonly string[] AllowedOrigins =
    [
        "https://workstation.example",
        "https://app.example",
        "https://signing.example",
    ];

    (int, string) Answered(string method, string path, string? origin, byte[] body)
    {
        if (origin != null && AllowedOrigins.Contains(origin) && method != "OPTIONS") MarkSeen();
        // Any preflight gets 204 with an empty body, whatever its path or origin.
        if (method == "OPTIONS") return (204, "");

        if (path == "/ping")
            return (200, Json(new JsonObject { ["app"] = "Beldefen", ["build"] = build, ["pid"] = Environment.ProcessId, ["ok"] = true, ["platform"] = "windows" }));

        if (path == "/log")
        {
            if (method == "POST")
            {
                // Keeps at most the first 500 bytes of what the add-in posts. Any origin, or none,
                // may post here, but reading the trace needs an allowed origin.
                var text = Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 500));
                lock (gate)
                {
                    trace.Add($"{DateTime.Now:HH:mm:ss} [{origin ?? "no origin"}] {text}");
                    if (trace.Count > 100) trace.RemoveRange(0, trace.Count - 100);
                }
                return (200, Json(new JsonObject { ["ok"] = true }));
            }
            if (origin == null || !AllowedOrigins.Contains(origin)) return (403, Json(Failure()));
            lock (gate) return (200, Json(new JsonObject { ["lines"] = new JsonArray([.. trace.Select(l => (JsonNode)l)]) }));
        }

        if (origin == null || !AllowedOrigins.Contains(origin)) return (403, Json(Failure("origin")));

        var parts = path.Split('?', 2);
        var query = parts.Length > 1 ? parts[1] : "";
        var segments = parts[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Runs before every routed call, so the replies do not list requests whose files have
        // vanished.
        ForgetGone();

        if (method == "POST" && segments is ["batch"]) return StartBatch(body);
        if (segments.FirstOrDefault() != "documents") return (404, Json(Failure()));

        lock (gate)
        {
            switch (method)
            {
                // POST /documents leaves the switch and reaches HandIn after the lock is released.
                case "POST" when segments.Length == 1:
                    break;
                case "GET" when segments.Length == 1:
                {
                    var item = Query("item");
                    var conversation = Query("conversation");
                    // item takes precedence. conversation counts only when non-empty, and with
                    // neither parameter the list is empty.
                    var found = requests.Values.Where(r => item != null ? r.Item == item : conversation is { Length: > 0 } && r.Conversation == conversation);
                    return (200, Json(new JsonObject { ["documents"] = new JsonArray([.. found.Select(r => (JsonNode)StateOf(r))]) }));
                }
                case "GET" when segments.Length == 2:
                    return requests.TryGetValue(segments[1], out var one) ? (200, Json(StateOf(one))) : (404, Json(Failure()));
                case "GET" when segments.Length == 3 && segments[2] == "signed":
                    if (!requests.TryGetValue(segments[1], out var doc) || doc.Signed == null || !File.Exists(doc.Signed)) return (404, Json(Failure()));
                    return (200, Json(new JsonObject { ["name"] = Path.GetFileName(doc.Signed), ["base64"] = Convert.ToBase64String(File.ReadAllBytes(doc.Signed)) }));
                case "POST" when segments.Length == 3 && segments[2] == "reply":
                    if (!requests.TryGetValue(segments[1], out var asked) || asked.Signed == null) return (404, Json(Failure("not signed yet")));
                    asked.ReplyPending = true;
                    return (200, Json(new JsonObject { ["ok"] = true }));
                case "POST" when segments.Length == 3 && segments[2] == "attached":
                    // An unknown id still gets ok, so repeating this call does no harm.
                    if (requests.TryGetValue(segments[1], out var done)) done.ReplyPending = false;
                    return (200, Json(new JsonObject { ["ok"] = true }));
                default:
                    return (404, Json(Failure()));
            }
        }

        return HandIn(body);

        // Takes the first key=value pair, turns '+' into a space, then unescapes. Example:
        // "item=a%2Bb+c" becomes "a%2Bb c", then "a+b c".
        string? Query(string key)
        {
            var pair = query.Split('&').FirstOrDefault(p => p.StartsWith(key + "="));
            if (pair == null) return null;
            return Uri.UnescapeDataString(pair[(key.Length + 1)..].Replace('+', ' '));
        }
    }

    /// <summary>
    /// The state is "signed" once Signed is set, otherwise "waiting". signedName is added only when
    /// signed.
    /// </summary>
    static JsonObject StateOf(Request request)
    {
        var state = new JsonObject
        {
            ["id"] = request.Id,
            ["name"] = request.Name,
            ["state"] = request.Signed != null ? "signed" : "waiting",
            ["replyPending"] = request.ReplyPending
        };
        if (request.Signed != null) state["signedName"] = Path.GetFileName(request.Signed);
        return state;
    }

    /// <summary>Remove requests whose file is gone.</summary>
    public void ForgetGone()
    {
        // For an unsigned request whose file is gone, a freshly reloaded Library is searched for
        // To Sign items with the same file name, ignoring case. Exactly one match is followed;
        // none or several drop the request. A request whose signed copy is gone is dropped without
        // any search. The list is copied so entries can be removed while looping. Event takes gate
        // again, which is allowed because the lock is re-entrant.
        lock (gate)
        {
            foreach (var request in requests.Values.ToList())
            {
                var file = request.Signed ?? request.ToSign;
                if (File.Exists(file)) continue;
                if (request.Signed == null)
                {
                    var fresh = new Library(library().Root);
                    fresh.Reload();
                    var matches = fresh.Items.Where(i => i.Kind == Library.Kind.ToSign && string.Equals(Path.GetFileName(i.Path), Path.GetFileName(file), StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count == 1)
                    {
                        request.ToSign = matches[0].Path;
                        Event($"{request.Name} moved in To Sign, followed to {matches[0].Path}");
                        continue;
                    }
                }
                requests.Remove(request.Id);
                Event($"forgot {request.Name}, id {request.Id[..8]} – {(request.Signed == null ? "the original" : "the signed copy")} is no longer in the library");
            }
        }
    }

    (int, string) StartBatch(byte[] body)
    {
        JsonNode? payload;
        try { payload = JsonNode.Parse(body); }
        catch (System.Text.Json.JsonException) { payload = null; }
        if (payload?["ids"] is not JsonArray ids) return (400, Json(Failure("payload")));

        List<Request> picked;
        lock (gate)
            picked = [.. ids.Select(id => (string?)id).Where(id => id != null && requests.ContainsKey(id)).Select(id => requests[id!]).Where(r => r.Signed == null)];
        if (picked.Count == 0) return (409, Json(Failure("nothing to sign")));

        Event($"Sign Several of {picked.Count}: {string.Join(", ", picked.Select(r => r.Name))}");

        // Called outside the lock. If ShowSeveral is unset, only the first document is shown,
        // although count reports all of them.
        if (picked.Count == 1 || ShowSeveral == null) Show?.Invoke(picked[0].ToSign);
        else ShowSeveral([.. picked.Select(r => r.ToSign)]);

        return (200, Json(new JsonObject { ["ok"] = true, ["count"] = picked.Count }));
    }

    /// <summary>Called when the client has signed and saved the document.</summary>
    public void Signed(string original, string copy)
    {
        lock (gate)
        {
            // Paths are compared fully resolved and ignoring case, and only unsigned requests are
            // considered. An unknown original, or one already signed, leaves everything unchanged.
            var request = requests.Values.FirstOrDefault(r => r.Signed == null && string.Equals(Path.GetFullPath(r.ToSign), Path.GetFullPath(original), StringComparison.OrdinalIgnoreCase));
            if (request == null) return;
            request.Signed = copy;
            Event($"signed {request.Name} as {Path.GetFileName(copy)}, id {request.Id[..8]}");
        }
    }

    /// <summary>
    /// Builds a plain-text diagnostic: the listener state, each request sorted by name, the recent
    /// event lines and the add-in trace.
    /// </summary>
    public string Report()
    {
        var lines = new List<string>
        {
            $"Beldefen {build} · Outlook bridge",
            $"HTTP 127.0.0.1:{Port} {State}",
            "",
            $"Documents handed in since Beldefen started ({Requests.Count}):"
        };
        foreach (var r in Requests.OrderBy(r => r.Name))
            lines.Add($"· {r.Name} – {(r.Signed == null ? "waiting" : "signed as " + Path.GetFileName(r.Signed))}{(r.ReplyPending ? " – reply asked for, not attached yet" : "")} – id {r.Id[..8]}");

        List<string> log;
        // The log file, when present, is preferred and read under the lock, keeping its last 200
        // lines. Otherwise the in-memory events, at most 300, are used.
        lock (gate) log = LogFile != null && File.Exists(LogFile) ? File.ReadAllLines(LogFile).TakeLast(200).ToList() : [.. Events];
        lines.Add("");
        lines.Add($"What the bridge did (last {log.Count}):");
        lines.AddRange(log);
        lines.Add("");
        lines.Add("What the add-in said (since Beldefen started):");
        lock (gate) lines.AddRange(trace);
        return string.Join(Environment.NewLine, lines);
    }
}
