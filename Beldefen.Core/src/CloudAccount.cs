using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beldefen.Core;

/// <summary>
/// A cloud account Beldefen can use — its sign-in registration and its tokens. There is one of these per provider.
/// </summary>
public sealed class CloudAccount
{
    public CloudAccount(CloudLibrary.Provider provider, string folder, HttpClient? http = null)
    {
        Provider = provider; Info = Registration.For(provider);
        file = Path.Combine(folder, Info.Key + ".tokens");
        // A client passed in is used as it is. The one made here gives up after 60 seconds.
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        tokens = Load(file);
    }

    public CloudLibrary.Provider               Provider { get; }
    public Registration                        Info     { get; }

    private readonly Lock gate = new();

    /// <summary>Whether we hold tokens at all.</summary>
    public bool IsSignedIn
    {
        get
        {
            lock (gate)
            {
                return tokens is not null;
            }
        }
    }

    /// <summary>The address it signed in as, if it is known.</summary>
    public string? AccountName
    {
        get
        {
            lock (gate)
            {
                return tokens?.Account;
            }
        }
    }

    /// <summary>Everything the host needs to start a sign-in.</summary>
    public (string Url, string Verifier, string State) Request()
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var state    = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is the SHA-256 of the verifier's ASCII text, base64url without padding. 32
        // random bytes give 44 base64 characters, and trimming the single "=" leaves 43.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        var query = new Dictionary<string, string>
        {
            ["client_id"]             = Info.ClientId,
            ["response_type"]         = "code",
            ["redirect_uri"]          = Info.RedirectUri,
            ["scope"]                 = Info.Scopes,
            ["code_challenge"]        = challenge,
            ["code_challenge_method"] = "S256",
            ["state"]                 = state,
        };
        // Provider extras go in last, so they can override any standard key above.
        foreach (var (k, v) in Info.Extra)
        {
            query[k] = v;
        }

