using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Beldefen.Core;

/// The shared cloud library of BELDEFEN: OneDrive, with the
/// signer's own Microsoft account, and Dropbox for a non-Microsoft one. One folder the
/// signer owns, one code that must not mistake any other machine it appears on for a
/// deletion. All of it is in the engine; this is the marshalling.
public static class CloudLibrary
{
    public enum Provider { OneDrive, Dropbox }

    /// What one run did, so the apps can show a number and fail plainly. Field names must
    /// match the JSON the engine emits.
    public record Report(int Uploaded, int Downloaded, int DeletedThere, int DeletedHere,
        int MovedThere, int MovedHere, IReadOnlyList<string> Failures, int PendingUploads);

    /// <summary>
    /// Case-insensitive, so the engine's names match the record's parameters whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Any provider other than OneDrive is sent as "dropbox".
    /// </summary>
    public static string Key(Provider provider) => provider switch
    {
        Provider.OneDrive => "onedrive",
        _ => "dropbox",
    };

    /// `token` returns the access token: the cached one, or a fresh one when asked to refresh.
    public static Report Sync(Provider provider, string root, Func<bool, string> token) =>
        Sync(Key(provider), root, token);

    public static Report Sync(string provider, string root, Func<bool, string> token, bool? offline = null)
    {
        var request = new JsonObject { ["provider"] = provider, ["root"] = root };
        // A null leaves the key out of the request instead of sending false.
        if (offline != null) request["offline"] = offline.Value;

        var callback = TokenCallback(token);
        int status = Native.beldefen_cloud_sync(
            Native.C(request.ToJsonString()), callback, nint.Zero, out var output, out var error);
        // Keeps the delegate reachable until the native sync returns, since native code may still
        // ask it for a token during the call.
        GC.KeepAlive(callback);
        Native.Check(status, error);
        return JsonSerializer.Deserialize<Report>(Native.Take(output), Json)!;
    }

    /// <summary>
    /// A nonzero refresh asks for a fresh token. Any failure, including an exception from `token`,
    /// returns 1 with length 0, so nothing is thrown across the native boundary.
    /// </summary>
    internal static Native.TokenCallback TokenCallback(Func<bool, string> token) => (_, refresh, output, capacity, out length) =>
    {
        length = 0;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(token(refresh != 0));
            // Capacity counts bytes, so the UTF-8 length is checked, not the character count; an
            // empty token counts as failure.
            if (bytes.Length == 0 || (nuint)bytes.Length > capacity) return 1;
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, output, bytes.Length);
            length = (nuint)bytes.Length;
            return 0;
        }
        catch (Exception) { return 1; }
    };

    /// What a move on this machine went through, written into the library's move journal,
    /// so that the next sync can recognise it as a rename there and not as delete-and-add.
    public static void JournalMove(string root, string from, string to)
    {
        int status = Native.beldefen_cloud_journal_move(
            Native.C(root), Native.C(from), Native.C(to), out var error);
        Native.Check(status, error);
    }
}
