/*
 * Runs library sync, profile sync and Word conversion against a local CloudServer that serves a
 * temp folder and accepts one fixed token. The Cloud fixture starts that server on a free port and
 * points the engine at it through BELDEFEN_CLOUD_URL. Because that variable is process-wide, every
 * class here is in the "cloud" collection, which runs without parallelization. Temp folders stand
 * in for separate machines sharing the server's folder.
 */
using System.Runtime.InteropServices;
using Beldefen.Core;
using Beldefen.Stubs;

namespace Beldefen.Tests;

/// <summary>The cloud stand-in, started for one test, and the engine pointed at it.</summary>
sealed class Cloud : IDisposable
{
    public const string Token = "test-token";
    public CloudServer Server { get; }
    public string Files { get; } = Temp.Folder();

    /// <summary>
    /// setenv writes the C library's environment, which .NET's SetEnvironmentVariable leaves
    /// unchanged on Unix. Passing 1 replaces a URL left by an earlier test.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    public Cloud()
    {
        Server = new CloudServer(Files, SigningTests.FreePort(), Token);
        // The engine reads the process's own environment.
        if (!OperatingSystem.IsWindows()) SetEnv("BELDEFEN_CLOUD_URL", Server.Url, 1);
        else Environment.SetEnvironmentVariable("BELDEFEN_CLOUD_URL", Server.Url);
    }

    public void Dispose() => Server.Dispose();

    /// <summary>
    /// Writes a one-page PDF showing text at root/relative, making any missing folders, and returns
    /// that path.
    /// </summary>
    public static string Add(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, TestPdf.Page((72, 700, text)));
        return path;
    }
}

[CollectionDefinition("cloud", DisableParallelization = true)]
public class CloudCollection;

[Collection("cloud")]
public class CloudTests
{
    static CloudLibrary.Report Sync(string provider, string root) => CloudLibrary.Sync(provider, root, _ => Cloud.Token);

    /// <summary>
    /// Folders a, b and c act as machines synced in turn, and each report is checked. Fresh machine
    /// c neither deletes Lease.pdf nor loses its own Old.pdf. Because JournalMove records the move,
    /// a's next sync sends a move with no upload or delete. Its one download, like b's later, is
    /// c's Old.pdf.
    /// </summary>
    [Theory]
    [InlineData("onedrive")]
    [InlineData("dropbox")]
    public void TwoMachinesKeepOneLibrary(string provider)
    {
        using var cloud = new Cloud();
        string a = Temp.Folder(), b = Temp.Folder();
        var added = Cloud.Add(a, "To Sign/Lease.pdf", "Lease");
        Assert.Equal(1, Sync(provider, a).Uploaded);
        var arrived = Sync(provider, b);
        Assert.Equal((1, 0), (arrived.Downloaded, arrived.PendingUploads));
        Assert.Equal(File.ReadAllBytes(added), File.ReadAllBytes(Path.Combine(b, "To Sign", "Lease.pdf")));

        // A fresh machine with its own document deletes nothing and uploads its own.
        var c = Temp.Folder();
        Cloud.Add(c, "Signed/Old.pdf", "Old");
        var fresh = Sync(provider, c);
        Assert.Equal((1, 1, 0, 0), (fresh.Uploaded, fresh.Downloaded, fresh.DeletedThere, fresh.DeletedHere));

        // A move recorded here arrives there as a move.
        var moved = Path.Combine(a, "To Sign", "Tax", "Lease.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        File.Move(added, moved);
        CloudLibrary.JournalMove(a, added, moved);
        var there = Sync(provider, a);
        Assert.Equal((1, 0, 0, 1), (there.MovedThere, there.Uploaded, there.DeletedThere, there.Downloaded));
        var here = Sync(provider, b);
        // Moved here, and machine C's document came down too.
        Assert.Equal((1, 1), (here.MovedHere, here.Downloaded));
        Assert.True(File.Exists(Path.Combine(b, "To Sign", "Tax", "Lease.pdf")));

        // Deleted on one, deleted on the other.
        File.Delete(Path.Combine(b, "To Sign", "Tax", "Lease.pdf"));
        // b's delete reaches the server, and a's next round removes the moved copy with nothing
        // left pending.
        Assert.Equal(1, Sync(provider, b).DeletedThere);
        var gone = Sync(provider, a);
        Assert.Equal((1, 0), (gone.DeletedHere, gone.PendingUploads));
        Assert.False(File.Exists(moved));
    }

    /// <summary>
    /// Each Settings folder's parent is passed as the root. After a, b and a sync, b holds Jana's
    /// picture. Four idle rounds must then leave the server's profiles.json unchanged in text and
    /// write time, and each machine must keep its own default.
    /// </summary>
    [Theory]
    [InlineData("onedrive")]
    [InlineData("dropbox")]
    public void TwoMachinesSettleOnTheirProfilesAndAnEditWins(string provider)
    {
        using var cloud = new Cloud();
        string a = Path.Combine(Temp.Folder(), "Settings"), b = Path.Combine(Temp.Folder(), "Settings");
        Profiles.SyncReport Sync(string folder) => Profiles.Sync(provider, Path.GetDirectoryName(folder)!, folder, _ => Cloud.Token);
        var jana = Profiles.Load(a, "Jana").DefaultProfile;
        Profiles.SetImage(a, jana.Id, [1, 2, 3]);
        var petr = Profiles.Load(b, "Petr").DefaultProfile;
        Assert.Equal(2, Sync(a).Written);
        var got = Sync(b);
        Assert.Equal((2, 1), (got.Downloaded, got.Written));
        Assert.Equal(1, Sync(a).Downloaded);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Profiles.Load(b).Images[jana.Id]));

