using System.Runtime.CompilerServices;

namespace Beldefen.Core;

/// <summary>Everything that keeps a cloud library the same as the one on this computer.</summary>
/// <remarks>
/// Goes round again when asked while it is working. Never runs twice at once.
/// </remarks>
public sealed class LibrarySync
{
    private readonly LibraryPlace place;
    private readonly Func<string, Func<bool, string?>> tokens;
    private readonly Func<string, bool?>? offline;
    private readonly Func<string, string>? route;
    /// <summary>
    /// Guards running and again.
    /// </summary>
    private readonly Lock gate = new();
    private Task<Outcome>? running;
    private bool again;

    public LibrarySync(
        LibraryPlace place,
        Func<string, Func<bool, string?>> tokens,
        Func<string, bool?>? offline = null,
        Func<string, string>? route = null)
    {
        this.place = place;
        this.tokens = tokens;
        this.offline = offline;
        this.route = route;
    }

    /// <summary>Whether one is under way. Raised when one starts.</summary>
    public event Action? Changed;

    public bool IsSyncing
    {
        get { lock (gate) return running is not null; }
    }

    /// <summary>How the last one went. Null until one has finished.</summary>
    public Outcome? Last { get; private set; }

    /// <summary>When one last made it all the way to the end.</summary>
    public DateTimeOffset? LastGood { get; private set; }

    /// <summary>Files that finished on this computer and have not reached the cloud yet.</summary>
    public int PendingUploads { get; private set; }

    /// <summary>How many new copies the last one brought in.</summary>
    public int Copied { get; private set; }

    /// <summary>What the settings sync did last time, for the screen to show it.</summary>
    public Profiles.SyncReport? Settings { get; private set; }

    /// <summary>How one of them went.</summary>
    public enum Kind
    {
        /// <summary>Reached the cloud and finished without losing anything.</summary>
        Synced,
        /// <summary>Reached the cloud, but one or more files failed.</summary>
        SomeFailed,
        /// <summary>There is no account to sync for.</summary>
        NotSignedIn,
        /// <summary>No connection.</summary>
        Offline,
        /// <summary>The folder could not be reached at all.</summary>
        Failed,
    }

    public sealed record Outcome(Kind Kind, CloudLibrary.Report? Report = null, string? Details = null);

    /// <summary>
    /// Synchronise now. If one is already running, that one is asked to go round again as soon as it
    /// finishes, and this returns its result rather than starting a second at the same time.
    /// </summary>
    public Task<Outcome?> SyncAsync()
    {
        lock (gate)
        {
            if (running is not null)
            {
                again = true;
                return running;
            }
            // With no cloud account there is nothing to sync, and the result is null rather than
            // an Outcome.
            if (place.Cloud is null) return Task.FromResult<Outcome?>(null);

            running = Task.Run(Loop);
            // Raised after running is set, so handlers see IsSyncing as true.
            Changed?.Invoke();
            return running;
        }
    }

    /// <summary>
    /// Rounds until none is asked for during the last: a move still recorded is finished first.
    /// </summary>
    private Outcome Loop()
    {
        var cleared = false;
        try
        {
            while (true)
            {
                if (place.CopyFrom is { } from)
                {
                    Copied = CopyLibrary(from, place.Root);
                    place.CopyDone();
                }
                var outcome = Once(place.Cloud!);
                lock (gate)
                {
                    // Cleared under the same lock that reads again, so no request falls between.
                    if (!again)
                    {
                        running = null;
                        cleared = true;
                        return outcome;
                    }
                    again = false;
                }
            }
        }
        finally
        {
            if (!cleared) lock (gate) running = null;
            // Raised after running is cleared, so windows see IsSyncing turn false.
            Changed?.Invoke();
        }
    }

