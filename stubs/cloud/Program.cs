// Stand-ins for servers that can't be had here, run as a program:
//   dotnet run --project stubs/cloud -- --timestamp PORT
// serves an RFC 3161 timestamp authority on http://127.0.0.1:PORT/ until stopped.
using Beldefen.Stubs;

var at = Array.IndexOf(args, "--timestamp");
if (at < 0 || at + 1 >= args.Length || !int.TryParse(args[at + 1], out var port))
{
    Console.Error.WriteLine("usage: CloudStub --timestamp PORT");
    return 2;
}
using var authority = new TimestampAuthority(port);
Console.WriteLine($"timestamp authority at {authority.Url}");
await Task.Delay(Timeout.Infinite);
return 0;