        var url = Info.AuthorizeUrl + "?" +
                  string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        return (url, verifier, state);
    }

    /// <summary>
    /// Finish a sign-in from the page the browser was sent back to, naming the provider's account as it
    /// goes. The address is best-effort; if it cannot be learned the session keeps what it had.
    /// </summary>
    public async Task FinishAsync(string callback, string verifier, string state)
    {
        var query = Query(callback);
        if (query.TryGetValue("error", out var error))
        {
            if (error == "access_denied")
            {
                throw new CancelledException();
            }
            throw new RefusedException(query.GetValueOrDefault("error_description") ?? error);
        }
        // A missing state is also rejected, because null never equals the state from Request.
        if (query.GetValueOrDefault("state") != state)
        {
            throw new RefusedException("The sign-in page's answer belongs to another sign-in.");
        }
        var code = query.GetValueOrDefault("code") ??
                   throw new RefusedException("The sign-in page returned no code.");

        // Redeem blocks on a synchronous send, so it runs off the caller's thread.
        var redeemed = await Task.Run(() => Redeem(new()
        {
            ["grant_type"]    = "authorization_code",
            ["code"]          = code,
            ["redirect_uri"]  = Info.RedirectUri,
            ["code_verifier"] = verifier,
        }, null));
        // The tokens are stored before the account lookup, so a failed lookup never costs the
        // sign-in. The second Keep rewrites the file with the name added.
        Keep(redeemed);

        try
        {
            Keep(redeemed with { Account = await AccountAsync(redeemed.Access) }, redeemed);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Forget the session, here and there. The library and everything in it are untouched.</summary>
    public void SignOut()
    {
        Tokens? old;
        lock (gate)
        {
            // Tokens and their file are cleared under the lock before the network work, so other
            // threads see the signed-out state at once. The revoke uses the captured access token.
            old    = tokens;
            tokens = null;
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        // Dropbox has a way to end the session at the provider too; OneDrive has no such endpoint.
        if (old is not null && Provider == CloudLibrary.Provider.Dropbox)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.dropboxapi.com/2/auth/token/revoke");
                request.Headers.Authorization = new("Bearer", old.Access);
                // The revoke is best effort and blocks; any failure is swallowed, so sign-out
                // always finishes locally.
                http.Send(request).Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// A token good for one request: the one we hold while it has more than a minute left, otherwise a
    /// freshly redeemed one.
    /// </summary>
    public string Token(bool refresh)
    {
        Tokens old;
        lock (gate)
        {
            old = tokens ?? throw new NotSignedInException();
        }

        // A held token is used only with more than a minute left, so a request started now does
        // not run past its expiry. Passing refresh as true forces a redeem whatever the time.
        if (!refresh && old.Expires > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            return old.Access;
        }
        // With no refresh token nothing can renew the session, so it is ended and a new sign-in is
        // needed.
        if (old.Refresh is not { } refreshToken)
        {
            SignOut();
            throw new NotSignedInException();
        }

        try
        {
            var fresh = Redeem(new()
            {
                ["grant_type"]    = "refresh_token",
                ["refresh_token"] = refreshToken,
            }, old);
            Keep(fresh, old);
            return fresh.Access;
        }
        catch (HttpRequestException)
        {
            // The old token is handed back even if it has expired, so a network failure or timeout
            // leaves the session in place and lets the provider's answer to that token decide. A
            // timeout from the client surfaces as TaskCanceledException, caught below.
            return old.Access;                                 // No answer from the provider: try the old one.
        }
        catch (TaskCanceledException)
        {
            return old.Access;
        }
    }

    private Tokens Redeem(Dictionary<string, string> form, Tokens? old)
    {
        form["client_id"] = Info.ClientId;
        // OneDrive's token endpoint is sent the scopes on every redeem; Dropbox's is sent none.
        if (Provider == CloudLibrary.Provider.OneDrive)
        {
            form["scope"] = Info.Scopes;
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, Info.TokenUrl)
        {
            Content = new FormUrlEncodedContent(form),
        };
        using var reply    = http.Send(message);
        var       body     = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        JsonObject json;

        try
        {
            // A body that is not JSON, or is JSON null, becomes an empty object, so the check
            // below reports the HTTP status instead of a parse error.
            json = JsonNode.Parse(body)?.AsObject() ?? new();
        }
        catch (System.Text.Json.JsonException)
        {
            json = new();
        }

        var access = json["access_token"]?.GetValue<string>();
        if (reply.StatusCode != HttpStatusCode.OK || access is null)
        {
            // A 400 or 401 on a REFRESH means the refresh token is gone and nothing but a new sign-in will
            // help. On a CODE it is only a refusal, which is no reason to destroy a session.
            if (old is not null && reply.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                SignOut();
                throw new NotSignedInException();
            }
            throw new RefusedException(json["error_description"]?.GetValue<string>() ??
                                       json["error"]?.GetValue<string>() ??
                                       $"HTTP {(int) reply.StatusCode}");
        }

        var expires = json["expires_in"]?.GetValue<int>() ?? 3_600;
        // A refresh reply may leave out refresh_token; then the old one carries over, and so does
        // the account name, so refreshing loses neither. With no expires_in the token is taken to
        // last 3,600 seconds, one hour from now.
        return new(access, json["refresh_token"]?.GetValue<string>() ?? old?.Refresh, DateTimeOffset.UtcNow.AddSeconds(expires), old?.Account);
    }

    /// <summary>Who the new tokens belong to.</summary>
    private async Task<string?> AccountAsync(string access)
    {
        var request = Provider == CloudLibrary.Provider.Dropbox
                      ? new HttpRequestMessage(HttpMethod.Post, "https://api.dropboxapi.com/2/users/get_current_account")
                        { Content = new StringContent("null", Encoding.UTF8, "application/json") }
                      : new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=userPrincipalName,mail");
        using (request)
        {
            request.Headers.Authorization = new("Bearer", access);
            using var reply = await http.SendAsync(request);
            var body = JsonNode.Parse(await reply.Content.ReadAsStringAsync())?.AsObject();
            // A JSON null mail falls through to userPrincipalName. The email key is for Dropbox's
            // reply. A failing status gives null, and the name then stays unknown.
            return !reply.IsSuccessStatusCode || body is null ? null : (body["mail"] ?? body["userPrincipalName"] ?? body["email"])?.GetValue<string>();
        }
    }

    /// <summary>
    /// Holds and saves the tokens under the lock, so two saves never write the side file at once.
    /// Given the tokens they replace, they are kept only while those are still held: a refresh
    /// or a name that lands after a sign-out, or after another refresh, changes nothing.
    /// </summary>
    private void Keep(Tokens fresh, Tokens? replaces = null)
    {
        lock (gate)
        {
            if (replaces is not null && !ReferenceEquals(tokens, replaces))
            {
                return;
            }
            tokens = fresh;
            Save(file, fresh);
        }
    }

    /// <summary>Seal the tokens and write them, through a side file so a crash never leaves half of them.</summary>
    public static void Save(string file, Tokens tokens)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(tokens);
        // The side file sits next to the target, and the move overwrites, so a reader finds either
        // the old tokens or all of the new ones.
        File.WriteAllBytes(file + ".part", Dpapi.Protect(bytes, Entropy));
        File.Move(file + ".part", file, true);
    }

    /// <summary>The tokens saved before, or null if there are none or they cannot be read.</summary>
    public static Tokens? Load(string file)
    {
        try
        {
            // A missing file, a seal that will not open or bad JSON all count as signed out.
            return JsonSerializer.Deserialize<Tokens>(Dpapi.Unprotect(File.ReadAllBytes(file), Entropy));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public sealed record Registration(string Key, string Name, string ClientId, string RedirectUri,
                                      string AuthorizeUrl, string TokenUrl, string Scopes,
                                      IReadOnlyDictionary<string, string> Extra)
    {
        public static Registration For(CloudLibrary.Provider provider)
        {
            if (provider == CloudLibrary.Provider.Dropbox)
            {
                return new("dropbox", "Dropbox", "YOUR_DROPBOX_APP_KEY", "db-YOUR_DROPBOX_APP_KEY://1/connect",
                           "https://www.dropbox.com/oauth2/authorize",
                           "https://api.dropboxapi.com/oauth2/token",
                           "files.metadata.read files.content.read files.content.write account_info.read",
                           new Dictionary<string, string> { ["token_access_type"] = "offline" });
            }
            return new("onedrive", "OneDrive", "YOUR_ONEDRIVE_CLIENT_ID",
                       "msauth.net.jalnerel.Beldefen://auth",
                       "https://login.microsoftonline.com/consumers/oauth2/v2.0/authorize",
                       "https://login.microsoftonline.com/consumers/oauth2/v2.0/token",
                       "Files.ReadWrite.AppFolder offline_access User.Read",
                       new Dictionary<string, string> { ["prompt"] = "select_account" });
        }

        /// <summary>The scheme at the front of the redirect address — the handler the host must register.</summary>
        public string Scheme => RedirectUri[..RedirectUri.IndexOf(':')];
    }

    public sealed record Tokens(string Access, string? Refresh, DateTimeOffset Expires, string? Account);

    /// <summary>The sign-in page or the token endpoint said no.</summary>
    public sealed class RefusedException : Exception
    {
        public RefusedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Closing the page is a cancel, not a failure.</summary>
    public sealed class CancelledException : Exception
    {
        public CancelledException()
            : base("Sign-in was cancelled.")
        {
        }
    }

    public sealed class NotSignedInException : Exception
    {
        public NotSignedInException()
            : base("Not signed in.")
        {
        }
    }

    /// <summary>The extra entropy for the token file's DPAPI seal; not a secret.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("net.jalnerel.Beldefen.cloud");

    private static Dictionary<string, string> Query(string uri)
    {
        var query = new Dictionary<string, string>();
        var at    = uri.IndexOf('?');
        if (at < 0)
        {
            return query;
        }
        var end = uri.IndexOf('#', at);
        // Only the text between "?" and "#" is read. "+" decodes to a space, a key without "="
        // maps to an empty string, and a repeated key keeps its last value.
        foreach (var part in uri[(at + 1)..(end < 0 ? uri.Length : end)].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            query[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] =
                pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
        }
        return query;
    }

    /// <summary>RFC 4648, base64url, unpadded.</summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private readonly string           file;
    private readonly HttpClient       http;
    private          Tokens?          tokens;
}
