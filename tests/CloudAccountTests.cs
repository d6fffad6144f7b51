/*
 * Tests CloudAccount's sign-in against a fake token server: the authorization request with its
 * PKCE values, finishing it from a redirect URL, and tokens kept in a sealed file in the account
 * folder and refreshed. It also covers sign-out on a refused refresh or during one. A last test
 * sends a file to the recycle bin and reads the freedesktop trash it lands in.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Beldefen.Core;

namespace Beldefen.Tests;

public class CloudAccountTests
{
    /// <summary>The sign-in server, answered by the test: each request is noted, each answer given.</summary>
    sealed class Server(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Url, string Body)> Asked { get; } = [];

        /// <summary>
        /// HttpClient.Send and SendAsync both end here, so requests made either way are recorded
        /// and answered alike.
        /// </summary>
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancel)
        {
            var body = request.Content?.ReadAsStringAsync(cancel).GetAwaiter().GetResult() ?? "";
            Asked.Add((request.RequestUri!.ToString(), body));
            return answer(request, body);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(Send(request, cancel));
    }

    static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The /me call gets an e-mail address. A refresh_token grant gets "fresh" for an hour.
    /// Anything else, which means the code exchange, gets "first" with refresh token "keep" and
    /// only 30 seconds to live.
    /// </summary>
    static HttpResponseMessage Tokens(HttpRequestMessage request, string body) =>
        request.RequestUri!.AbsolutePath.EndsWith("/me")
            ? Json("{\"mail\": \"jana@example.com\"}")
            : body.Contains("grant_type=refresh_token")
                ? Json("{\"access_token\": \"fresh\", \"expires_in\": 3600}")
                : Json("{\"access_token\": \"first\", \"refresh_token\": \"keep\", \"expires_in\": 30}");

    /// <summary>
    /// The challenge is checked against PKCE's S256 rule: SHA-256 of the verifier in base64url with
    /// no padding. New CloudAccounts on the same folder read the saved sign-in back, and the short
    /// expiry makes the second refresh. The token file shows no plain token, and Unprotect with
    /// other entropy throws.
    /// </summary>
    [Fact]
    public async Task ASignInIsKeptAcrossARestartAndRefreshedWhenItExpires()
    {
        var folder = Temp.Folder();
        var server = new Server(Tokens);
        var account = new CloudAccount(CloudLibrary.Provider.OneDrive, folder, new HttpClient(server));
        var (url, verifier, state) = account.Request();
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Contains("code_challenge=" + challenge, url);
        Assert.Contains("state=" + Uri.EscapeDataString(state), url);

        await account.FinishAsync($"{account.Info.RedirectUri}?code=abc&state={Uri.EscapeDataString(state)}", verifier, state);
        Assert.Contains("code_verifier=" + verifier, server.Asked[0].Body);

        var restarted = new CloudAccount(CloudLibrary.Provider.OneDrive, folder, new HttpClient(server));
        Assert.Equal((true, "jana@example.com"), (restarted.IsSignedIn, restarted.AccountName));
        // 30 seconds left is less than the minute a token must have: it is refreshed.
        Assert.Equal("fresh", restarted.Token(false));
        Assert.Contains("refresh_token=keep", server.Asked[^1].Body);
        Assert.Equal("fresh", new CloudAccount(CloudLibrary.Provider.OneDrive, folder, new HttpClient(server)).Token(false));

        var sealedFile = File.ReadAllBytes(Path.Combine(folder, "onedrive.tokens"));
        Assert.DoesNotContain("fresh", Encoding.Latin1.GetString(sealedFile));
        Assert.Throws<CryptographicException>(() => Dpapi.Unprotect(sealedFile, "other"u8.ToArray()));
    }

    /// <summary>
    /// A redirect whose state differs from the one requested is refused, and error=access_denied
    /// counts as cancelled; neither signs in. The 30-second first token forces a refresh. When that
    /// refresh is answered with invalid_grant, Token throws, the account is signed out and its
    /// token file is deleted.
    /// </summary>
    [Fact]
    public async Task AWrongStateADenialAndARefusedRefreshEachEndTheirWay()
    {
        var account = new CloudAccount(CloudLibrary.Provider.Dropbox, Temp.Folder(), new HttpClient(new Server(Tokens)));
        var (_, verifier, state) = account.Request();
        await Assert.ThrowsAsync<CloudAccount.RefusedException>(() => account.FinishAsync("x://cb?code=abc&state=other", verifier, state));
        await Assert.ThrowsAsync<CloudAccount.CancelledException>(() => account.FinishAsync("x://cb?error=access_denied", verifier, state));
        Assert.False(account.IsSignedIn);

        var folder = Temp.Folder();
        var refusing = new Server((request, body) => body.Contains("refresh_token") ? Json("{\"error\": \"invalid_grant\"}", HttpStatusCode.BadRequest) : Tokens(request, body));
        var expiring = new CloudAccount(CloudLibrary.Provider.OneDrive, folder, new HttpClient(refusing));
        var (_, v, s) = expiring.Request();
        await expiring.FinishAsync($"x://cb?code=abc&state={Uri.EscapeDataString(s)}", v, s);
        Assert.Throws<CloudAccount.NotSignedInException>(() => expiring.Token(false));
        Assert.False(expiring.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(folder, "onedrive.tokens")));
    }

    /// <summary>
    /// The asked semaphore is released once the refresh request reaches the server. The answer
    /// semaphore holds the reply until SignOut has run. The late reply must not sign the account
    /// back in or write the token file again.
    /// </summary>
    [Fact]
    public async Task ASignOutWhileARefreshIsUnderWayStaysSignedOut()
    {
        var folder = Temp.Folder();
        using var asked = new SemaphoreSlim(0);
        using var answer = new SemaphoreSlim(0);
        var slow = new Server((request, body) =>
        {
            if (body.Contains("grant_type=refresh_token")) { asked.Release(); answer.Wait(); }
            return Tokens(request, body);
        });
        var account = new CloudAccount(CloudLibrary.Provider.OneDrive, folder, new HttpClient(slow));
        var (_, verifier, state) = account.Request();
        await account.FinishAsync($"x://cb?code=abc&state={Uri.EscapeDataString(state)}", verifier, state);

        var refreshing = Task.Run(() => account.Token(true));
        await asked.WaitAsync();
        account.SignOut();
        answer.Release();
        await refreshing;
        Assert.False(account.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(folder, "onedrive.tokens")));
    }

    /// <summary>
    /// The trash folder is shared and outlives the test, so a Guid in the name keeps it free and
    /// the file keeps its name there. The info file records the original folder. Sending the now
    /// missing path again throws IOException.
    /// </summary>
    [Fact]
    public void RecyclingTakesAFileOutOfItsFolderIntoTheTrash()
    {
        var folder = Temp.Folder();
        var name = $"recycled {Guid.NewGuid():N}.pdf";
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, [1, 2, 3]);
        RecycleBin.Send(path);
        Assert.False(File.Exists(path));
        var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(trash, "files", name)));
        Assert.Contains("Path=" + folder, File.ReadAllText(Path.Combine(trash, "info", name + ".trashinfo")));
        Assert.Throws<IOException>(() => RecycleBin.Send(path));
    }
}
