/*
 * CloudDrive talks to the provider's HTTP endpoints with a bearer token taken from a native
 * callback, and CloudSync drives it from native exports that parse an options JSON, build a drive
 * and hand back a JSON result. Library sync first replays moves journalled here, then finds moves
 * made there by matching ids, and then settles each path by comparing local state, the remote item
 * and a per-provider record of the last in-step state. That record is written back only after
 * every path has been tried. Settings sync merges profiles by id and copies their pictures, and
 * WordToPdf borrows OneDrive's conversion through a temporary dot-named upload.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Beldefen.Core;

namespace Beldefen.Engine;

/// <summary>One file or folder in the provider's app folder.</summary>
sealed record RemoteItem(string Path, string Id, bool Folder, DateTimeOffset Modified, string Version);

/// <summary>
/// The provider's app folder through its real endpoints (OneDrive: Microsoft Graph; Dropbox: the
/// v2 API), at the providers' addresses unless BELDEFEN_CLOUD_URL gives another base. The token
/// comes from the caller: a 401 asks once more for a fresh one.
/// </summary>
sealed unsafe class CloudDrive
{
    /// <summary>
    /// Chooses between the two endpoint families in every public method.
    /// </summary>
    readonly bool dropbox;
    /// <summary>
    /// Native token callback: context, refresh flag 1 or 0, output buffer, its capacity and the
    /// written length; a status of 0 with a nonzero length is success.
    /// </summary>
    readonly delegate* unmanaged[Cdecl]<nint, int, byte*, nuint, nuint*, int> tokens;
    readonly nint context;
    readonly string graph, api, content;
    /// <summary>
    /// Cached across requests and cleared after a 401, so the next attempt fetches a new one.
    /// </summary>
    string? token;
    /// <summary>
    /// One shared client; its five-minute timeout covers every request, including large uploads and
    /// downloads.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public CloudDrive(string provider, delegate* unmanaged[Cdecl]<nint, int, byte*, nuint, nuint*, int> tokens, nint context)
    {
        dropbox = provider switch
        {
            "onedrive" => false,
            "dropbox" => true,
            _ => throw new EngineException(CoreFailure.Failed, $"Unknown provider \"{provider}\"."),
        };
        this.tokens = tokens;
        this.context = context;
        // When set, one base replaces all three hosts, so a single server must answer both the
        // Graph path and the two Dropbox paths.
        var base_ = Environment.GetEnvironmentVariable("BELDEFEN_CLOUD_URL")?.TrimEnd('/');
        graph = (base_ ?? "https://graph.microsoft.com") + "/v1.0/me/drive";
        api = (base_ ?? "https://api.dropboxapi.com") + "/2/files";
        content = (base_ ?? "https://content.dropboxapi.com") + "/2/files";
    }

    string Token(bool refresh)
    {
        // The token is read as UTF-8 from the first length bytes of a 16384-byte buffer.
        var output = new byte[16384];
        nuint length = 0;
        int status;
        // The buffer is pinned only for the duration of the native call.
        fixed (byte* o = output) status = tokens(context, refresh ? 1 : 0, o, (nuint)output.Length, &length);
        if (status != 0 || length == 0) throw new EngineException(CoreFailure.NotSignedIn, "No account is signed in.");
        return Encoding.UTF8.GetString(output, 0, (int)length);
    }

    /// <summary>Sends with the token; a 401 asks for a fresh token once and tries again.</summary>
    HttpResponseMessage Send(Func<HttpRequestMessage> make)
    {
        // At most two sends: attempt 0 uses the cached token or asks without refresh; after a 401
        // the token is cleared, attempt 1 asks with refresh 1, and a second 401 throws
        // NotSignedIn.
        for (int attempt = 0; ; attempt++)
        {
            token ??= Token(attempt > 0);
            // A fresh request is built on each attempt because an HttpRequestMessage cannot be
            // sent twice; this is why callers pass a factory.
            using var request = make();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            HttpResponseMessage response;
            try { response = Http.Send(request); }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
            {
                // Timeouts and transport errors become Network failures, which Library's Try does
                // not catch, so they end the whole sync.
                throw new EngineException(CoreFailure.Network, "The provider could not be reached: " + error.Message);
            }
            // Every status other than 401 is handed back, failures included; Body is where they
            // turn into exceptions.
            if (response.StatusCode != HttpStatusCode.Unauthorized) return response;
            response.Dispose();
            token = null;
            if (attempt > 0) throw new EngineException(CoreFailure.NotSignedIn, "The provider refused the sign-in.");
        }
    }

    /// <summary>
    /// Reads the whole body and disposes the response on every path, so callers must not touch the
    /// response afterwards.
    /// </summary>
    static byte[] Body(HttpResponseMessage response)
    {
        using (response)
        {
            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                string message;
                // Graph errors carry error.message and Dropbox errors carry error_summary; if
                // neither is present, a status such as 404 gives "HTTP 404", and a body that is
                // not JSON is used as raw text.
                try { message = (string?)JsonNode.Parse(bytes)?["error"]?["message"] ?? (string?)JsonNode.Parse(bytes)?["error_summary"] ?? $"HTTP {(int)response.StatusCode}"; }
                catch (System.Text.Json.JsonException) { message = Encoding.UTF8.GetString(bytes); }
                throw new EngineException(CoreFailure.Failed, message);
            }
            return bytes;
        }
    }

    static JsonNode Json(HttpResponseMessage response) => JsonNode.Parse(Body(response))!;

    static StringContent JsonContent(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>A path of the app folder as Graph wants it: each part escaped.</summary>
    string Item(string path) => $"{graph}/special/approot:/{string.Join('/', path.Split('/').Select(Uri.EscapeDataString))}:";

    static string Arg(JsonObject arg) =>
        // Dropbox-API-Arg must be ASCII: other letters are escaped.
        string.Concat(arg.ToJsonString().Select(c => c < 128 ? c.ToString() : $"\\u{(int)c:x4}"));

    /// <summary>
    /// Graph children carry only a name, so the path is rebuilt from the parent; when there is no
    /// eTag, the round-trip modified time serves as the version.
    /// </summary>
    RemoteItem OneDriveItem(JsonNode item, string parent)
    {
        var path = parent == "" ? (string)item["name"]! : parent + "/" + (string)item["name"]!;
        var modified = DateTimeOffset.Parse((string)item["lastModifiedDateTime"]!, CultureInfo.InvariantCulture);
        return new(path, (string)item["id"]!, item["folder"] is not null, modified, (string?)item["eTag"] ?? modified.ToString("o"));
    }

    /// <summary>
    /// The leading slash of path_display is trimmed to match relative paths; without
    /// server_modified the time is MinValue, which Save takes as "leave the time alone", and a
    /// missing rev gives an empty version.
    /// </summary>
    static RemoteItem DropboxItem(JsonNode entry) => new(
        ((string)entry["path_display"]!).TrimStart('/'), (string)entry["id"]!, (string)entry[".tag"]! == "folder",
        (string?)entry["server_modified"] is { } at ? DateTimeOffset.Parse(at, CultureInfo.InvariantCulture) : DateTimeOffset.MinValue,
        (string?)entry["rev"] ?? "");

    /// <summary>Everything in the app folder, folders before what they hold.</summary>
    public List<RemoteItem> List()
    {
        var items = new List<RemoteItem>();
        if (dropbox)
        {
            // A single recursive listing of the app folder root.
            var page = Json(Send(() => new HttpRequestMessage(HttpMethod.Post, api + "/list_folder") { Content = JsonContent(new JsonObject { ["path"] = "", ["recursive"] = true }) }));
            while (true)
            {
                // Only file and folder entries are kept, so other tags such as deletions are
                // dropped.
                items.AddRange(page["entries"]!.AsArray().Where(e => (string?)e?[".tag"] is "file" or "folder").Select(e => DropboxItem(e!)));
                // Pages continue with the cursor until has_more is anything but true.
                if ((bool?)page["has_more"] != true) break;
                var cursor = (string)page["cursor"]!;
                page = Json(Send(() => new HttpRequestMessage(HttpMethod.Post, api + "/list_folder/continue") { Content = JsonContent(new JsonObject { ["cursor"] = cursor }) }));
            }
            return items;
        }
        // Depth first: each child is added before a folder is descended into, so a folder always
        // precedes its contents; each level follows @odata.nextLink until no next page is given.
        void Children(string folder)
        {
            // The root is addressed as approot itself; deeper folders are addressed by escaped
            // path.
            string? next = folder == "" ? $"{graph}/special/approot/children" : $"{Item(folder)}/children";
            while (next is { } url)
            {
                var page = Json(Send(() => new HttpRequestMessage(HttpMethod.Get, url)));
                foreach (var child in page["value"]!.AsArray())
                {
                    var item = OneDriveItem(child!, folder);
                    items.Add(item);
                    if (item.Folder) Children(item.Path);
                }
                next = (string?)page["@odata.nextLink"];
            }
        }
        Children("");
        return items;
    }

    public RemoteItem Upload(string path, byte[] bytes)
    {
        if (dropbox)
        {
            // Overwrite mode replaces an existing file at the path instead of failing or renaming.
            var arg = Arg(new JsonObject { ["path"] = "/" + path, ["mode"] = "overwrite", ["mute"] = true });
            return DropboxItem(Json(Send(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, content + "/upload") { Content = new ByteArrayContent(bytes) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                request.Headers.Add("Dropbox-API-Arg", arg);
                return request;
            })));
        }
        // The parent keeps the returned item's Path equal to path, e.g. "Signed/a/b.pdf" gives
        // parent "Signed/a" and "b.pdf" gives "".
        var parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
        return OneDriveItem(Json(Send(() => new HttpRequestMessage(HttpMethod.Put, Item(path) + "/content") { Content = new ByteArrayContent(bytes) })), parent);
    }

    /// <summary>The file's bytes; with "pdf", OneDrive's conversion of it.</summary>
    public byte[] Download(string path, string? format = null)
    {
        if (dropbox)
        {
            var arg = Arg(new JsonObject { ["path"] = "/" + path });
            return Body(Send(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, content + "/download");
                request.Headers.Add("Dropbox-API-Arg", arg);
                return request;
            }));
        }
        // With format "pdf" the query becomes "?format=pdf"; with null the raw bytes come back.
        return Body(Send(() => new HttpRequestMessage(HttpMethod.Get, Item(path) + "/content" + (format is null ? "" : "?format=" + format))));
    }

    /// <summary>
    /// Body is called only so that a failed status throws; for OneDrive the trailing colon of Item
    /// is cut so the DELETE addresses the item itself.
    /// </summary>
    public void Delete(string path)
    {
        if (dropbox) Body(Send(() => new HttpRequestMessage(HttpMethod.Post, api + "/delete_v2") { Content = JsonContent(new JsonObject { ["path"] = "/" + path }) }));
        else Body(Send(() => new HttpRequestMessage(HttpMethod.Delete, Item(path)[..^1])));
    }

    public void Move(RemoteItem item, string to)
    {
        if (dropbox)
        {
            Body(Send(() => new HttpRequestMessage(HttpMethod.Post, api + "/move_v2")
            { Content = JsonContent(new JsonObject { ["from_path"] = "/" + item.Path, ["to_path"] = "/" + to }) }));
            return;
        }
        // OneDrive moves by id: "Signed/x.pdf" gives parent "Signed" and name "x.pdf", while
        // "x.pdf" gives an empty parent under approot.
        var parent = to.Contains('/') ? to[..to.LastIndexOf('/')] : "";
        var body = new JsonObject
        {
            ["parentReference"] = new JsonObject { ["path"] = "/drive/special/approot:/" + parent },
            ["name"] = to[(to.LastIndexOf('/') + 1)..],
        };
        Body(Send(() => new HttpRequestMessage(HttpMethod.Patch, $"{graph}/items/{Uri.EscapeDataString(item.Id)}") { Content = JsonContent(body) }));
    }
}

/// <summary>
/// Two-way sync of the library's To Sign and Signed trees, and of the settings, with the
/// provider's app folder. A record of what was last in step, kept per machine under root's
/// .beldefen folder, tells a deletion from an addition.
/// </summary>
static unsafe class CloudSync
{
    /// <summary>
    /// Only these top-level folders are synced; InTrees matches them as a prefix ending in "/".
    /// </summary>
    static readonly string[] Trees = ["To Sign", "Signed"];

    /// <summary>
    /// One record per provider, so ids and versions from one provider are never compared with
    /// another's.
    /// </summary>
    static string Record(string root, string provider) => Path.Combine(root, ".beldefen", $"sync-{provider}.json");
    /// <summary>
    /// Holds {"moves": [{"from", "to"}]} with paths relative to root and '/' separators, as
    /// JournalMove writes them.
    /// </summary>
    static string Journal(string root) => Path.Combine(root, ".beldefen", "journal.json");

    /// <summary>
    /// A missing file reads as an empty object.
    /// </summary>
    static JsonObject ReadObject(string file) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : [];

    /// <summary>What Library.Walk shows: not dot-named, not hidden, and nothing inside those.</summary>
    static IEnumerable<string> Walk(string directory)
    {
        // The listing is snapshotted before yielding, and hidden or dot-named entries are skipped
        // along with everything below them.
        if (!Directory.Exists(directory)) yield break;
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).ToList())
        {
            if (Path.GetFileName(entry).StartsWith('.') || (File.GetAttributes(entry) & FileAttributes.Hidden) != 0) continue;
            yield return entry;
            if (Directory.Exists(entry)) foreach (var inner in Walk(entry)) yield return inner;
        }
    }

    /// <summary>
    /// Any dot-named part hides a remote path, which keeps WordToPdf's ".beldefen-convert" uploads
    /// out of the sync.
    /// </summary>
    static bool Shown(string path) => path.Split('/').All(p => !p.StartsWith('.'));

    /// <summary>
    /// The tree folder itself, e.g. "Signed", does not match; only paths inside it do.
    /// </summary>
    static bool InTrees(string path) => Trees.Any(t => path.StartsWith(t + "/", StringComparison.Ordinal));

    static string Local(string root, string path) => Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Snapshot of the last in-step state: the remote id and version plus the local size and write
    /// time in ticks.
    /// </summary>
    static JsonObject Step(RemoteItem item, string local) => new()
    {
        ["id"] = item.Id,
        ["version"] = item.Version,
        ["size"] = new FileInfo(local).Length,
        ["written"] = File.GetLastWriteTimeUtc(local).Ticks,
    };

    /// <summary>
    /// Any difference in size or write time counts as a local change; contents are not compared.
    /// </summary>
    static bool ChangedHere(JsonNode step, string local) =>
        (long)step["size"]! != new FileInfo(local).Length || (long)step["written"]! != File.GetLastWriteTimeUtc(local).Ticks;

    static void Write(string file, JsonNode json) => ProfileStore.Write(file, json.ToJsonString());

    /// <summary>
    /// Writing to ".part" first means an interrupted write never takes the real name; the remote
    /// modified time is then stamped on the file so it matches what was recorded.
    /// </summary>
    static void Save(string root, string path, byte[] bytes, DateTimeOffset modified)
    {
        var local = Local(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.WriteAllBytes(local + ".part", bytes);
        File.Move(local + ".part", local, overwrite: true);
        if (modified > DateTimeOffset.MinValue) File.SetLastWriteTimeUtc(local, modified.UtcDateTime);
    }

    internal static JsonObject Library(CloudDrive drive, string provider, string root)
    {
        int uploaded = 0, downloaded = 0, deletedThere = 0, deletedHere = 0, movedThere = 0, movedHere = 0;
        var failures = new List<string>();
        var recordFile = Record(root, provider);
        var steps = ReadObject(recordFile);

        // Per-path failures are collected and the sync goes on; Network and NotSignedIn failures,
        // and any other exception, escape and end the sync before the record is written.
        void Try(string path, Action work)
        {
            try { work(); }
            catch (EngineException error) when (error.Failure is not (CoreFailure.Network or CoreFailure.NotSignedIn)) { failures.Add($"{path}: {error.Message}"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { failures.Add($"{path}: {error.Message}"); }
        }

        // Moves made here, replayed as moves there, then forgotten.
        var journal = ReadObject(Journal(root))["moves"]?.AsArray() ?? [];
        // Dot-named remote paths are dropped before any stage sees them.
        var remote = drive.List().Where(i => Shown(i.Path)).ToDictionary(i => i.Path);
        // A journalled move is replayed only if the source still exists there; the remote map and
        // the record are renamed with it so the later stages see the new path.
        foreach (var move in journal)
        {
            string from = (string)move!["from"]!, to = (string)move["to"]!;
            Try(from, () =>
            {
                if (!remote.TryGetValue(from, out var item)) return;
                drive.Move(item, to);
                remote.Remove(from);
                remote[to] = item with { Path = to };
                if (steps[from] is JsonNode step)
                {
                    steps.Remove(from);
                    steps[to] = step;
                }
                movedThere++;
            });
        }
        // The journal is removed once every entry has been tried, whether or not each move
        // succeeded.
        if (journal.Count > 0) File.Delete(Journal(root));

        // Moves made there: the same id under a new path.
        foreach (var item in remote.Values.Where(i => !i.Folder && InTrees(i.Path)).ToList())
        {
            // A record under another path with the same id means the file was moved there; it is
            // followed only when the old local file exists, the new local path is free, and the
            // old path is gone remotely.
            var old = steps.FirstOrDefault(s => (string?)s.Value?["id"] == item.Id && s.Key != item.Path).Key;
            if (old is null || !File.Exists(Local(root, old)) || File.Exists(Local(root, item.Path)) || remote.ContainsKey(old)) continue;
            Try(old, () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Local(root, item.Path))!);
                File.Move(Local(root, old), Local(root, item.Path));
                // The old record is carried over, so the moved file is not taken for an addition
                // or a deletion.
                steps[item.Path] = steps[old]!.DeepClone();
                steps.Remove(old);
                movedHere++;
            });
        }

        // The "/" lets a tree folder match InTrees; remote folders, empty ones included, are
        // created here.
        foreach (var folder in remote.Values.Where(i => i.Folder && InTrees(i.Path + "/")))
            Directory.CreateDirectory(Local(root, folder.Path));

        // Only local PDFs count, with relative '/' paths matching the remote ones.
        var local = Trees.SelectMany(t => Walk(Path.Combine(root, t)))
            .Where(p => File.Exists(p) && p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            .Select(p => Path.GetRelativePath(root, p).Replace(Path.DirectorySeparatorChar, '/')).ToHashSet();
        var files = remote.Values.Where(i => !i.Folder && InTrees(i.Path)).ToDictionary(i => i.Path);
        // Every path known here, there or in the record, in ordinal order so runs handle paths in
        // the same sequence.
        var paths = local.Concat(files.Keys).Concat(steps.Select(s => s.Key).Where(InTrees)).Distinct().Order(StringComparer.Ordinal).ToList();
        foreach (var path in paths)
        {
            var here = local.Contains(path);
            files.TryGetValue(path, out var there);
            var step = steps[path];
            var file = Local(root, path);
            Try(path, () =>
            {
                if (here && there is not null)
                {
                    // With a record, each side changed if it differs from the snapshot; without
                    // one, both sides start as changed and are settled below.
                    var changedHere = step is null || ChangedHere(step, file);
                    var changedThere = step is null || (string?)step["version"] != there.Version;
                    if (step is null)
                    {
                        // Never in step: the same bytes need no copy; else the newer wins.
                        var theirs = drive.Download(path);
                        // Identical bytes need no copy; a newer remote copy is saved here;
                        // otherwise the local copy wins and is uploaded.
                        if (theirs.AsSpan().SequenceEqual(File.ReadAllBytes(file))) changedHere = changedThere = false;
                        else if (there.Modified > File.GetLastWriteTimeUtc(file)) { Save(root, path, theirs, there.Modified); downloaded++; changedHere = changedThere = false; }
                        else changedThere = false;
                    }
                    // When both changed, the remote copy wins only if it is strictly newer; a tie
                    // uploads the local copy.
                    if (changedHere && changedThere && there.Modified > File.GetLastWriteTimeUtc(file)) changedHere = false;
                    if (changedHere) { there = drive.Upload(path, File.ReadAllBytes(file)); uploaded++; }
                    else if (changedThere) { Save(root, path, drive.Download(path), there.Modified); downloaded++; }
                    // The record is taken from the upload's result, or from the current remote
                    // item after a download or no copy.
                    steps[path] = Step(there, file);
                }
                else if (here)
                {
                    // Recorded and unchanged here but gone there means it was deleted there, so it
                    // is deleted here; otherwise it is new or edited and goes up.
                    if (step is not null && !ChangedHere(step, file))
                    {
                        File.Delete(file);
                        steps.Remove(path);
                        deletedHere++;
                        return;
                    }
                    steps[path] = Step(drive.Upload(path, File.ReadAllBytes(file)), file);
                    uploaded++;
                }
                else if (there is not null)
                {
                    // Recorded at the same version but gone here means it was deleted here, so it
                    // is deleted there; any other version is downloaded.
                    if (step is not null && (string?)step["version"] == there.Version)
                    {
                        drive.Delete(path);
                        steps.Remove(path);
                        deletedThere++;
                        return;
                    }
                    Save(root, path, drive.Download(path), there.Modified);
                    steps[path] = Step(there, file);
                    downloaded++;
                }
                else steps.Remove(path);
            });
        }
        // Records for failed paths are left as they were, so the next run retries them.
        Write(recordFile, steps);
        return new JsonObject
        {
            ["uploaded"] = uploaded, ["downloaded"] = downloaded, ["deletedThere"] = deletedThere, ["deletedHere"] = deletedHere,
            ["movedThere"] = movedThere, ["movedHere"] = movedHere,
            ["failures"] = new JsonArray([.. failures.Select(f => (JsonNode)f)]),
            ["pendingUploads"] = local.Count(p => steps[p] is null && File.Exists(Local(root, p))),
        };
    }

    /// <summary>
    /// The profiles and their pictures with Settings/ in the app folder: merged by id, the newer
    /// modified winning, in the cloud's order with the profiles new here after them. Each side keeps
    /// its own default; each is written only when the other has something new or newer for it.
    /// </summary>
    internal static JsonObject Settings(CloudDrive drive, string folder)
    {
        int downloaded = 0, written = 0;
        var failures = new List<string>();
        Directory.CreateDirectory(folder);
        // Remote items under Settings/, keyed by path.
        var remote = drive.List().Where(i => i.Path.StartsWith("Settings/", StringComparison.Ordinal)).ToDictionary(i => i.Path);
        // Null when the cloud has no profiles.json, so every local profile counts as newer there.
        var theirs = remote.ContainsKey("Settings/profiles.json") ? JsonNode.Parse(drive.Download("Settings/profiles.json"))!.AsObject() : null;
        var ours = ProfileStore.Stored(folder);
        static List<JsonObject> Listed(JsonObject? side) => side?["profiles"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        List<JsonObject> listedHere = Listed(ours), listedThere = Listed(theirs);
        // Each side is keyed by profile id; a duplicate id within one side throws.
        var mine = listedHere.ToDictionary(p => (string)p["id"]!);
        var cloud = listedThere.ToDictionary(p => (string)p["id"]!);
        // The cloud's order comes first, then ids that exist only here.
        var ids = listedThere.Concat(listedHere).Select(p => (string)p["id"]!).Distinct().ToList();
        // Above 0 the cloud's profile is new or newer, below 0 this computer's, 0 in step.
        var newer = ids.ToDictionary(id => id, id => !mine.TryGetValue(id, out var here) ? 1 : !cloud.TryGetValue(id, out var there) ? -1
            : Math.Sign(string.CompareOrdinal((string?)there["modified"], (string?)here["modified"])));
        // The "modified" values are compared as ordinal text, with null sorting first; on a tie,
        // this computer's copy is kept.
        var profiles = new JsonArray([.. ids.Select(id => (newer[id] > 0 ? cloud[id] : mine[id]).DeepClone())]);
        // Each side keeps its own default if it is still among the merged ids, else takes the
        // other side's, else the first id.
        JsonObject State(JsonObject? own, JsonObject? other) => new()
        {
            ["default"] = new[] { (string?)own?["default"], (string?)other?["default"] }.FirstOrDefault(d => d is not null && ids.Contains(d)) ?? ids.FirstOrDefault(),
            ["profiles"] = profiles.DeepClone(),
        };
        // A side is written only when the other has at least one profile that is new or newer for
        // it; the counts are of profiles.
        int cameDown = newer.Values.Count(n => n > 0), goesUp = newer.Values.Count(n => n < 0);
        if (cameDown > 0)
        {
            ProfileStore.Put(folder, State(ours, theirs));
            downloaded += cameDown;
        }
        if (goesUp > 0)
        {
            drive.Upload("Settings/profiles.json", Encoding.UTF8.GetBytes(State(theirs, ours).ToJsonString()));
            written += goesUp;
        }
        // Pictures follow the side whose profile is newer, and go up only when they differ; one only
        // on one side goes to the other.
        foreach (var id in ids)
        {
            var path = $"Settings/images/{id}.png";
            var image = ProfileStore.Image(folder, id);
            try
            {
                // The cloud picture is taken when the cloud's profile is newer or there is none
                // here, and is written only if its bytes differ.
                if (remote.ContainsKey(path) && (newer[id] > 0 || !File.Exists(image)))
                {
                    var bytes = drive.Download(path);
                    if (!File.Exists(image) || !bytes.AsSpan().SequenceEqual(File.ReadAllBytes(image)))
                    {
                        Directory.CreateDirectory(ProfileStore.ImagesFolder(folder));
                        File.WriteAllBytes(image, bytes);
                        downloaded++;
                    }
                }
                else if (File.Exists(image) && (!remote.ContainsKey(path) || newer[id] < 0 && !drive.Download(path).AsSpan().SequenceEqual(File.ReadAllBytes(image))))
                {
                    drive.Upload(path, File.ReadAllBytes(image));
                    written++;
                }
            }
            catch (EngineException error) when (error.Failure == CoreFailure.Failed) { failures.Add($"{path}: {error.Message}"); }
        }
        return new JsonObject { ["downloaded"] = downloaded, ["written"] = written, ["failures"] = new JsonArray([.. failures.Select(f => (JsonNode)f)]) };
    }

    /// <summary>
    /// The provider is checked before the offline flag, so an unknown provider is reported even
    /// when offline.
    /// </summary>
    static CloudDrive Drive(JsonNode options, delegate* unmanaged[Cdecl]<nint, int, byte*, nuint, nuint*, int> token, nint context)
    {
        var drive = new CloudDrive((string?)options["provider"] ?? "", token, context);
        if ((bool?)options["offline"] == true) throw new EngineException(CoreFailure.Network, "Offline.");
        return drive;
    }

    /// <summary>
    /// Options: provider, root and an optional offline flag; the sync result is handed back as JSON
    /// text through resultJson.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_cloud_sync", CallConvs = [typeof(CallConvCdecl)])]
    static int CloudSyncExport(byte* optionsJson, delegate* unmanaged[Cdecl]<nint, int, byte*, nuint, nuint*, int> token, nint context, nint* resultJson, nint* error) =>
        Exports.Run(error, () =>
        {
            var options = JsonNode.Parse(Exports.Text(optionsJson))!;
            var drive = Drive(options, token, context);
            *resultJson = Exports.Give(Library(drive, (string)options["provider"]!, (string)options["root"]!).ToJsonString());
        });

    /// <summary>
    /// Options: provider, folder and an optional offline flag.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_settings_sync", CallConvs = [typeof(CallConvCdecl)])]
    static int SettingsSyncExport(byte* optionsJson, delegate* unmanaged[Cdecl]<nint, int, byte*, nuint, nuint*, int> token, nint context, nint* resultJson, nint* error) =>
        Exports.Run(error, () =>
        {
            var options = JsonNode.Parse(Exports.Text(optionsJson))!;
            var drive = Drive(options, token, context);
            *resultJson = Exports.Give(Settings(drive, (string)options["folder"]!).ToJsonString());
        });

    /// <summary>
    /// A Word document to PDF through OneDrive: uploaded under a temporary name in the app folder,
    /// downloaded converted, and the upload deleted whatever came of it.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_word_to_pdf", CallConvs = [typeof(CallConvCdecl)])]
    static int WordToPdf(byte* word, nuint wordLength, byte* optionsJson, delegate* unmanaged[Cdecl]<nint, int, byte*, nuint, nuint*, int> token, nint context,
        nint* pdf, nuint* pdfLength, nint* error) => Exports.Run(error, () =>
    {
        // The name supplies only the extension of the temporary upload; it defaults to
        // "document.docx".
        var name = (string?)JsonNode.Parse(Exports.Text(optionsJson))!["name"] ?? "document.docx";
        var drive = new CloudDrive("onedrive", token, context);
        // The dot-named folder keeps the upload out of library sync listings, and the GUID keeps
        // parallel conversions apart.
        var temporary = $".beldefen-convert/{Guid.NewGuid():N}{Path.GetExtension(name)}";
        drive.Upload(temporary, Exports.Bytes(word, wordLength));
        try { *pdf = Exports.Give(drive.Download(temporary, "pdf"), pdfLength); }
        finally
        {
            // A failed delete is ignored, so the conversion result or its error stands.
            try { drive.Delete(temporary); }
            catch (EngineException) { }
        }
    });

    [UnmanagedCallersOnly(EntryPoint = "beldefen_cloud_journal_move", CallConvs = [typeof(CallConvCdecl)])]
    static int JournalMove(byte* rootText, byte* fromText, byte* toText, nint* error) => Exports.Run(error, () =>
    {
        // Paths are made full before comparing, so relative and full forms of the same file give
        // one journal entry.
        var root = Path.GetFullPath(Exports.Text(rootText));
        string Relative(string path)
        {
            var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
            // A path outside root is refused: for a root "Lib", "Lib/To Sign/a.pdf" gives "To
            // Sign/a.pdf", while a sibling folder gives ".." and is rejected.
            if (relative.StartsWith("..") || Path.IsPathRooted(relative)) throw new EngineException(CoreFailure.Failed, $"{path} is not in the library.");
            return relative.Replace(Path.DirectorySeparatorChar, '/');
        }
        var journal = ReadObject(Journal(root));
        var moves = journal["moves"]?.AsArray() ?? [];
        // Moves are appended in order, and Library replays them in that order.
        moves.Add((JsonNode)new JsonObject { ["from"] = Relative(Exports.Text(fromText)), ["to"] = Relative(Exports.Text(toText)) });
        journal["moves"] = moves;
        Write(Journal(root), journal);
    });
}