    private Outcome Once(string provider)
    {
        Outcome result;
        try
        {
            // The library and the profiles live in the same place on the cloud, so signing in once
            // gives both.
            var folder = route?.Invoke(provider) ?? provider;

            // The offline flag is passed on, so no token is renewed while there is no connection.
            var report = CloudLibrary.Sync(folder, place.Root, tokens(provider), offline?.Invoke(provider));
            // Set before the settings sync, so the library's count survives a failure there.
            PendingUploads = report.PendingUploads;
            // The settings still sync when the library failed and the other way round; together
            // they are one round, and "some failed" already says something wrong happened.
            Settings = Profiles.Sync(folder, place.Root, place.SettingsFolder, tokens(provider), offline?.Invoke(provider));
            // The kind follows only the library's failures; the settings report never changes it.
            result = new(report.Failures.Count == 0 ? Kind.Synced : Kind.SomeFailed, report);
            // Only reached when both syncs returned without throwing.
            LastGood = DateTimeOffset.Now;
        }
        catch (CoreException ex)
        {
            // A network failure counts as Offline: it is the same situation from the user's side,
            // the library opens, and the next round gets going once it is back.
            result = new(ex.Failure switch
            {
                CoreFailure.Network => Kind.Offline,
                CoreFailure.NotSignedIn => Kind.NotSignedIn,
                _ => Kind.Failed,
            }, null, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The library sat on a drive or a cloud folder that has since gone away.
            result = new(Kind.Failed, null, ex.Message);
        }

        // Exceptions other than those caught propagate out of Once and leave Last as it was.
        Last = result;
        return result;
    }

    /// <summary>Forget the sign-in, and put the library back on this computer if it was in the cloud.</summary>
    /// <param name="remove">The local-copy folder and everything in it. Passed in rather than assumed.</param>
    public async Task SignOutAsync(CloudAccount account, Action<string> remove)
    {
        Task<Outcome?>? syncing;
        lock (gate) syncing = running;
        // Waits for a round under way, so the local copy is not removed while that round is still
        // working in it.
        if (syncing is not null) await syncing;

        account.SignOut();
        // Signing out of another account leaves the library where it is.
        if (place.Cloud != CloudLibrary.Key(account.Provider)) return;

        // Taken before UseDevice, which turns Root into DeviceRoot.
        var copy = place.Root;
        place.UseDevice();
        PendingUploads = 0;
        Last = null;
        LastGood = null;
        if (Directory.Exists(copy)) remove(copy);
    }

    /// <summary>
    /// Put the finished documents of one library into another, without taking anything away from it.
    /// </summary>
    /// <returns>How many signed PDFs came over. Missing sources are left where they are.</returns>
    /// <remarks>
    /// Used when a move is interrupted: the documents finish where they were asked to go, and the
    /// next sync brings the rest across.
    /// </remarks>
    public static int CopyLibrary(string from, string into)
    {
        var copied = 0;
        foreach (var section in new[] { Library.ToSignFolder, Library.SignedFolder })
        {
            var source = Path.Combine(from, section);
            if (!Directory.Exists(source)) continue;
            foreach (var entry in Walk(source))
            {
                var destination = Path.Combine(into, section, Path.GetRelativePath(source, entry));
                if (Directory.Exists(entry))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                // Only PDFs are copied, but folders are still recreated, even empty ones.
                if (!entry.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;

                var bytes = File.ReadAllBytes(entry);
                // Walk never yields the section folder itself, so files directly in it need their
                // parent made here.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (File.Exists(destination))
                {
                    // Copying a library twice must not leave two of everything.
                    if (File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes)) continue;
                    // A different file already under this name is kept, and this one is written
                    // under the name Library.Unique gives.
                    destination = Library.Unique(Path.GetDirectoryName(destination)!, Path.GetFileNameWithoutExtension(destination));
                }
                File.WriteAllBytes(destination, bytes);
                File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(entry));
                copied++;
            }
        }
        return copied;
    }

    private static IEnumerable<string> Walk(string directory)
    {
        // The listing is taken in full before anything is yielded, so entries created during the
        // copy are not picked up from this folder.
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory).ToList())
        {
            // Names starting with a dot and hidden entries are skipped, and so is everything
            // inside a skipped folder.
            if (Path.GetFileName(entry).StartsWith('.')) continue;
            if ((File.GetAttributes(entry) & FileAttributes.Hidden) != 0) continue;
            // A folder comes before its contents, so CopyLibrary creates it first.
            yield return entry;
            if (Directory.Exists(entry)) foreach (var child in Walk(entry)) yield return child;
        }
    }
}
