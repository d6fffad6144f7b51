/*
 * Exercises batch signing over temporary one-page PDFs. It covers a BatchSigning built from paths
 * plus a message for files it cannot read, placement editing, SignAll with per-file callbacks,
 * grouping of like forms through FileManagerSigning, and where signed copies are saved.
 */
using Beldefen.Core;

namespace Beldefen.Tests;

public class BatchTests
{
    /// <summary>
    /// Writes "form 1.pdf" to "form N.pdf" into one fresh temp folder. Each file is a single page
    /// whose only text sits at the same point, so the files share one layout.
    /// </summary>
    static string[] Files(int count)
    {
        var folder = Temp.Folder();
        return [.. Enumerable.Range(1, count).Select(i =>
        {
            var path = Path.Combine(folder, $"form {i}.pdf");
            File.WriteAllBytes(path, TestPdf.Page((72, 700, $"Form {i}")));
            return path;
        })];
    }

    /// <summary>
    /// The file starts with one placement at index 0, so two Adds make three and select index 2.
    /// Moving a placement selects it, sets Adjusted and clears NeedsCheck. The second removal at
    /// index 0 leaves the last placement in place.
    /// </summary>
    [Fact]
    public void MoveAddAndRemoveKeepOnePlacementSelected()
    {
        var batch = new BatchSigning(Files(1), "unreadable");
        var entry = batch.Entries[0];
        Assert.True(entry.NeedsCheck);
        var place = new Placement(0, new PdfRect(10, 10, 100, 30));
        batch.Add(entry, place);
        batch.Add(entry, place with { Page = 0, Rect = new PdfRect(50, 50, 100, 30) });
        Assert.Equal(2, entry.Selected);
        batch.Move(entry, 0, place);
        Assert.Equal((0, true, false), (entry.Selected, entry.Adjusted, entry.NeedsCheck));
        batch.Remove(entry, 2);
        Assert.Equal((2, 1), (entry.Placements.Count, entry.Selected));
        batch.Remove(entry, 0);
        batch.Remove(entry, 0);
        Assert.Single(entry.Placements);
    }

    /// <summary>
    /// The missing fourth path fails at once with the unreadable message. The throw for "form 2"
    /// stays on that entry. With stopsAll matching the cancellation, every entry, whether tried or
    /// not, ends Failed with its message.
    /// </summary>
    [Fact]
    public void SignAllKeepsAFailureToItsFileUnlessItStopsAll()
    {
        var paths = Files(3);
        var batch = new BatchSigning([.. paths, Path.Combine(Temp.Folder(), "missing.pdf")], "unreadable");
        Assert.Equal("unreadable", batch.Entries[3].Failure);
        batch.SignAll(e => e.Name == "form 2" ? throw new InvalidOperationException("no") : e.Data!, (bytes, e) => e.Path + ".signed", e => e.Message);
        Assert.Equal([BatchSigning.Status.Signed, BatchSigning.Status.Failed, BatchSigning.Status.Signed, BatchSigning.Status.Failed],
            batch.Entries.Select(e => e.Status));
        Assert.Equal("no", batch.Entries[1].Failure);
        Assert.True(batch.IsFinished);

        var stopped = new BatchSigning(paths, "unreadable");
        stopped.SignAll(e => throw new OperationCanceledException("cancelled"), (bytes, e) => "", e => e.Message, stopsAll: e => e is OperationCanceledException);
        Assert.All(stopped.Entries, e => Assert.Equal((BatchSigning.Status.Failed, "cancelled"), (e.Status, e.Failure)));
    }

    /// <summary>
    /// Three identical forms make one group, and a moved placement splits them into two. Apply is
    /// given the groups taken before the move, so the moved rectangle spreads to all three.
    /// </summary>
    [Fact]
    public void FilesOfOneFormGroupAndAnAdjustedPlaceSpreadsToTheGroup()
    {
        var batch = new BatchSigning(Files(3), "unreadable");
        var groups = FileManagerSigning.Groups(batch.Entries);
        Assert.Equal(3, Assert.Single(groups).Count);
        batch.Move(batch.Entries[0], 0, new Placement(0, new PdfRect(300, 300, 100, 30)));
        Assert.Equal(2, FileManagerSigning.Groups(batch.Entries).Count);
        FileManagerSigning.Apply(groups);
        Assert.All(batch.Entries, e => Assert.Equal(new PdfRect(300, 300, 100, 30), e.Placements[0].Rect));
    }

    /// <summary>
    /// An existing "Podepsáno" folder is used in place of "Signed". A taken name gets " 2" before
    /// its last extension only. A folder without one falls back to "Signed".
    /// </summary>
    [Fact]
    public void SavedCopiesGoToTheExistingSignedFolderUnderFreeNames()
    {
        var folder = Temp.Folder();
        var original = Path.Combine(folder, "lease.docx.pdf");
        Directory.CreateDirectory(Path.Combine(folder, "Podepsáno"));
        var first = FileManagerSigning.SaveSigned([1], original, "Signed", "Podepsáno");
        var second = FileManagerSigning.SaveSigned([2], original, "Signed", "Podepsáno");
        Assert.Equal(Path.Combine(folder, "Podepsáno", "lease.docx.pdf"), first);
        Assert.Equal(Path.Combine(folder, "Podepsáno", "lease.docx 2.pdf"), second);
        var elsewhere = Temp.Folder();
        Assert.Equal(Path.Combine(elsewhere, "Signed"), FileManagerSigning.SignedFolder(Path.Combine(elsewhere, "x.pdf"), "Signed", "Podepsáno"));
    }
}
