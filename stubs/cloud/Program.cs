// Stand-ins for servers that can't be had here, run as a program:
//   dotnet run --project stubs/cloud -- --folder DIR --port PORT --token TOKEN [--timestamp PORT]
// serves OneDrive's and Dropbox's endpoints on http://127.0.0.1:PORT (point the engine at it with
// BELDEFEN_CLOUD_URL=http://127.0.0.1:PORT), storing the files in DIR and accepting only TOKEN;
// --timestamp PORT also serves an RFC 3161 timestamp authority on http://127.0.0.1:PORT/.
using Beldefen.Stubs;

string? Value(string name) => Array.IndexOf(args, name) is var at && at >= 0 && at + 1 < args.Length ? args[at + 1] : null;

var servers = new List<IDisposable>();
if (Value("--port") is { } port && Value("--folder") is { } folder && Value("--token") is { } token)
{
    var cloud = new CloudServer(folder, int.Parse(port), token);
    servers.Add(cloud);
    Console.WriteLine($"cloud at {cloud.Url}, files in {Path.GetFullPath(folder)}");
}
if (Value("--timestamp") is { } stampPort)
{
    var authority = new TimestampAuthority(int.Parse(stampPort));
    servers.Add(authority);
    Console.WriteLine($"timestamp authority at {authority.Url}");
}
if (servers.Count == 0)
{
    Console.Error.WriteLine("usage: CloudStub --folder DIR --port PORT --token TOKEN [--timestamp PORT]");
    return 2;
}
await Task.Delay(Timeout.Infinite);
return 0;
