using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beldefen.Core;

/// <summary>Where the library lives for this user on this device.</summary>
public sealed class LibraryPlace
{
    private static readonly JsonSerializerOptions Printed = new() { WriteIndented = true };

    /// <summary>Personal state that never boards a flash drive.</summary>
    public string StateFolder { get; }

    /// <summary>Where the library would live locally without a cloud account.</summary>
    public string DeviceRoot { get; }

    /// <summary>The cloud provider whose folder holds the library, if any.</summary>
    public string? Cloud { get; private set; }

    /// <summary>The folder a move is still copying from, if one is.</summary>
    public string? CopyFrom { get; private set; }

    /// <summary>The name of the folder the library was taken back from.</summary>
    public string? MovedFrom { get; private set; }

    /// <summary>When it was last taken back.</summary>
    public DateTimeOffset? MovedAt { get; private set; }

    private string FilePath => Path.Combine(StateFolder, "library.json");

    public LibraryPlace(string stateFolder, string deviceRoot)
    {
        // Full paths, so UseCloud compares roots in one form.
        StateFolder = Path.GetFullPath(stateFolder);
        DeviceRoot = Path.GetFullPath(deviceRoot);

        var json = Read();
        Cloud = Text(json, "cloud");
        CopyFrom = Text(json, "copyFrom");
        MovedFrom = Text(json, "movedFrom");
        MovedAt = Text(json, "movedAt") is { } at && DateTimeOffset.TryParse(at, out var when)
            ? when : null;
    }

    /// <summary>Per-user app state, kept off the flash drive.</summary>
    public static string DefaultStateFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beldefen");

    /// <summary>The folder the app opens on. Personal state never boards a device.</summary>
    public string Root => Cloud is { } provider ? LocalCopy(provider) : DeviceRoot;

    /// <summary>The copy kept on this computer while the library lives in the cloud.</summary>
    public string LocalCopy(string provider) =>
        Path.Combine(StateFolder, "Cloud", provider.Replace(':', '-'));
    public string AccountsFolder => Path.Combine(StateFolder, "Accounts");
    public string SettingsFolder => Path.Combine(StateFolder, "Settings");

    public void UseCloud(string provider, string place)
    {
        // Root is read before Cloud changes. A move is recorded only when the opened folder really
        // changes, so picking the same provider again keeps an unfinished CopyFrom.
        var from = Root;
        Cloud = provider;
        if (!string.Equals(from, Root, StringComparison.OrdinalIgnoreCase))
        {
            CopyFrom = from;
            MovedFrom = place;
            MovedAt = DateTimeOffset.Now;
        }
        Save();
    }

    public void UseDevice()
    {
        Cloud = null;
        CopyFrom = null;
        MovedFrom = null;
        MovedAt = null;
        Save();
    }

    /// <summary>Finished copying an unfinished move on.</summary>
    public void CopyDone()
    {
        CopyFrom = null;
        Save();
    }

    /// <summary>
    /// A missing or unreadable file, or one that is not a JSON object, reads as empty, so every
    /// field starts null.
    /// </summary>
    private JsonObject Read()
    {
        try
        {
            var text = File.ReadAllText(FilePath);
            return JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    private static string? Text(JsonObject json, string key) =>
        json[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// Reads the file again before writing, so keys this class does not know survive the save. The
    /// text goes to a ".part" file that is then moved over the old one, so a reader sees the old
    /// file or the new one, never half of either.
    /// </summary>
    private void Save()
    {
        var json = Read();
        json["cloud"] = Cloud;
        json["copyFrom"] = CopyFrom;
        json["movedFrom"] = MovedFrom;
        // Round-trip format, which the constructor's TryParse reads back.
        json["movedAt"] = MovedAt?.ToString("o");

        Directory.CreateDirectory(StateFolder);
        var temporary = FilePath + ".part";
        File.WriteAllText(temporary, json.ToJsonString(Printed));
        File.Move(temporary, FilePath, overwrite: true);
    }
}
