// Stand-in for OneDrive and Dropbox (servers that can't be had here): a small working replacement
// serving just the endpoints the engine calls, in each provider's shape, storing the files for
// real in the folder it is given (the app folder) and accepting only the bearer token it was
// started with (anything else gets 401, so the engine's refresh path runs).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Beldefen.Stubs;

public sealed class CloudServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly string folder, token;
    readonly object gate = new();

    /// <summary>The base address to put in BELDEFEN_CLOUD_URL.</summary>
    public string Url { get; }

    /// <summary>How many requests were refused for their token.</summary>
    public int Refused { get; private set; }

    public CloudServer(string folder, int port, string token)
    {
        this.folder = Directory.CreateDirectory(folder).FullName;
        this.token = token;
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Serve(listener, Answer);
    }

    public void Dispose() => listener.Close();

    /// <summary>Answers each request on its own task until the listener closes.</summary>
    internal static async Task Serve(HttpListener listener, Action<HttpListenerContext> answer)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            using var input = new MemoryStream();
            request.InputStream.CopyTo(input);
            var (status, body, type) = request.Headers["Authorization"] != "Bearer " + token
                ? Refuse()
                : Route(request.HttpMethod, request.RawUrl ?? "", request.Headers["Dropbox-API-Arg"], input.ToArray(), response);
            response.StatusCode = status;
            response.ContentType = type;
            response.OutputStream.Write(body);
        }
        catch (Exception error)
        {
            response.StatusCode = 500;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(new JsonObject { ["error"] = new JsonObject { ["message"] = error.Message } }.ToJsonString()));
        }
        finally { response.Close(); }
    }

    (int, byte[], string) Refuse()
    {
        lock (gate) Refused++;
        return Error(401, "InvalidAuthenticationToken");
    }

    static (int, byte[], string) Json(JsonNode node, int status = 200) => (status, Encoding.UTF8.GetBytes(node.ToJsonString()), "application/json");

    static (int, byte[], string) Error(int status, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = message, ["message"] = message }, ["error_summary"] = message }, status);

    string Full(string path)
    {
        var full = Path.GetFullPath(Path.Combine(folder, path.Trim('/')));
        if (!full.StartsWith(folder, StringComparison.Ordinal)) throw new InvalidOperationException("outside the app folder");
        return full;
    }

    // Ids survive moves: kept in a dot file beside the files, which listings leave out.
    Dictionary<string, string> Ids()
    {
        var file = Path.Combine(folder, ".ids.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject().ToDictionary(kv => kv.Key, kv => (string)kv.Value!) : [];
    }

    void SaveIds(Dictionary<string, string> ids) =>
        File.WriteAllText(Path.Combine(folder, ".ids.json"), new JsonObject(ids.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))).ToJsonString());

    string Id(string relative)
    {
        var ids = Ids();
        if (!ids.TryGetValue(relative, out var id))
        {
            ids[relative] = id = Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
            SaveIds(ids);
        }
        return id;
    }

    string Relative(string full) => Path.GetRelativePath(folder, full).Replace('\\', '/');

    static string Version(string full) => File.Exists(full) ? $"{File.GetLastWriteTimeUtc(full).Ticks:x}-{new FileInfo(full).Length:x}" : "folder";

    static string Time(string full) => (File.Exists(full) ? File.GetLastWriteTimeUtc(full) : Directory.GetLastWriteTimeUtc(full)).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

    JsonObject OneDriveItem(string full)
    {
        var item = new JsonObject
        {
            ["id"] = Id(Relative(full)),
            ["name"] = Path.GetFileName(full),
            ["lastModifiedDateTime"] = Time(full),
            ["eTag"] = Version(full),
        };
        if (Directory.Exists(full)) item["folder"] = new JsonObject { ["childCount"] = Directory.EnumerateFileSystemEntries(full).Count() };
        else item["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
        item["size"] = File.Exists(full) ? new FileInfo(full).Length : 0;
        return item;
    }

    JsonObject DropboxEntry(string full) => new()
    {
        [".tag"] = Directory.Exists(full) ? "folder" : "file",
        ["name"] = Path.GetFileName(full),
        ["path_display"] = "/" + Relative(full),
        ["path_lower"] = "/" + Relative(full).ToLowerInvariant(),
        ["id"] = "id:" + Id(Relative(full)),
        ["server_modified"] = Time(full),
        ["rev"] = Version(full),
        ["size"] = File.Exists(full) ? new FileInfo(full).Length : 0,
    };

    /// <summary>
    /// Names starting with a dot, such as the id file, are never listed, though both real services
    /// list such files.
    /// </summary>
    IEnumerable<string> Entries(string directory, bool recursive) =>
        Directory.EnumerateFileSystemEntries(directory).Where(e => !Path.GetFileName(e).StartsWith('.')).Order(StringComparer.Ordinal)
            .SelectMany(e => recursive && Directory.Exists(e) ? [e, .. Entries(e, true)] : new[] { e });

    void Write(string full, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    void Move(string from, string to)
    {
        if (!File.Exists(from) && !Directory.Exists(from)) throw new FileNotFoundException(Relative(from));
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
        var ids = Ids();
        if (ids.Remove(Relative(from), out var id)) ids[Relative(to)] = id;
        SaveIds(ids);
    }

    (int, byte[], string) Route(string method, string raw, string? dropboxArg, byte[] body, HttpListenerResponse response)
    {
        lock (gate)
        {
            var query = raw.Contains('?') ? raw[(raw.IndexOf('?') + 1)..] : "";
            var path = raw.Split('?')[0];
            const string AppRoot = "/v1.0/me/drive/special/approot";
            if (path == AppRoot + "/children" && method == "GET")
                return Json(new JsonObject { ["value"] = new JsonArray([.. Entries(folder, false).Select(e => (JsonNode)OneDriveItem(e))]) });
            if (path.StartsWith(AppRoot + ":/", StringComparison.Ordinal))
            {
                var rest = path[(AppRoot.Length + 2)..];
                var action = rest.EndsWith(":/content") ? "content" : rest.EndsWith(":/children") ? "children" : "";
                var item = Uri.UnescapeDataString(action == "" ? rest.TrimEnd(':') : rest[..rest.LastIndexOf(":/", StringComparison.Ordinal)]);
                var full = Full(item);
                switch (method, action)
                {
                    case ("GET", "children"):
                        if (!Directory.Exists(full)) return Error(404, "itemNotFound");
                        return Json(new JsonObject { ["value"] = new JsonArray([.. Entries(full, false).Select(e => (JsonNode)OneDriveItem(e))]) });
                    case ("PUT", "content"):
                        Write(full, body);
                        return Json(OneDriveItem(full), 201);
                    // Graph answers a content download with a 302 redirect to a download URL. This
                    // stub returns the bytes directly with 200, and it converts only Word .docx
                    // files to PDF.
                    case ("GET", "content"):
                        if (!File.Exists(full)) return Error(404, "itemNotFound");
                        if (query.Contains("format=pdf"))
                        {
                            try { return (200, WordToPdf.Convert(File.ReadAllBytes(full)), "application/pdf"); }
                            catch (Exception error) when (error is InvalidDataException or System.Xml.XmlException or IOException)
                            {
                                return Error(406, "The document could not be converted: " + error.Message);
                            }
                        }
                        return (200, File.ReadAllBytes(full), "application/octet-stream");
                    case ("DELETE", ""):
                        if (Directory.Exists(full)) Directory.Delete(full, true);
                        else if (File.Exists(full)) File.Delete(full);
                        else return Error(404, "itemNotFound");
                        return (204, [], "application/json");
                }
            }
            if (path.StartsWith("/v1.0/me/drive/items/", StringComparison.Ordinal) && method == "PATCH")
            {
                var id = Uri.UnescapeDataString(path["/v1.0/me/drive/items/".Length..]);
                var from = Ids().FirstOrDefault(kv => kv.Value == id).Key;
                if (from is null) return Error(404, "itemNotFound");
                var patch = JsonNode.Parse(body)!;
                var parent = ((string?)patch["parentReference"]?["path"])?.Split("approot:", 2).ElementAtOrDefault(1)?.Trim('/') ?? Path.GetDirectoryName(from)!.Replace('\\', '/');
                var name = (string?)patch["name"] ?? Path.GetFileName(from);
                var to = Full(parent == "" ? name : parent + "/" + name);
                Move(Full(from), to);
                return Json(OneDriveItem(to));
            }

            var arguments = JsonNode.Parse(dropboxArg ?? (body.Length > 0 && path is not "/2/files/upload" ? Encoding.UTF8.GetString(body) : "{}"));
            switch (path)
            {
                // The cursor is just the next offset, and each call lists the folder again. So
                // list_folder/continue does not report changes made since the cursor, as Dropbox
                // does. The page size is fixed at 50, and any limit argument is ignored.
                case "/2/files/list_folder":
                case "/2/files/list_folder/continue":
                    // Pages of 50 entries, the cursor being where the next starts.
                    var all = Entries(Full((string?)arguments?["path"] ?? ""), (bool?)arguments?["recursive"] == true).ToList();
                    var start = path.EndsWith("continue") ? int.Parse((string)arguments!["cursor"]!) : 0;
                    return Json(new JsonObject
                    {
                        ["entries"] = new JsonArray([.. all.Skip(start).Take(50).Select(e => (JsonNode)DropboxEntry(e))]),
                        ["cursor"] = (start + 50).ToString(),
                        ["has_more"] = start + 50 < all.Count,
                    });
                // The stub always overwrites and ignores Dropbox's mode and autorename arguments.
                // Dropbox's default add mode does not replace an existing file that has different
                // content.
                case "/2/files/upload":
                    var target = Full((string)arguments!["path"]!);
                    Write(target, body);
                    return Json(DropboxEntry(target));
                case "/2/files/download":
                    var source = Full((string)arguments!["path"]!);
                    if (!File.Exists(source)) return Error(409, "path/not_found/");
                    response.Headers["Dropbox-API-Result"] = DropboxEntry(source).ToJsonString();
                    return (200, File.ReadAllBytes(source), "application/octet-stream");
                case "/2/files/delete_v2":
                    var gone = Full((string)arguments!["path"]!);
                    if (!File.Exists(gone) && !Directory.Exists(gone)) return Error(409, "path_lookup/not_found/");
                    var metadata = DropboxEntry(gone);
                    if (Directory.Exists(gone)) Directory.Delete(gone, true);
                    else File.Delete(gone);
                    return Json(new JsonObject { ["metadata"] = metadata });
                case "/2/files/move_v2":
                    var moved = Full((string)arguments!["to_path"]!);
                    Move(Full((string)arguments["from_path"]!), moved);
                    return Json(new JsonObject { ["metadata"] = DropboxEntry(moved) });
            }
            return Error(404, "no such endpoint: " + method + " " + path);
        }
    }
}
