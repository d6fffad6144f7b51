/*
 * Tests Library's To Sign and Signed folders over a temp root, and LibraryPlace, which keeps the
 * cloud-or-device choice in a state folder.
 */
using Beldefen.Core;

namespace Beldefen.Tests;

public class LibraryTests
{
    static readonly byte[] Pdf = TestPdf.Page((72, 700, "Lease"));

    /// <summary>
    /// Identical bytes again return the first path instead of making a copy. Other bytes under the
    /// same name get "Lease 2.pdf".
    /// </summary>
    [Fact]
    public void AddingPutsTheDocumentInToSignAndTheSameFileAgainAnswersTheFirst()
    {
        var library = new Library(Temp.Folder());
        var path = library.AddToSign(Pdf, "Lease");
        Assert.Equal(Path.Combine(library.Root, "To Sign", "Lease.pdf"), path);
        Assert.Equal(path, library.AddToSign(Pdf, "Lease"));
        var other = library.AddToSign(TestPdf.Page((72, 700, "Other")), "Lease");
        Assert.EndsWith("Lease 2.pdf", other);
        Assert.Equal(2, library.Items.Count);
    }

    /// <summary>
    /// A leading dot or a slash makes a name bad. Folders are made under Signed, and "tax" clashes
    /// with "Tax", so the check ignores case.
    /// </summary>
    [Fact]
    public void AFolderWithABadOrTakenNameIsRefused()
    {
        var library = new Library(Temp.Folder());
        Assert.Equal(LibraryException.Reason.BadName, Assert.Throws<LibraryException>(() => library.CreateFolder(".hidden")).Why);
        Assert.Equal(LibraryException.Reason.BadName, Assert.Throws<LibraryException>(() => library.CreateFolder("a/b")).Why);
        library.CreateFolder("Tax");
        Assert.True(Directory.Exists(Path.Combine(library.Root, "Signed", "Tax")));
        Assert.Equal(LibraryException.Reason.FolderExists, Assert.Throws<LibraryException>(() => library.CreateFolder("tax")).Why);
    }

    /// <summary>
    /// Passing the waiting file's path deletes it, so only the signed copy remains.
    /// </summary>
    [Fact]
    public void SavingASignedCopyOfAWaitingDocumentTakesItOutOfToSign()
    {
        var library = new Library(Temp.Folder());
        var waiting = library.AddToSign(Pdf, "Lease");
        var signed = library.SaveSigned(Pdf, "Lease", " (signed)", waiting);
        Assert.Equal(Path.Combine(library.Root, "Signed", "Lease (signed).pdf"), signed);
        Assert.False(File.Exists(waiting));
        Assert.Equal(Library.Kind.Signed, Assert.Single(library.Items).Kind);
    }

    /// <summary>
    /// UseCloud keeps the old device folder as CopyFrom and moves Root to the provider's local
    /// copy. A new LibraryPlace on the same state reads both back, and UseDevice clears them for
    /// good.
    /// </summary>
    [Fact]
    public void CloudAndDeviceChoicesSurviveAReload()
    {
        var state = Temp.Folder();
        var place = new LibraryPlace(state, Path.Combine(state, "Library"));
        place.UseCloud("onedrive", "This PC");
        var again = new LibraryPlace(state, Path.Combine(state, "Library"));
        Assert.Equal("onedrive", again.Cloud);
        Assert.Equal(Path.Combine(state, "Library"), again.CopyFrom);
        Assert.Equal(place.LocalCopy("onedrive"), again.Root);
        again.UseDevice();
        var last = new LibraryPlace(state, Path.Combine(state, "Library"));
        Assert.Null(last.Cloud);
        Assert.Null(last.CopyFrom);
        Assert.Equal(last.DeviceRoot, last.Root);
    }
}
