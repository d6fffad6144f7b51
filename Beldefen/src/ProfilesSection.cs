/*
 * Builds the settings view that lists the signer's stamp profiles and lets the user add, edit,
 * duplicate, delete, set as default and restore profiles. Refresh loads the list from the settings
 * folder and rebuilds one button row per profile. Each row opens EditAsync, a dialog whose
 * controls are read back through its local Edited function into a changed copy of the profile.
 * Every change goes through Save, which writes to Core.Profiles, starts a cloud sync when one is
 * configured and reloads the rows. HistoryAsync lists earlier saved versions and replaces the
 * current set with the one the user confirms.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Globalization;
using Windows.Storage.Pickers;

namespace Beldefen;

/// The signer's stamps.
sealed class ProfilesSection
{
    /// <summary>
    /// Called each time a dialog is built, so dialogs attach to whatever XamlRoot is current at
    /// that moment.
    /// </summary>
    readonly Func<XamlRoot> root;
    /// <summary>
    /// Supplies the window handle the file picker needs before it can be shown.
    /// </summary>
    readonly Func<nint> window;
    readonly StackPanel rows = new() { Spacing = 4 };
    /// <summary>
    /// Left null until the constructor's final Refresh call assigns it; each later Save, Restore or
    /// Refresh replaces it with the list those calls return.
    /// </summary>
    Core.Profiles.ProfileList profiles = null!;

    public UIElement View { get; }

    public ProfilesSection(Func<XamlRoot> root, Func<nint> window)
    {
        this.root = root;
        this.window = window;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The discarded tasks run the async handlers without awaiting them.
        buttons.Children.Add(SettingsWindow.Button(L.Get("AddProfile"), "addProfile", () => _ = AddAsync(), "\uE710"));
        buttons.Children.Add(SettingsWindow.Button(L.Get("EarlierVersions"), "earlierVersions", () => _ = HistoryAsync(), "\uE81C"));
        View = new StackPanel { Spacing = 12 };
        ((StackPanel)View).Children.Add(rows);
        ((StackPanel)View).Children.Add(buttons);
        ((StackPanel)View).Children.Add(SettingsWindow.Note(L.Get("ProfilesFooter"), false));
        ((StackPanel)View).Children.Add(SettingsWindow.Note(L.Get("EarlierVersionsFooter"), false));
        // Must stay last in the constructor: it assigns profiles and fills the rows panel that
        // View already contains.
        Refresh();
    }

    static string Folder => App.Place.SettingsFolder;

    public void Refresh()
    {
        // Reloads from disk on every call, so the rows always show what is stored, not the state
        // held in memory.
        profiles = Core.Profiles.Load(Folder, L.Get("DefaultProfileName"));
        rows.Children.Clear();
        foreach (var profile in profiles.All)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = SignDialog.ProfileName(profile) });
            panel.Children.Add(SettingsWindow.Note(Summary(profile), false));
            var main = new Grid();
            main.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            main.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            main.Children.Add(panel);
            // The default profile gets a marker in the second, auto-width column; other rows leave
            // that column empty.
            if (profile.Id == profiles.Default)
            {
                var mark = SettingsWindow.Note(L.Get("DefaultMark"), false);
                mark.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(mark, 1);
                main.Children.Add(mark);
            }
            var row = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = main,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new(12, 8, 12, 8),
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, SignDialog.ProfileName(profile));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(row, "profile-" + profile.Id);
            // Captures only the id; EditAsync looks the profile up again in the current list, so a
            // row built from an older list still edits the stored version.
            row.Click += (_, _) => _ = EditAsync(profile.Id);
            rows.Children.Add(row);
        }
    }

    /// <summary>
    /// Joins the left-side label, the reason if it is not empty, and a timestamp label. For
    /// example, LeftSide "picture", Reason "Approved" and Timestamp on give the picture label, then
    /// "Approved", then the timestamp label, separated by " · ". Any LeftSide other than "image" or
    /// "picture" shows the name label.
    /// </summary>
    static string Summary(Core.Profile profile)
    {
        var parts = new List<string>();
        parts.Add(L.Get(profile.LeftSide switch
        {
            "image" => "LeftSideSignature",
            "picture" => "LeftSidePicture",
            _ => "LeftSideName",
        }));
        if (profile.Reason != "") parts.Add(profile.Reason);
        if (profile.Timestamp) parts.Add(L.Get("Timestamp"));
        return string.Join(" · ", parts);
    }

    void Save(IEnumerable<Core.Profile> all, string defaultId)
    {
        // Core.Profiles.Save returns the list as stored, and that list replaces the field before
        // the rows are rebuilt.
        profiles = Core.Profiles.Save(Folder, all, defaultId);
        // Sync is started without awaiting, so the rows refresh right away.
        if (App.Place.Cloud != null) _ = App.Sync.SyncAsync();
        Refresh();
    }

    async Task AddAsync()
    {
        var fresh = new Core.Profile { Name = L.Get("NewProfileName") };
        // The new profile is stored before the editor opens, because EditAsync finds profiles by
        // id in the saved list; cancelling the editor leaves the new profile in place.
        Save([.. profiles.All, fresh], profiles.Default);
        await EditAsync(fresh.Id);
    }

    // What the profile editor does after its dialog closes.
    enum After { Nothing, Delete, Duplicate }

    async Task EditAsync(string id)
    {
        var profile = profiles.All.FirstOrDefault(p => p.Id == id);
        // Returns without showing anything if the id is no longer in the list.
        if (profile == null) return;
        // Enumerating the identities runs off the UI thread.
        var identities = await Task.Run(() =>
        {
            // If enumeration throws a CoreException, the list is empty and the choices fall back
            // to the best-certificate entry and the demo identity.
            try
            {
                return Core.SigningCore.WindowsIdentities()
                    .Where(i => i.ForDocumentSigning)
                    .Select(i => (i.Name, Fingerprint: Core.ProfileSigning.Fingerprint(i.Thumbprint) ?? ""))
                    .ToList();
            }
            catch (Core.CoreException) { return []; }
        });
        // Entries pair a display name with a fingerprint. Index 0 carries an empty fingerprint, so
        // a profile with no pinned certificate ("") matches it and selects it.
        var certificates = new List<(string Name, string Fingerprint)>();
        certificates.Add((L.Get("BestCertificate"), ""));
        // Identities without a fingerprint are left out, because an empty fingerprint would clash
        // with the best-certificate entry at index 0.
        certificates.AddRange(identities.Where(i => i.Fingerprint != ""));
        var demo = Core.DemoIdentity.Load().Chain[0];
        certificates.Add((string.Format(L.Get("DemoCandidate"), demo.GetNameInfo(
            System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)),
            Core.ProfileSigning.Fingerprint(demo)));
        // A profile pinned to a certificate that is not on this device keeps that choice.
        if (profile.Certificate != "" && !certificates.Any(c =>
            string.Equals(c.Fingerprint, profile.Certificate, StringComparison.OrdinalIgnoreCase)))
            certificates.Add((L.Get("NotOnThisDevice"), profile.Certificate));
        // Loads the stored image for this profile only when the image map has an entry and that
        // file still exists; otherwise picture starts as null.
        var picture = profiles.Images.GetValueOrDefault(id) is { } existing && File.Exists(existing)
            ? File.ReadAllBytes(existing) : null;

        var content = new StackPanel { Spacing = 12, MinWidth = 440 };
        var name = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L.Get("ProfileNameHeader"),
            Text = profile.Name,
            PlaceholderText = L.Get("ProfileNamePlaceholder"),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(name, "profileName");
        var certificate = new ComboBox
        {
            Header = L.Get("Certificate"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = certificates.Select(c => c.Name).ToList(),
            SelectedIndex = Math.Max(0, certificates.FindIndex(c =>
                string.Equals(c.Fingerprint, profile.Certificate, StringComparison.OrdinalIgnoreCase))),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(certificate, "profileCertificate");
        var preview = new Microsoft.UI.Xaml.Controls.Image
        {
            Height = 90,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(preview, L.Get("StampPreview"));
        var previewFrame = new Microsoft.UI.Xaml.Controls.Border
        {
            Child = preview,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
        };
        // Kept in the same order as the left-side ItemsSource, so a selected index maps directly
        // to a stored value. An unknown stored value gives IndexOf -1, which becomes 0, meaning
        // "name".
        var sides = new[] { "name", "image", "picture" };
        var leftSide = new ComboBox
        {
            Header = L.Get("LeftSide"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { L.Get("LeftSideName"), L.Get("LeftSideSignature"), L.Get("LeftSidePicture") },
            SelectedIndex = Math.Max(0, Array.IndexOf(sides, profile.LeftSide)),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(leftSide, "profileLeftSide");
        var pictureButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var choose = SettingsWindow.Button(L.Get("ChooseImage"), "profileChooseImage", () => { }, "\uE8E5");
        // Starts with an empty label; the local Refresh fills in the label and accessible name for
        // the current side.
        var remove = SettingsWindow.Button("", "profileRemoveImage", () => { }, "\uE74D");
        pictureButtons.Children.Add(choose);
        pictureButtons.Children.Add(remove);
        var pictureNote = SettingsWindow.Note("", false);
        var problem = SettingsWindow.Note("", true);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(problem, "profileProblem");
        var language = new ComboBox
        {
            Header = L.Get("StampLanguage"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "English", "Čeština" },
            SelectedIndex = profile.StampLanguage == "cs" ? 1 : 0,
        };
        var showsReason = new Microsoft.UI.Xaml.Controls.ToggleSwitch
        {
            Header = L.Get("ShowReasonAndLocation"), IsOn = profile.ShowsReasonAndLocation,
        };
        var reason = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L.Get("Reason"), Text = profile.Reason,
            PlaceholderText = L.Get("ReasonPlaceholder"),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(reason, "profileReason");
        var location = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L.Get("Location"), Text = profile.Location,
            PlaceholderText = L.Get("LocationPlaceholder"),
        };
        var timestamp = new Microsoft.UI.Xaml.Controls.ToggleSwitch
        {
            Header = L.Get("AddTimestamp"), IsOn = profile.Timestamp,
        };
        var timestampURL = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L.Get("TimestampServer"), Text = profile.TimestampURL,
            PlaceholderText = "https://",
        };
        var ltv = new Microsoft.UI.Xaml.Controls.ToggleSwitch
        {
            Header = L.Get("LongTermValidation"), IsOn = profile.LongTermValidation,
        };

        // Rebuild the visibility and the live preview from the editor's current state.
        void Refresh()
        {
            var edited = Edited();
            var side = edited.LeftSide;
            // The picture buttons and their note are shown only when the left side uses an image.
            pictureButtons.Visibility = side == "name" ? Visibility.Collapsed : Visibility.Visible;
            pictureNote.Visibility = pictureButtons.Visibility;
            pictureNote.Text = L.Get(side == "image" ? "SignaturePictureFooter" : "PictureFooter");
            remove.Visibility = picture != null ? Visibility.Visible : Visibility.Collapsed;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(remove,
                L.Get(side == "image" ? "RemoveSignature" : "RemoveImage"));
            ((TextBlock)((StackPanel)remove.Content).Children[1]).Text = L.Get(
                side == "image" ? "RemoveSignature" : "RemoveImage");
            timestampURL.Visibility = timestamp.IsOn ? Visibility.Visible : Visibility.Collapsed;

            Core.Pixels? pixels = null;
            // A picture that cannot be decoded leaves pixels null, so the preview is drawn without
            // an image and no error appears here.
            if (side != "name" && picture != null)
            {
                try { pixels = Core.Pictures.Decode(picture, Core.Pictures.MaxPixels); }
                catch (Core.Pictures.UnreadableException) { }
            }
            // The preview uses a placeholder name and the current time, in a standard-size stamp.
            var stamp = Core.SigningCore.StandardStamp(
                Core.ProfileSigning.Stamp(edited, L.Get("YourName"), DateTimeOffset.Now, false,
                    new Core.PdfRect(0, 0, Core.Placement.StampWidth, Core.Placement.StampHeight)),
                pixels);
            // Redraws the preview image at the standard stamp height on every call.
            SignDialog.Show(preview, stamp, Core.Placement.StampHeight, root());
        }

        choose.Click += async (_, _) =>
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
            foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".heic", ".bmp", ".gif", ".tif", ".tiff" })
                picker.FileTypeFilter.Add(type);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, window());
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;
            // Reads the side selected at the moment of the pick: the signature side prepares the
            // file as a signature, the others as a picture.
            var signature = sides[Math.Max(0, leftSide.SelectedIndex)] == "image";
            try
            {
                var bytes = await File.ReadAllBytesAsync(file.Path);
                var prepared = await Task.Run(() => signature
                    ? Core.Pictures.PrepareSignature(bytes) : Core.Pictures.PreparePicture(bytes));
                // The image is written to the settings folder right away, not when the dialog is
                // saved, so it stays even if the user presses Cancel.
                await Task.Run(() => Core.Profiles.SetImage(Folder, id, prepared));
                // Set only after preparing and storing both succeed; on either handled failure the
                // earlier picture is kept.
                picture = prepared;
                problem.Visibility = Visibility.Collapsed;
            }
            catch (Core.CoreException e) when (e.Failure == Core.CoreFailure.NoInk)
            {
                problem.Text = L.Get("NoInkFound");
                problem.Visibility = Visibility.Visible;
            }
            catch (Exception e) when (e is IOException or Core.Pictures.UnreadableException or UnauthorizedAccessException)
            {
                problem.Text = L.Get("ImageUnreadable");
                problem.Visibility = Visibility.Visible;
            }
            // Runs after success and after both handled failures, so the remove button and preview
            // match picture.
            Refresh();
        };
        remove.Click += async (_, _) =>
        {
            // Removal is also written to disk right away, independent of Save or Cancel.
            await Task.Run(() => Core.Profiles.SetImage(Folder, id, null));
            picture = null;
            Refresh();
        };

        // Set by the use-by-default button before it saves; the local Save reads it to choose the
        // default id.
        var makeDefault = false;
        // Ensures the local Save writes at most once per dialog.
        var saved = false;

        content.Children.Add(name);
        content.Children.Add(certificate);
        content.Children.Add(new TextBlock
        {
            Text = L.Get("StampHeader"),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
        });
        content.Children.Add(previewFrame);
        content.Children.Add(leftSide);
        content.Children.Add(pictureButtons);
        content.Children.Add(pictureNote);
        content.Children.Add(problem);
        content.Children.Add(language);
        content.Children.Add(showsReason);
        content.Children.Add(reason);
        content.Children.Add(location);
        content.Children.Add(timestamp);
        content.Children.Add(timestampURL);
        content.Children.Add(SettingsWindow.Note(L.Get("TimestampFooter"), false));
        content.Children.Add(ltv);
        content.Children.Add(SettingsWindow.Note(L.Get("LtvFooter"), false));

        var dialog = new ContentDialog
        {
            XamlRoot = root(),
            Title = SignDialog.ProfileName(profile),
            Content = new ScrollViewer { Content = content, MaxHeight = 560, Padding = new Thickness(0, 0, 16, 0) },
            PrimaryButtonText = L.Get("Save"),
            CloseButtonText = L.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Records which follow-up action runs after ShowAsync returns.
        After after = After.Nothing;
        var extra = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Shown only when this profile is not already the default.
        if (profiles.Default != id)
            extra.Children.Add(SettingsWindow.Button(L.Get("UseByDefault"), "profileUseByDefault",
                () => { makeDefault = true; dialog.Hide(); Save(); }, "\uE734"));
        extra.Children.Add(SettingsWindow.Button(L.Get("Duplicate"), "profileDuplicate",
            () => { after = After.Duplicate; dialog.Hide(); }, "\uE8C8"));
        // Delete is offered only while more than one profile exists, so at least one profile
        // remains as a default candidate.
        if (profiles.All.Count > 1)
            extra.Children.Add(SettingsWindow.Button(L.Get("DeleteProfile"), "profileDelete",
                () => { after = After.Delete; dialog.Hide(); }, "\uE74D"));
        content.Children.Add(extra);

        // These controls change the preview; the name field only updates the title, and the
        // timestamp server and long-term validation fields trigger no refresh.
        foreach (var selector in new Microsoft.UI.Xaml.Controls.ComboBox[]
            { certificate, leftSide, language })
            selector.SelectionChanged += (_, _) => Refresh();
        foreach (var toggle in new Microsoft.UI.Xaml.Controls.ToggleSwitch[] { showsReason, timestamp })
            toggle.Toggled += (_, _) => Refresh();
        foreach (var field in new Microsoft.UI.Xaml.Controls.TextBox[] { reason, location })
            field.TextChanged += (_, _) => Refresh();
        name.TextChanged += (_, _) =>
            dialog.Title = name.Text.Trim() == "" ? L.Get("UntitledProfile") : name.Text.Trim();

        // Sets initial visibility and draws the first preview before the dialog opens.
        Refresh();
        var result = await dialog.ShowAsync();
        void Save()
        {
            if (saved) return;
            saved = true;
            var edited = Edited();
            // Replaces only the entry with this id and keeps every other profile in its current
            // order.
            this.Save(profiles.All.Select(p => p.Id == id ? edited : p),
                makeDefault ? id : profiles.Default);
        }
        // Only the primary Save button reaches this; Cancel and the Hide calls from the extra
        // buttons do not.
        if (result == ContentDialogResult.Primary) Save();

        // Duplicate clones whatever has been typed, not what was last saved.
        Core.Profile Edited() => profile with
        {
            Name = name.Text.Trim(), Certificate = certificates[Math.Max(0, certificate.SelectedIndex)].Fingerprint,
            LeftSide = sides[Math.Max(0, leftSide.SelectedIndex)],
            StampLanguage = language.SelectedIndex == 1 ? "cs" : "en",
            ShowsReasonAndLocation = showsReason.IsOn, Reason = reason.Text.Trim(), Location = location.Text.Trim(),
            Timestamp = timestamp.IsOn, TimestampURL = timestampURL.Text.Trim(), LongTermValidation = ltv.IsOn,
        };
        switch (after)
        {
            case After.Duplicate:
                // The copy gets a new uppercase GUID as its id, a "copy of" name built from the
                // edited name, and a cleared Modified value.
                var copy = Edited() with
                {
                    Id = Guid.NewGuid().ToString().ToUpperInvariant(),
                    Name = string.Format(L.Get("CopyOf"), Edited().Name),
                    Modified = null,
                };
                // Stores the pending edits to the original first, so the copy is appended to the
                // updated list rather than to the version before editing.
                Save();
                this.Save([.. profiles.All, copy], profiles.Default);
                // Copies the current image bytes to the new id, so the duplicate keeps the
                // original's image.
                if (picture != null) Core.Profiles.SetImage(Folder, copy.Id, picture);
                this.Refresh();
                break;
            // The delete path does not call the local Save, so unsaved edits in the dialog are
            // discarded.
            case After.Delete:
                var confirm = new ContentDialog
                {
                    XamlRoot = root(),
                    Title = string.Format(L.Get("DeleteProfileTitle"), SignDialog.ProfileName(profile)),
                    Content = new TextBlock { Text = L.Get("DeleteProfileText"), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
                    PrimaryButtonText = L.Get("DeleteProfile"),
                    CloseButtonText = L.Get("Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                };
                if (await confirm.ShowAsync() == ContentDialogResult.Primary)
                {
                    var remaining = profiles.All.Where(p => p.Id != id).ToList();
                    // When the deleted profile was the default, the first remaining profile
                    // becomes the new default.
                    this.Save(remaining, profiles.Default == id ? remaining[0].Id : profiles.Default);
                }
                break;
        }
    }

    async Task HistoryAsync()
    {
        // History is read off the UI thread; an empty result shows a single note and no rows.
        var versions = await Task.Run(() => Core.Profiles.History(Folder));
        var content = new StackPanel { Spacing = 8, MinWidth = 440 };
        var dialog = new ContentDialog
        {
            XamlRoot = root(),
            Title = L.Get("EarlierVersionsTitle"),
            Content = new ScrollViewer { Content = content, MaxHeight = 480 },
            CloseButtonText = L.Get("Done"),
        };
        Core.Profiles.Version? chosen = null;
        if (versions.Count == 0)
            content.Children.Add(SettingsWindow.Note(L.Get("NoEarlierVersions"), false));
        foreach (var version in versions)
        {
            // Dates that parse are shown in local time using the short "g" pattern; anything else
            // is shown as the raw stored string.
            var date = DateTimeOffset.TryParse(version.Date, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed)
                ? parsed.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : version.Date;
            var when = new StackPanel();
            when.Children.Add(new TextBlock { Text = date });
            when.Children.Add(SettingsWindow.Note(string.Join(", ",
                version.Profiles.Select(SignDialog.ProfileName)), false));
            var restore = SettingsWindow.Button(L.Get("Restore"), "restore-" + version.Date,
                () => { chosen = version; dialog.Hide(); });
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.Children.Add(when);
            Grid.SetColumn(restore, 1);
            grid.Children.Add(restore);
            content.Children.Add(grid);
        }
        await dialog.ShowAsync();
        // Closing with Done leaves chosen null and ends here without changes.
        if (chosen is not { } picked) return;
        var confirm = new ContentDialog
        {
            XamlRoot = root(),
            Title = string.Format(L.Get("RestoreTitle"),
                DateTimeOffset.TryParse(picked.Date, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var pickedDate)
                    ? pickedDate.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : picked.Date),
            Content = new TextBlock { Text = L.Get("RestoreText"), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
            PrimaryButtonText = L.Get("Restore"),
            CloseButtonText = L.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        // Restore returns the list now in effect, which replaces the field; it is then synced like
        // a normal save and the rows are rebuilt.
        profiles = await Task.Run(() => Core.Profiles.Restore(Folder, picked.Date));
        if (App.Place.Cloud != null) _ = App.Sync.SyncAsync();
        Refresh();
    }
}
