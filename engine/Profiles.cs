using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Beldefen.Core;

namespace Beldefen.Engine;

/// <summary>
/// The signing profiles in the settings folder: profiles.json holds {default, profiles}, images/
/// one PNG per profile id, history/ the states before each change, newest kept.
/// </summary>
static unsafe class ProfileStore
{
    const int Versions = 20;

    static string StateFile(string folder) => Path.Combine(folder, "profiles.json");
    static string HistoryFolder(string folder) => Path.Combine(folder, "history");
    internal static string ImagesFolder(string folder) => Path.Combine(folder, "images");
    internal static string Image(string folder, string id) => Path.Combine(ImagesFolder(folder), id + ".png");

    static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>The options' folder, made when it is missing.</summary>
    static string Folder(JsonNode options)
    {
        var folder = (string?)options["folder"] is { Length: > 0 } given ? given : throw new EngineException(CoreFailure.Failed, "no settings folder");
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static JsonObject? Stored(string folder) =>
        File.Exists(StateFile(folder)) ? JsonNode.Parse(File.ReadAllText(StateFile(folder)))!.AsObject() : null;

    /// <summary>Written through a side file and a move, so a reader never sees half of it.</summary>
    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".part", text);
        File.Move(path + ".part", path, overwrite: true);
    }

    /// <summary>
    /// Stores {default, profiles}: modified is set on each profile that is new or differs from the
    /// stored one; a default naming no profile falls back to the first; the state before a change
    /// is kept as an earlier version; pictures of profiles gone are removed.
    /// </summary>
    internal static JsonObject Store(string folder, string? defaultId, JsonArray profiles)
    {
        var stored = Stored(folder);
        var before = stored?["profiles"]?.AsArray().OfType<JsonObject>().ToDictionary(p => (string)p["id"]!) ?? [];
        var now = Now();
        var list = new JsonArray();
        foreach (var profile in profiles.OfType<JsonObject>().Select(p => (JsonObject)p.DeepClone()))
        {
            var id = (string?)profile["id"] ?? throw new EngineException(CoreFailure.Failed, "a profile has no id");
            profile["modified"] = before.TryGetValue(id, out var old) && Same(old, profile) ? old["modified"]?.DeepClone() : now;
            list.Add((JsonNode)profile);
        }
        var ids = list.Select(p => (string)p!["id"]!).ToList();
        var state = new JsonObject
        {
            ["default"] = defaultId is not null && ids.Contains(defaultId) ? defaultId : ids.FirstOrDefault(),
            ["profiles"] = list,
        };
        if (stored is null || !JsonNode.DeepEquals(stored, state))
        {
            if (stored is not null) KeepVersion(folder, stored);
            Write(StateFile(folder), state.ToJsonString());
        }
        if (Directory.Exists(ImagesFolder(folder)))
            foreach (var picture in Directory.GetFiles(ImagesFolder(folder), "*.png"))
                if (!ids.Contains(Path.GetFileNameWithoutExtension(picture))) File.Delete(picture);
        return state;
    }

    /// <summary>
    /// Stores a state as it is, modified dates included (a restore, a merge from the cloud); the
    /// state it replaces becomes an earlier version.
    /// </summary>
    internal static void Put(string folder, JsonObject state)
    {
        if (Stored(folder) is { } current && !JsonNode.DeepEquals(current, state)) KeepVersion(folder, current);
        Write(StateFile(folder), state.ToJsonString());
    }

    /// <summary>Equal but for when they were modified.</summary>
    internal static bool Same(JsonObject a, JsonObject b)
    {
        var x = (JsonObject)a.DeepClone();
        var y = (JsonObject)b.DeepClone();
        x.Remove("modified");
        y.Remove("modified");
        return JsonNode.DeepEquals(x, y);
    }

    static void KeepVersion(string folder, JsonObject state)
    {
        var version = (JsonObject)state.DeepClone();
        version["date"] = Now();
        var history = HistoryFolder(folder);
        // Named by ticks, so the names sort by time and a second save in the same tick still
        // gets its own file.
        var ticks = DateTime.UtcNow.Ticks;
        while (File.Exists(Path.Combine(history, $"{ticks:D20}.json"))) ticks++;
        Write(Path.Combine(history, $"{ticks:D20}.json"), version.ToJsonString());
        foreach (var old in History(folder).Skip(Versions)) File.Delete(old.Path);
    }

    /// <summary>The earlier versions, newest first.</summary>
    static List<(string Path, JsonObject Version)> History(string folder) =>
        !Directory.Exists(HistoryFolder(folder)) ? []
        : [.. Directory.GetFiles(HistoryFolder(folder), "*.json").OrderDescending()
            .Select(path => (path, JsonNode.Parse(File.ReadAllText(path))!.AsObject()))];

    /// <summary>{profiles, default, images}: images name the PNGs that exist.</summary>
    static string Answer(string folder, JsonObject state)
    {
        var images = new JsonObject();
        foreach (var id in state["profiles"]!.AsArray().Select(p => (string)p!["id"]!))
            if (File.Exists(Image(folder, id))) images[id] = Path.GetFullPath(Image(folder, id));
        return new JsonObject
        {
            ["profiles"] = state["profiles"]!.DeepClone(),
            ["default"] = state["default"]?.DeepClone(),
            ["images"] = images,
        }.ToJsonString();
    }

    static JsonObject Load(string folder, string firstName) => Stored(folder) ?? Store(folder, null,
    [
        new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString().ToUpperInvariant(),
            ["name"] = firstName,
            ["certificate"] = "",
            ["leftSide"] = "name",
            ["stampLanguage"] = "en",
            ["showsReasonAndLocation"] = true,
            ["reason"] = "",
            ["location"] = "",
            ["timestamp"] = false,
            ["timestampURL"] = "",
            ["longTermValidation"] = true,
        },
    ]);

    [UnmanagedCallersOnly(EntryPoint = "beldefen_profiles", CallConvs = [typeof(CallConvCdecl)])]
    static int Profiles(byte* optionsJson, nint* resultJson, nint* error) => Exports.Run(error, () =>
    {
        var options = JsonNode.Parse(Exports.Text(optionsJson))!;
        var folder = Folder(options);
        *resultJson = Exports.Give(Answer(folder, Load(folder, (string?)options["firstName"] ?? "Default")));
    });

    [UnmanagedCallersOnly(EntryPoint = "beldefen_profiles_save", CallConvs = [typeof(CallConvCdecl)])]
    static int ProfilesSave(byte* optionsJson, nint* resultJson, nint* error) => Exports.Run(error, () =>
    {
        var options = JsonNode.Parse(Exports.Text(optionsJson))!;
        var folder = Folder(options);
        var state = Store(folder, (string?)options["default"], options["profiles"]?.AsArray() ?? []);
        *resultJson = Exports.Give(Answer(folder, state));
    });

    [UnmanagedCallersOnly(EntryPoint = "beldefen_profile_image", CallConvs = [typeof(CallConvCdecl)])]
    static int ProfileImage(byte* optionsJson, byte* png, nuint pngLength, nint* error) => Exports.Run(error, () =>
    {
        var options = JsonNode.Parse(Exports.Text(optionsJson))!;
        var image = Image(Folder(options), (string?)options["id"] ?? throw new EngineException(CoreFailure.Failed, "no profile id"));
        // No bytes removes the picture.
        if (png == null || pngLength == 0) File.Delete(image);
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(image)!);
            File.WriteAllBytes(image + ".part", Exports.Bytes(png, pngLength));
            File.Move(image + ".part", image, overwrite: true);
        }
    });

    [UnmanagedCallersOnly(EntryPoint = "beldefen_profiles_history", CallConvs = [typeof(CallConvCdecl)])]
    static int ProfilesHistory(byte* optionsJson, nint* resultJson, nint* error) => Exports.Run(error, () =>
    {
        var folder = Folder(JsonNode.Parse(Exports.Text(optionsJson))!);
        var versions = new JsonArray([.. History(folder).Select(v => (JsonNode)v.Version)]);
        *resultJson = Exports.Give(new JsonObject { ["versions"] = versions }.ToJsonString());
    });

    [UnmanagedCallersOnly(EntryPoint = "beldefen_profiles_restore", CallConvs = [typeof(CallConvCdecl)])]
    static int ProfilesRestore(byte* optionsJson, nint* resultJson, nint* error) => Exports.Run(error, () =>
    {
        var options = JsonNode.Parse(Exports.Text(optionsJson))!;
        var folder = Folder(options);
        var date = (string?)options["date"];
        var version = History(folder).Select(v => v.Version).FirstOrDefault(v => (string?)v["date"] == date)
            ?? throw new EngineException(CoreFailure.Failed, $"There is no earlier version from {date}.");
        var state = new JsonObject { ["default"] = version["default"]?.DeepClone(), ["profiles"] = version["profiles"]!.DeepClone() };
        Put(folder, state);
        *resultJson = Exports.Give(Answer(folder, state));
    });
}
