using System.Text.Json.Nodes;

namespace Beldefen.Core;

public sealed partial class AddinBridge
{
    /// <summary>
    /// The add-in hands in an attachment: {"item", "conversation", "name", "base64"}. A Word file
    /// is converted first; the PDF goes into To Sign and is shown.
    /// </summary>
    (int, string) HandIn(byte[] body)
    {
        string? item, conversation, name;
        byte[] bytes;
        try
        {
            var payload = JsonNode.Parse(body);
            item = (string?)payload?["item"];
            conversation = (string?)payload?["conversation"];
            name = (string?)payload?["name"];
            bytes = Convert.FromBase64String((string?)payload?["base64"] ?? "");
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            return (400, Json(Failure("payload")));
        }
        if (item is not { Length: > 0 } || conversation is null || name is not { Length: > 0 } || bytes.Length == 0)
            return (400, Json(Failure("payload")));

        // A Word file is handed on as "<stem>.pdf".
        var word = WordConversion.IsWord(name);
        var named = word ? Path.GetFileNameWithoutExtension(name) + ".pdf" : name;
        lock (gate)
        {
            // The same attachment handed in again answers the request already there.
            var known = requests.Values.FirstOrDefault(r => r.Item == item && r.Name == named);
            if (known != null) return (200, Json(StateOf(known)));
        }

        if (word)
        {
            try { bytes = (ConvertWord ?? throw new InvalidOperationException("Word documents cannot be converted here"))(bytes, name); }
            catch (InvalidOperationException error) { return (422, Json(Failure(error.Message))); }
        }
        if (bytes.Length < 5 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            return (422, Json(Failure($"{named} is not a PDF")));

        // Outside the gate: adding reloads the library.
        var path = library().AddToSign(bytes, Path.GetFileNameWithoutExtension(named));
        var request = new Request { Id = Guid.NewGuid().ToString("N"), Item = item, Conversation = conversation, Name = named, ToSign = path };
        lock (gate) requests[request.Id] = request;
        Event($"handed in {named} as {Path.GetFileName(path)}, id {request.Id[..8]}");
        Show?.Invoke(path);
        return (200, Json(StateOf(request)));
    }
}
