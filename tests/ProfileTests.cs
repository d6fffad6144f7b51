/*
 * Exercises the profile store kept in a folder. The first Load creates a default profile named
 * after the given name. Save stamps Modified only on profiles that changed and records a history
 * entry only when something changed. Restore brings back an earlier entry, and SetImage keeps one
 * picture per profile id. Each test uses its own new temporary folder, so no state carries over
 * between tests.
 */
using Beldefen.Core;

namespace Beldefen.Tests;

public class ProfileTests
{
    [Fact]
    public void TheFirstLoadCreatesAndStoresTheNamedDefault()
    {
        var folder = Path.Combine(Temp.Folder(), "Settings");
        // The Settings subfolder does not exist yet, and the first Load still returns one profile
        // named Jana with its defaults.
        var first = Profiles.Load(folder, "Jana");
        var profile = Assert.Single(first.All);
        Assert.Equal(("Jana", "name", "en", true), (profile.Name, profile.LeftSide, profile.StampLanguage, profile.LongTermValidation));
        Assert.Equal(profile.Id.ToUpperInvariant(), profile.Id);
        Assert.Equal(profile.Id, first.Default);
        // A second Load with another name returns the stored default rather than making a profile
        // called Other.
        Assert.Equal(profile.Id, Profiles.Load(folder, "Other").DefaultProfile.Id);
    }

    [Fact]
    public void SavingSetsModifiedOnlyOnWhatChangedAndKeepsTheStateBefore()
    {
        var folder = Temp.Folder();
        var first = Profiles.Load(folder).DefaultProfile;
        var second = new Profile { Name = "Work" };
        // The third argument is the default id; "nobody" matches no profile, and the default stays
        // the first profile's id.
        var saved = Profiles.Save(folder, [first, second], "nobody");
        Assert.Equal(first.Id, saved.Default);
        // The unchanged first profile keeps its Modified, while the new second profile gets one.
        Assert.Equal(first.Modified, saved.All[0].Modified);
        Assert.NotNull(saved.All[1].Modified);
        Assert.Single(Profiles.History(folder));

        // Nothing changed: no new version, and modified stays.
        var again = Profiles.Save(folder, saved.All, second.Id);
        // Switching only the default to the second profile adds a history entry without touching
        // any Modified, and the repeat save after it adds nothing.
        Assert.Equal(2, Profiles.History(folder).Count);
        Assert.Equal(saved.All.Select(p => p.Modified), again.All.Select(p => p.Modified));
        Profiles.Save(folder, again.All, second.Id);
        Assert.Equal(2, Profiles.History(folder).Count);

        // Changing only the second profile's Reason moves only that profile's Modified.
        var renamed = Profiles.Save(folder, [again.All[0], again.All[1] with { Reason = "Approved" }], second.Id);
        Assert.Equal(again.All[0].Modified, renamed.All[0].Modified);
        Assert.NotEqual(again.All[1].Modified, renamed.All[1].Modified);

        // history[0] is the newest entry and holds the profiles as they were before the latest
        // save, so Reason is still empty there. Restoring it records the Approved state as the new
        // newest entry.
        var history = Profiles.History(folder);
        Assert.Equal(3, history.Count);
        Assert.Equal("", history[0].Profiles[1].Reason);
        var restored = Profiles.Restore(folder, history[0].Date);
        Assert.Equal("", restored.All[1].Reason);
        Assert.Equal("Approved", Profiles.History(folder)[0].Profiles[1].Reason);
        // A date that matches no history entry fails with Failed.
        Assert.Equal(CoreFailure.Failed, Assert.Throws<CoreException>(() => Profiles.Restore(folder, "1999-01-01T00:00:00.0000000Z")).Failure);
    }

    [Fact]
    public void APictureIsListedUntilItOrItsProfileGoes()
    {
        var folder = Temp.Folder();
        var list = Profiles.Load(folder);
        var id = list.Default;
        Profiles.SetImage(folder, id, [0x89, 0x50, 0x4E, 0x47]);
        // Load lists the picture as a file path under the profile's id, and reading that file
        // gives back the stored bytes.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], File.ReadAllBytes(Profiles.Load(folder).Images[id]));
        // Passing null removes the picture.
        Profiles.SetImage(folder, id, null!);
        Assert.Empty(Profiles.Load(folder).Images);

        Profiles.SetImage(folder, id, [1]);
        var other = new Profile { Name = "Other" };
        // Saving a list that leaves out the picture's profile also drops the picture from Images.
        Assert.Empty(Profiles.Save(folder, [other], other.Id).Images);
    }
}
