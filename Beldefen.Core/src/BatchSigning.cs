namespace Beldefen.Core;

/// <summary>
/// The bulk-signing state machine: every file's placements and
/// how far signing it has come.
/// </summary>
public sealed class BatchSigning
{
    /// <summary>
    /// One dropped file. Its Status goes from Waiting through Signing to Signed or Failed, or
    /// starts as Failed when the file cannot be opened. Placements and Selected change as the user
    /// edits.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>The file as dropped or read.</summary>
        public required string Path { get; init; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
        /// <summary>The readable source, held so a signed copy is written without reading Path again; <c>null</c> for an entry that never opened (<see cref="Status.Failed"/>).</summary>
        public byte[]? Data { get; init; }

        public int PageCount { get; init; }
        /// <summary>Every page's size, for the page display.</summary>
        public IReadOnlyList<(double Width, double Height)> PageSizes { get; init; } = Array.Empty<(double, double)>();
        public required IReadOnlyList<Placement> Placements { get; set; }
        /// <summary>Index into <see cref="Placements"/>, never past its end.</summary>
        public int Selected { get; set; }
        /// <summary>The user moved, removed or added a placement on this file; it is theirs now.</summary>
        public bool Adjusted { get; set; }
        /// <summary>How the first placement was chosen.</summary>
        public PlacementFinder.Source Source { get; init; } = PlacementFinder.Source.Corner;
        public Status Status { get; set; }
        /// <summary>Where the signed copy went, once there is one.</summary>
        public string? SignedPath { get; set; }
        /// <summary>Why signing this file failed; only for <see cref="Status.Failed"/>.</summary>
        public string? Failure { get; set; }

        /// <summary>A corner placement is a guess, so the user must look at it.</summary>
        public bool NeedsCheck => Data is not null && !Adjusted && Source == PlacementFinder.Source.Corner;
    }

    public enum Status { Waiting, Signing, Signed, Failed }

    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>
    /// Both are evaluated lazily, so each enumeration reflects the statuses at that moment.
    /// </summary>
    public IEnumerable<Entry> Signed => Entries.Where(static e => e.Status == Status.Signed);
    public IEnumerable<Entry> Failed => Entries.Where(static e => e.Status == Status.Failed);
    /// <summary>Files still waiting to be signed.</summary>
    public int Signable => Entries.Count(static e => e.Status == Status.Waiting);
    /// <summary>Every file is done one way or the other; nothing is still waiting, and there is at least one file.</summary>
    public bool IsFinished => Entries.Count > 0 && Entries.All(static e => e.Status is Status.Signed or Status.Failed);

    /// <param name="paths">Every PDF the batch takes, in their order. Each is read once: the signing pass reuses the bytes instead of reading the file again.</param>
    /// <param name="unreadable">What a file that cannot be read shows as its reason.</param>
    /// <param name="suggestPlaces">Passed on to the placement finder.</param>
    public BatchSigning(IEnumerable<string> paths, string unreadable, bool suggestPlaces = true)
    {
        // ToList makes the file reads happen once, here. A lazy Select would read every file again
        // on each enumeration and return fresh Entry objects, so status changes would be lost.
        Entries = paths.Select(path =>
        {
            try
            {
                var data = File.ReadAllBytes(path);
                using var pdf = new PdfDocument(data);
                // A PDF with no pages fails the same way as one that cannot be read.
                if (pdf.PageCount == 0) throw new PdfException(PdfException.Kind.Unreadable);
                IReadOnlyList<(double, double)> sizes = [.. Enumerable.Range(0, pdf.PageCount).Select(pdf.PageSize)];
                var found = PlacementFinder.Find(data, pdf, suggestPlaces);
                return new Entry { Path = path, Data = data, PageCount = pdf.PageCount, PageSizes = sizes, Placements = [found.Suggested], Source = found.Source };
            }
            // Programming errors propagate.
            catch (Exception ex) when (ex is PdfException or IOException or UnauthorizedAccessException)
            {
                // Even a failed entry gets one zero-size placement, so Placements is never empty
                // and Selected 0 stays in range. Data stays null, so NeedsCheck is false.
                return new Entry { Path = path, Placements = [new Placement(0, new PdfRect(0, 0, 0, 0))], Status = Status.Failed, Failure = unreadable };
            }
        }).ToList();
    }

    /// <summary>Move (or resize) <paramref name="placement"/> onto <paramref name="entry"/>, which is now the file's own.</summary>
    public void Move(Entry entry, int index, Placement placement)
    {
        // Placements is read-only, so a new list is assigned instead of editing the old one in
        // place.
        entry.Placements = [.. entry.Placements.Select((p, i) => i == index ? placement : p)];
        entry.Selected = index;
        entry.Adjusted = true;
    }

    /// <summary>Stamp the same image again, where the user dragged it to. Goes to the end.</summary>
    public void Add(Entry entry, Placement placement)
    {
        entry.Placements = [.. entry.Placements, placement];
        entry.Selected = entry.Placements.Count - 1;
        entry.Adjusted = true;
    }

    /// <summary>The user crossed one of the candidates out; the one after it, or else the last, is selected. A file is never left without one.</summary>
    public void Remove(Entry entry, int index)
    {
        // A file's only placement cannot be removed, and an index out of range changes nothing.
        if (entry.Placements.Count < 2 || index < 0 || index >= entry.Placements.Count) return;
        entry.Placements = [.. entry.Placements.Where((_, i) => i != index)];
        // With three placements, removing index 2 leaves two and selects index 1, the new last
        // one. Removing index 0 selects the one that followed it, now at index 0.
        entry.Selected = Math.Min(index, entry.Placements.Count - 1);
        entry.Adjusted = true;
    }

    /// <summary>Sign every waiting file in order and note where each went. <paramref name="sign"/> says how, <paramref name="save"/> where the copy goes. <paramref name="stopsAll"/> marks a failure that fails the rest of the batch with the same reason, instead of trying each remaining file. <paramref name="changed"/> is for a host that renders while signing.</summary>
    public void SignAll(Func<Entry, byte[]> sign, Func<byte[], Entry, string> save, Func<Exception, string> describe, Func<Exception, bool>? stopsAll = null, Action<Entry>? changed = null)
    {
        // Only entries waiting when the call starts are taken. Signed and failed entries,
        // including those from an earlier call, are left as they are.
        foreach (var entry in Entries.Where(static e => e.Status == Status.Waiting).ToList())
        {
            // Signing is reported before the work starts, so a host can show which file is in
            // progress.
            entry.Status = Status.Signing;
            changed?.Invoke(entry);
            try
            {
                // save runs only if sign returned. An exception from either one fails just this
                // entry unless stopsAll says otherwise.
                entry.SignedPath = save(sign(entry), entry);
                entry.Status = Status.Signed;
                changed?.Invoke(entry);
            }
            catch (Exception ex)
            {
                entry.Status = Status.Failed;
                entry.Failure = describe(ex);
                changed?.Invoke(entry);
                // With no stopsAll, every failure stays with its own file.
                if (stopsAll?.Invoke(ex) == true)
                {
                    // The current entry is already Failed, so only the later waiting files are
                    // marked, all with its reason.
                    foreach (var left in Entries.Where(static e => e.Status == Status.Waiting))
                    {
                        left.Status = Status.Failed;
                        left.Failure = entry.Failure;
                        changed?.Invoke(left);
                    }
                    // Leaving the loop keeps the snapshot from signing files that were just marked
                    // Failed.
                    break;
                }
            }
        }
    }
}
