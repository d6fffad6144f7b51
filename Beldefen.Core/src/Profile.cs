/*
 * Wraps native profile-storage calls. Each method builds a JSON options object, passes it as bytes
 * from Native.C, and checks the returned status and error with Native.Check before reading the
 * result through Native.Take. Load, Save and Restore share Call, which parses the profile list,
 * the default id and the image map into a ProfileList. History and Sync parse their own result
 * shapes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Beldefen.Core;

public sealed record Profile
{
    /// <summary>
    /// A missing id, whether from a constructor or from JSON without "id", gets a fresh upper-case
    /// GUID, so new profiles never share an id.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("certificate")] public string Certificate { get; init; } = "";
    [JsonPropertyName("leftSide")] public string LeftSide { get; init; } = "name";
    [JsonPropertyName("stampLanguage")] public string StampLanguage { get; init; } = "en";
    [JsonPropertyName("showsReasonAndLocation")] public bool ShowsReasonAndLocation { get; init; } = true;
    [JsonPropertyName("reason")] public string? Reason { get; init; } = "";
    [JsonPropertyName("location")] public string? Location { get; init; } = "";
    [JsonPropertyName("timestamp")] public bool Timestamp { get; init; }
    [JsonPropertyName("timestampURL")] public string TimestampURL { get; init; } = "";
    [JsonPropertyName("longTermValidation")] public bool LongTermValidation { get; init; } = true;
    [JsonPropertyName("modified")] public string? Modified { get; init; }
}

public static class Profiles
{
    public static ProfileList Load(string folder, string firstName = "Default") =>
        Call(Native.beldefen_profiles, new JsonObject { ["folder"] = folder, ["firstName"] = firstName });

    /// <summary>
    /// The profiles are serialized with the JsonPropertyName names, so the keys match what Call
    /// reads back.
    /// </summary>
    public static ProfileList Save(string folder, IEnumerable<Profile> profiles, string defaultId) =>
        Call(Native.beldefen_profiles_save, new JsonObject
        {
            ["folder"] = folder,
            ["default"] = defaultId,
            ["profiles"] = JsonSerializer.SerializeToNode(profiles.ToList()),
        });

    public static void SetImage(string folder, string id, byte[] png)
    {
        byte[] options = Native.C(new JsonObject { ["folder"] = folder, ["id"] = id }.ToJsonString());
        // A null image is passed with length 0 instead of failing on png.Length.
        Native.Check(Native.beldefen_profile_image(options, png, (nuint)(png?.Length ?? 0), out nint error), error);
    }

    public static IReadOnlyList<Version> History(string folder)
    {
        Native.Check(Native.beldefen_profiles_history(Native.C(new JsonObject { ["folder"] = folder }.ToJsonString()), out nint result, out nint error), error);
        return JsonNode.Parse(Native.Take(result))!["versions"]!.AsArray()
            .Select(v => new Version((string)v!["date"]!, (string)v["default"]!, JsonSerializer.Deserialize<List<Profile>>(v["profiles"], Json)!))
            .ToList();
    }

    public static ProfileList Restore(string folder, string date) =>
        Call(Native.beldefen_profiles_restore, new JsonObject { ["folder"] = folder, ["date"] = date });

    public static SyncReport Sync(string provider, string root, string folder, Func<bool, string> token, bool? offline = null)
    {
        var options = new JsonObject { ["provider"] = provider, ["root"] = root, ["folder"] = folder };
        // The "offline" key is sent only when the caller gives a value.
        if (offline.HasValue) options["offline"] = offline.Value;
        // This delegate adapts the caller's token function for the native sync call.
        Native.TokenCallback callback = CloudLibrary.TokenCallback(token);
        int status = Native.beldefen_settings_sync(Native.C(options.ToJsonString()), callback, IntPtr.Zero, out nint result, out nint error);
        // Keeps the callback delegate reachable until the native call returns, so the GC cannot
        // collect it while native code may still invoke it.
        GC.KeepAlive(callback);
        Native.Check(status, error);
        return JsonSerializer.Deserialize<SyncReport>(Native.Take(result), Json)!;
    }

    private static ProfileList Call(JsonCall call, JsonObject options)
    {
        // The result handle is read only after Check has accepted the status.
        Native.Check(call(Native.C(options.ToJsonString()), out nint result, out nint error), error);
        JsonNode node = JsonNode.Parse(Native.Take(result))!;
        return new ProfileList(
            JsonSerializer.Deserialize<List<Profile>>(node["profiles"], Json)!,
            (string)node["default"]!,
            JsonSerializer.Deserialize<Dictionary<string, string>>(node["images"], Json) ?? new Dictionary<string, string>());
    }

    /// <summary>
    /// Case-insensitive matching lets "Profiles" or "profiles" bind to the same members when
    /// results are read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public sealed record ProfileList(IReadOnlyList<Profile> All, string Default, IReadOnlyDictionary<string, string> Images)
    {
        /// <summary>
        /// If no profile has the Default id, the first profile is used; an empty list throws here.
        /// </summary>
        public Profile DefaultProfile => All.FirstOrDefault(p => p.Id == Default) ?? All[0];
    }

    public sealed record Version(string Date, string Default, IReadOnlyList<Profile> Profiles);

    public sealed record SyncReport(int Downloaded, int Written, IReadOnlyList<string> Failures);

    private delegate int JsonCall(byte[] options, out nint result, out nint error);
}
