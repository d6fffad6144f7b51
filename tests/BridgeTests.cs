/*
 * Runs an AddinBridge over a Library in a temp folder on a free local port and talks to it over
 * HTTP as an add-in would, with an Origin header the bridge checks. Show is pointed at a list, so
 * tests see which files the bridge asks to display. Dispose stops the listener after each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Beldefen.Core;

namespace Beldefen.Tests;

public class BridgeTests : IDisposable
{
    const string Allowed = "https://workstation.example";
    readonly Library library = new(Temp.Folder());
    readonly AddinBridge bridge;
    readonly HttpClient http;
    readonly List<string> shown = [];

    public BridgeTests()
    {
        bridge = new AddinBridge(() => library, "test") { Show = shown.Add };
        var port = SigningTests.FreePort();
        bridge.Start(port);
        http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public void Dispose() => bridge.Stop();

    /// <summary>
    /// Sends the allowed Origin unless another one, or none, is given. An empty answer gives null
    /// instead of a JSON parse error.
    /// </summary>
    async Task<(HttpStatusCode, JsonNode?)> Send(HttpMethod method, string path, string? origin = Allowed, string? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (origin != null) request.Headers.Add("Origin", origin);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text == "" ? null : JsonNode.Parse(text));
    }

    /// <summary>
    /// The JSON posted for an attachment: message item, its conversation, file name and bytes in
    /// base64.
    /// </summary>
    static string HandedIn(string name, byte[] bytes) => new JsonObject
    {
        ["item"] = "item-1", ["conversation"] = "conv-1", ["name"] = name, ["base64"] = Convert.ToBase64String(bytes),
    }.ToJsonString();

    /// <summary>
    /// /ping is sent with no Origin header at all and still answers with the app's name.
    /// </summary>
    [Fact]
    public async Task PingAnswers()
    {
        var (status, body) = await Send(HttpMethod.Get, "/ping", origin: null);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Beldefen", (string?)body!["app"]);
    }

    /// <summary>
    /// The posted PDF is saved byte for byte in To Sign, shown once, and answered with a
    /// 32-character id in state waiting. Lookups by item or by conversation find that id. Once
    /// Signed links the waiting file to a copy, /signed returns the copy's name and bytes.
    /// </summary>
    [Fact]
    public async Task AHandedInPdfLandsInToSignIsListedAndGivesItsSignedCopy()
    {
        var pdf = TestPdf.Page((72, 700, "Invoice"));
        var (status, state) = await Send(HttpMethod.Post, "/documents", body: HandedIn("Invoice.pdf", pdf));
        Assert.Equal(HttpStatusCode.OK, status);
        var id = (string)state!["id"]!;
        Assert.Equal(32, id.Length);
        Assert.Equal("waiting", (string?)state["state"]);
        var waiting = Path.Combine(library.Root, "To Sign", "Invoice.pdf");
        Assert.Equal(pdf, File.ReadAllBytes(waiting));
        Assert.Equal([waiting], shown);

        // The same attachment again answers the same request.
        Assert.Equal(id, (string?)(await Send(HttpMethod.Post, "/documents", body: HandedIn("Invoice.pdf", pdf))).Item2!["id"]);
        foreach (var query in new[] { "item=item-1", "conversation=conv-1" })
            Assert.Equal(id, (string?)(await Send(HttpMethod.Get, "/documents?" + query)).Item2!["documents"]![0]!["id"]);

        var copy = Path.Combine(library.Root, "Signed", "Invoice (signed).pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.WriteAllBytes(copy, pdf);
        bridge.Signed(waiting, copy);
        var (signedStatus, signed) = await Send(HttpMethod.Get, $"/documents/{id}/signed");
        Assert.Equal(HttpStatusCode.OK, signedStatus);
        Assert.Equal("Invoice (signed).pdf", (string?)signed!["name"]);
        Assert.Equal(Convert.ToBase64String(pdf), (string?)signed["base64"]);
    }

    /// <summary>
    /// A foreign Origin gets 403, an item that is a number gets 400 with error "payload", and bytes
    /// that are not a PDF get 422. None of them adds anything to the library.
    /// </summary>
    [Fact]
    public async Task OtherOriginsBadPayloadsAndNonPdfsAreRefused()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/documents?item=x", origin: "https://evil.example")).Item1);
        var (bad, error) = await Send(HttpMethod.Post, "/documents", body: "{\"item\": 1}");
        Assert.Equal(HttpStatusCode.BadRequest, bad);
        Assert.Equal("payload", (string?)error!["error"]);
        Assert.Equal(HttpStatusCode.UnprocessableContent, (await Send(HttpMethod.Post, "/documents", body: HandedIn("a.pdf", "hello"u8.ToArray()))).Item1);
        Assert.Empty(library.Items);
    }
}