        // In step: idle rounds move nothing, and each machine keeps its own default.
        var shared = new FileInfo(Path.Combine(cloud.Files, "Settings", "profiles.json"));
        var before = (File.ReadAllText(shared.FullName), shared.LastWriteTimeUtc);
        foreach (var folder in new[] { a, b, a, b })
        {
            var idle = Sync(folder);
            Assert.Equal((0, 0), (idle.Written, idle.Downloaded));
        }
        shared.Refresh();
        Assert.Equal(before, (File.ReadAllText(shared.FullName), shared.LastWriteTimeUtc));
        Assert.Equal((jana.Id, petr.Id), (Profiles.Load(a).Default, Profiles.Load(b).Default));

        // An edit on one arrives on the other, its unchanged picture not sent again.
        var onB = Profiles.Load(b);
        // b saves Jana's new reason with Petr still default. That is one write, and a downloads it
        // without writing back.
        Profiles.Save(b, onB.All.Select(p => p.Id == jana.Id ? p with { Reason = "Approved" } : p), petr.Id);
        Assert.Equal(1, Sync(b).Written);
        var arrived = Sync(a);
        Assert.Equal((1, 0), (arrived.Downloaded, arrived.Written));
        Assert.Equal("Approved", Profiles.Load(a).DefaultProfile.Reason);
    }

    /// <summary>
    /// The token and offline functions read captured locals, so changing those between rounds
    /// changes the outcome: offline first, then a wrong token the server refuses at least twice.
    /// </summary>
    [Fact]
    public async Task TheLibrarySyncReportsOfflineAndSignedOutAndFinishesAMove()
    {
        using var cloud = new Cloud();
        var state = Temp.Folder();
        var device = Path.Combine(state, "Device");
        Cloud.Add(device, "Signed/Kept.pdf", "Kept");
        var place = new LibraryPlace(state, device);
        place.UseCloud("onedrive", "This PC");
        var offline = true;
        string token = "wrong";
        var sync = new LibrarySync(place, _ => refresh => token, _ => offline);
        Assert.Equal(LibrarySync.Kind.Offline, (await sync.SyncAsync())!.Kind);

        offline = false;
        Assert.Equal(LibrarySync.Kind.NotSignedIn, (await sync.SyncAsync())!.Kind);
        Assert.True(cloud.Server.Refused >= 2);

        // The move recorded by UseCloud is finished by the next round that reaches the cloud.
        token = Cloud.Token;
        // A second SyncAsync during a round returns the same task. The round raises Changed twice
        // and copies the one device file.
        var changes = 0;
        sync.Changed += () => changes++;
        var first = sync.SyncAsync();
        var second = sync.SyncAsync();
        Assert.Same(first, second);
        var outcome = await first;
        Assert.Equal(LibrarySync.Kind.Synced, outcome!.Kind);
        Assert.False(sync.IsSyncing);
        Assert.Equal(2, changes);
        Assert.Equal(1, sync.Copied);
        // A LibraryPlace read afresh from state has no CopyFrom, so finishing the move was saved.
        Assert.Null(new LibraryPlace(state, device).CopyFrom);
        Assert.True(File.Exists(Path.Combine(cloud.Files, "Signed", "Kept.pdf")));

        // Sign-out returns the library to the device folder and hands the cloud copy's root to the
        // removal callback once.
        var removed = new List<string>();
        var copy = place.Root;
        await sync.SignOutAsync(new CloudAccount(CloudLibrary.Provider.OneDrive, place.AccountsFolder), removed.Add);
        Assert.Equal((null, device), (place.Cloud, place.Root));
        Assert.Equal([copy], removed);
    }
}

[Collection("cloud")]
public class WordTests
{
    /// <summary>
    /// The archive writes its central directory when disposed. leaveOpen keeps the stream usable
    /// after that, so ToArray must come after the using block.
    /// </summary>
    static byte[] Docx(params string[] paragraphs)
    {
        var output = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        return output.ToArray();
    }

    /// <summary>
    /// Conversion goes through the fake OneDrive and leaves no upload behind; .ids.json files are
    /// exempt from that check. A null token function gives NoWay. Bytes that are not a document
    /// make the service fail, and the detail says so.
    /// </summary>
    [Fact]
    public void AWordDocumentBecomesAPdfThroughOneDrive()
    {
        using var cloud = new Cloud();
        var (pdf, made) = WordConversion.Convert(Docx("Service agreement", "Signed in Prague"), "Agreement.docx", _ => Cloud.Token);
        Assert.Equal(WordConversion.Source.Microsoft, made);
        using var document = new PdfDocument(pdf);
        var text = new string(document.Text(0).Select(c => c.Character).ToArray());
        Assert.Contains("Service agreement", text);
        Assert.Contains("Signed in Prague", text);
        // The upload is gone again.
        Assert.Empty(Directory.EnumerateFiles(cloud.Files, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".ids.json")));

        var noWay = Assert.Throws<WordConversion.ConversionException>(() => WordConversion.Convert(Docx("x"), "x.docx", null));
        Assert.Equal(WordConversion.Reason.NoWay, noWay.Why);
        var refused = Assert.Throws<WordConversion.ConversionException>(() => WordConversion.Convert("not a document"u8.ToArray(), "x.docx", _ => Cloud.Token));
        Assert.Equal(WordConversion.Reason.MicrosoftFailed, refused.Why);
        Assert.Contains("not be converted", refused.Detail);
    }
}
