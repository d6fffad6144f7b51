/*
 * Runs a dialog in which the user reviews several PDF documents one at a time, moves or adds
 * signature boxes, picks a profile and certificate, and then signs every signable document after
 * one confirmation. ShowAsync builds all controls first, then defines local functions that share
 * captured state: the shown index, the signing flag, the whole-document snapshot in before, and
 * the lists of rendered surfaces and placement boxes. Navigation goes through ShowCurrent, which
 * renders a page into a Surface, and RenderBoxes then draws each placement onto its surface. Edits
 * go through the batch and then RefreshPlace. The dialog's content switches between the review
 * panel, the whole-document panel and the progress panel. Signing runs BatchSigning.SignAll off
 * the UI thread and posts each row update back to it.
 */
namespace Beldefen;

using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Beldefen.Core;
using Entry = Beldefen.Core.BatchSigning.Entry;

/// <summary>Signs several documents, each where the signature belongs.
/// Nothing is changed until SignAll, so looking at each one first is always safe.</summary>
internal static class SeveralDialog
{
    /// <summary>One page of the document being signed. The canvas matches its page, so a
    /// point becomes DipPerPoint DIPs along each axis.</summary>
    private sealed record Surface(int Index, Canvas Layer, double WidthPt, double HeightPt, double DipPerPoint);

    /// <summary>A batch from the file manager: the original behind each path, and why a file could not be had.</summary>
    public sealed record FromFileManager(Func<string, string> OriginalOf, IReadOnlyDictionary<string, string> Failures);

    /// <summary>The signed file for each document that was signed.</summary>
    public static async Task<IReadOnlyList<string>> ShowAsync(
        XamlRoot root, nint window, IReadOnlyList<string> paths, FromFileManager? fileManager = null)
    {
        // The page is as wide as the dialog's height allows, within 220 to 380 DIPs: a root 1000
        // high gives 570 / 1.414 ≈ 403, clamped to 380; one 700 high gives 270 / 1.414 ≈ 191,
        // raised to 220.
        var pageWidth = Math.Clamp((root.Size.Height - 430) / 1.414, 220, 380);
        var batch = new BatchSigning(paths, L.Get("NotAPdfFile"), PlacementFinder.SuggestsPlaces(App.Place.SettingsFolder));

        // A vanished file is shown as such instead of counted as never having started.
        foreach (var entry in batch.Entries)
        {
            // When fileManager is null, the null-conditional yields null rather than true, so no
            // failure is set.
            if (fileManager?.Failures.TryGetValue(entry.Path, out var missing) == true) entry.Failure = missing;
        }

        // The groups are computed once here, and nothing later in this method recomputes them.
        // Entries, ShowGroupInfo and the Apply call at signing all use these same lists.
        var groups = FileManagerSigning.Groups(batch.Entries);
        // Same-place mode starts on only for a file manager batch with more than one readable
        // document. The checkbox can change it later.
        var samePlace = fileManager is not null && batch.Entries.Count(e => e.Data is not null) > 1;

        var choices = await SigningChoices.LoadAsync();
        var profiles = choices.Profiles;
        var profile = profiles.DefaultProfile;
        // selected is the certificate candidate used for signing. It is re-picked whenever the
        // profile changes.
        var selected = choices.Pick(profile);

        // shown indexes into Entries(), not into batch.Entries.
        var shown = 0;
        // While signing is true, every edit handler returns early and the dialog refuses to close.
        var signing = false;
        (IReadOnlyList<Placement> Placements, int Selected, bool Adjusted)? before = null;
        // Pages that are rendered right now. A placement whose page has no surface here gets no
        // box drawn.
        var surfaces = new List<Surface>();
        var secondary = ThemeBrush("TextFillColorSecondaryBrush");
        var caution = ThemeBrush("SystemFillColorCautionBrush");

        // The page the signature is on.
        var page = new Border
        {
            Width = pageWidth, HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = ThemeBrush("CardStrokeColorDefaultBrush"), BorderThickness = new(1),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
        };
        var unreadable = new TextBlock
        {
            Text = L.Get("CannotBeRead"), Foreground = secondary,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 60, 0, 60), Visibility = Visibility.Collapsed,
        };
        // Kept parallel to the current entry's Placements: boxes[i] draws placement i.
        var boxes = new List<PlacementBox>();
        var previousDocument = Arrow("\uE76B", "PreviousDocument", "previousDocument");
        var nextDocument = Arrow("\uE76C", "NextDocument", "nextDocument");
        var name = new TextBlock { Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"], TextTrimming = TextTrimming.CharacterEllipsis };
        // Where the signature goes, and how that was found.
        var place = new TextBlock { Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(place, "severalPlace");
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name, place } };

        // Every page of the document, to put the signature on another one.
        var wholeButton = new Button { Content = L.Get("WholeDocument"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(wholeButton, "wholeDocument");

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var arrows = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { previousDocument, nextDocument } };
        grid.Children.Add(arrows);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        Grid.SetColumn(wholeButton, 2);
        grid.Children.Add(wholeButton);

        var help = new TextBlock
        {
            Text = L.Get("SeveralHelp"), TextWrapping = TextWrapping.Wrap,
            Foreground = secondary, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };

        var profilePicker = new ComboBox
        {
            Header = L.Get("Profile"), HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = profiles.All.Select(SignDialog.ProfileName).ToList(),
            SelectedIndex = profiles.All.ToList().IndexOf(profile),
        };
        AutomationProperties.SetAutomationId(profilePicker, "signProfile");

        var picker = new ComboBox
        {
            Header = L.Get("Certificate"), HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = choices.Candidates.Select(c => c.Label).ToList(),
            SelectedIndex = choices.Candidates.IndexOf(selected),
        };
        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = secondary,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };

        // How many documents share the place shown.
        var groupBar = new InfoBar
        {
            Severity = InfoBarSeverity.Informational, IsClosable = false, IsOpen = true,
        };
        AutomationProperties.SetAutomationId(groupBar, "samePlaceInfo");

        var samePlaceBox = new CheckBox { Content = L.Get("SamePlaceEverywhere"), IsChecked = true };
        AutomationProperties.SetAutomationId(samePlaceBox, "samePlace");

        var review = new StackPanel
        {
            Spacing = 12,
            Children = { page, unreadable, grid, help },
        };
        // The group bar and checkbox are only ever added when same-place mode starts on. Later the
        // checkbox just shows or hides the bar.
        if (samePlace)
        {
            review.Children.Insert(0, groupBar);
            review.Children.Add(samePlaceBox);
        }

        // Each picker is shown only when it offers more than one choice.
        if (profiles.All.Count > 1) review.Children.Add(profilePicker);
        if (choices.Candidates.Count > 1) review.Children.Add(picker);
        review.Children.Add(summary);

        var errorBar = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false, Title = L.Get("NotSignedTitle") };
        AutomationProperties.SetAutomationId(errorBar, "signError");

        // Every page of one document, underneath its help.
        var wholeHelp = new TextBlock
        {
            Text = L.Get("WholeDocumentHelp"), TextWrapping = TextWrapping.Wrap,
            Foreground = secondary, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };
        var wholePages = new StackPanel { Spacing = 12 };
        var whole = new StackPanel { Spacing = 12, Children = { wholeHelp, wholePages } };

        // While it signs: what it says now that it is doing it, not what it is about to do.
        var progress = new StackPanel { Spacing = 10 };
        var outcome = new TextBlock
        {
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(outcome, "severalOutcome");

        // Built for every entry, including unreadable or vanished ones, so UpdateRow can look up
        // any entry the batch reports.
        var rows = new Dictionary<BatchSigning.Entry, (ProgressRing Ring, TextBlock Text)>();
        foreach (var entry in batch.Entries)
        {
            var ring = new ProgressRing { Width = 16, Height = 16, IsActive = false };
            var status = new TextBlock { Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], TextWrapping = TextWrapping.Wrap };
            var row = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = entry.Name, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ring, status } },
                },
            };
            AutomationProperties.SetAutomationId(row, "severalEntry:" + entry.Name);
            AutomationProperties.SetName(row, entry.Name);
            rows[entry] = (ring, status);
            progress.Children.Add(row);
        }

        // Leaves room around the page: a 380 DIP page gives 500, and a 220 DIP page gives the 440
        // minimum.
        var content = new StackPanel { Width = Math.Max(440, pageWidth + 120), Spacing = 12, Children = { review } };
        var scroller = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var dialog = new ContentDialog
        {
            XamlRoot = root, Title = L.Get("SignSeveral"), Content = scroller,
            CloseButtonText = L.Get("Cancel"), DefaultButton = ContentDialogButton.Primary,
        };
        // These overrides let the dialog grow past its default size to fit the page.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        dialog.Resources["ContentDialogMaxHeight"] = 1000.0;

        // The clamp keeps shown in range when Entries() shrinks. For example, shown 5 with three
        // entries gives index 2.
        Entry Current() => Entries()[Math.Clamp(shown, 0, Entries().Count - 1)];

        // What is to be shown: one per document, or one per group when the same place is used everywhere.
        List<Entry> Entries()
        {
            // In same-place mode a group is represented by its first entry. Editing that entry
            // edits what FileManagerSigning.Apply receives when signing starts.
            return samePlace
                ? groups.Select(group => group[0]).ToList()
                : batch.Entries.ToList();
        }

        void ShowGroupInfo()
        {
            if (!samePlace) return;
            var group = groups[Math.Clamp(shown, 0, groups.Count - 1)];
            // With one group the message gives that group's size. Otherwise it gives the group's
            // 1-based position: the second of three groups of 4 documents shows 2, 3 and the count
            // of 4.
            if (groups.Count == 1)
                groupBar.Message = string.Format(L.Get("SamePlaceAll"), group.Count);
            else
                groupBar.Message = string.Format(L.Get("SamePlaceGroup"), shown + 1, groups.Count, L.Count("Documents", group.Count));
        }

        // One page of a document with a layer for its placements. Tapping the page
        // adds a placement like the selected one where it was tapped.
        Grid View(PdfDocument document, Entry entry, int index, string automationId)
        {
            var (widthPt, heightPt) = entry.PageSizes[index];
            // Keeps the page's aspect ratio: an 842 by 595 point page at 380 DIPs wide is 380 ×
            // 842 / 595 ≈ 538 DIPs high.
            var height = pageWidth * heightPt / widthPt;

            var image = new Image { Width = pageWidth, Height = height, Stretch = Stretch.Uniform };
            // The scale is in device pixels per point, so the bitmap matches the screen's
            // resolution. At 380 DIPs, scale 1.5 and 595 points wide, that is about 0.96 pixels
            // per point.
            var rendered = document.Render(index, pageWidth * root.RasterizationScale / widthPt);
            var bitmap = new WriteableBitmap(rendered.Width, rendered.Height);
            // The rendered BGRA bytes are copied into the bitmap's own buffer. Invalidate makes it
            // redraw, and the image no longer needs the document after this.
            using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(rendered.Bgra);
            bitmap.Invalidate();
            image.Source = bitmap;
            AutomationProperties.SetAutomationId(image, automationId);
            AutomationProperties.SetName(image, string.Format(L.Get("PageOf"), index + 1, entry.PageCount));

            // The layer is transparent where there is nothing else, and it is exactly
            // the page: a tap is the place on that page.
            var layer = new Canvas
            {
                Width = pageWidth, Height = height, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            };
            // With the canvas exactly the page, one point is pageWidth / widthPt DIPs on both
            // axes.
            var surface = new Surface(index, layer, widthPt, heightPt, pageWidth / widthPt);
            layer.Tapped += (_, e) =>
            {
                // Only taps on the empty layer itself count. A tap on a placement box has the box
                // as its source, so it does not add a second placement.
                if (signing || !ReferenceEquals(e.OriginalSource, layer)) return;
                var point = e.GetPosition(layer);
                // The new placement copies the selected one and is centred on the tap, converted
                // to points with Y flipped from the bottom. At 0.6387 DIPs per point, a tap at
                // (190, 100) on an 842-point page becomes x ≈ 297.5 and y ≈ 842 − 156.6 = 685.4.
                batch.Add(entry, entry.Placements[entry.Selected].CenteredAt(index,
                    point.X / surface.DipPerPoint, heightPt - point.Y / surface.DipPerPoint, widthPt, heightPt));
                RenderBoxes();
                ShowPlaceInfo();
            };
            // Every rendered page registers here. ShowCurrent and ShowWhole clear the list before
            // rendering again.
            surfaces.Add(surface);

            var wrapperGrid = new Grid { Width = pageWidth, Height = height };
            wrapperGrid.Children.Add(image);
            wrapperGrid.Children.Add(layer);
            return wrapperGrid;
        }

        Surface? SurfaceOf(Placement place) => surfaces.FirstOrDefault(s => s.Index == place.Page);

        // The box for each placement in order, dragged in place.
        PlacementBox Box()
        {
            var made = new PlacementBox("severalBox", true);
            // The box looks up its position on each event, since RenderBoxes trims boxes from the
            // end. A box no longer in the list gets −1, and every handler ignores it.
            int Index() => boxes.IndexOf(made);
            made.Pressed += () =>
            {
                var entry = Current();
                var index = Index();
                // Pressing an unselected box only selects it. Pressing the selected one does
                // nothing.
                if (signing || index < 0 || index == entry.Selected) return;
                entry.Selected = index;
                RenderBoxes();
            };
            made.Moved += (dx, dy) =>
            {
                var entry = Current();
                var index = Index();
                if (signing || entry.Data is null || index < 0) return;
                if (SurfaceOf(entry.Placements[index]) is not { } surface) return;
                // Drags arrive in DIPs with Y pointing down, so they are divided into points and
                // dy is negated for the page's upward Y.
                batch.Move(entry, index, entry.Placements[index].Moved(dx / surface.DipPerPoint, -dy / surface.DipPerPoint, surface.WidthPt, surface.HeightPt));
                RefreshPlace();
            };
            made.Resized += (corner, dx, dy) =>
            {
                var entry = Current();
                var index = Index();
                if (signing || entry.Data is null || index < 0) return;
                if (SurfaceOf(entry.Placements[index]) is not { } surface) return;
                batch.Move(entry, index, entry.Placements[index].Resized(corner, dx / surface.DipPerPoint, -dy / surface.DipPerPoint, surface.WidthPt, surface.HeightPt));
                RefreshPlace();
            };
            made.RemoveClicked += () =>
            {
                var index = Index();
                if (signing || index < 0) return;
                // After removing a placement, RefreshPlace re-renders the page if the selection
                // now points to a page not shown.
                batch.Remove(Current(), index);
                RefreshPlace();
            };
            return made;
        }

        void ClearBoxes()
        {
            // Boxes are taken off their canvases but stay in the list, so RenderBoxes can reuse
            // them.
            foreach (var box in boxes) box.Remove();
        }

        void RenderBoxes()
        {
            var entry = Current();
            if (entry.Data is null) { ClearBoxes(); return; }

            // Surplus boxes are removed from both their canvas and the list. Missing ones are
            // created next, so both lists end the same length.
            while (boxes.Count > entry.Placements.Count)
            {
                boxes[^1].Remove();
                boxes.RemoveAt(boxes.Count - 1);
            }

            while (boxes.Count < entry.Placements.Count) boxes.Add(Box());

            for (var i = 0; i < entry.Placements.Count; i++)
            {
                var p = entry.Placements[i];
                // A placement on a page that isn't rendered gets its box hidden, not drawn on
                // another page.
                if (SurfaceOf(p) is not { } surface) { boxes[i].Remove(); continue; }
                boxes[i].Tint(entry.NeedsCheck);
                boxes[i].Show(surface.Layer, p, surface.HeightPt, surface.DipPerPoint);
                // The second argument says whether there is more than one placement at all.
                boxes[i].Select(i == entry.Selected, entry.Placements.Count > 1);
            }
        }

        // What was found for the current document and where, and which document it is.
        void ShowPlaceInfo()
        {
            var entry = Current();
            var others = Entries();
            var counts = string.Format(L.Get("DocumentOf"), shown + 1, others.Count);
            var suffix = others.Count > 1 ? $" · {counts}" : "";
            // Counts distinct pages: placements on pages 2, 2 and 4 give 2.
            var pageCount = entry.Placements.Select(p => p.Page).Distinct().Count();

            // Precedence goes: unreadable, then needs checking, then several places, then placed
            // by hand, then how the place was found. For example, three places on two pages read
            // as 3 places on 2 pages, and two places both on zero-based page 2 read as page 3.
            place.Text = (entry.Data is null ? L.Get("CannotBeRead")
                : entry.NeedsCheck ? L.Get("CornerCheckIt")
                : entry.Placements.Count > 1
                    ? string.Format(pageCount > 1 ? L.Get("PlacesOnPages") : L.Get("PlacesOnPage"), L.Count("Places", entry.Placements.Count), pageCount > 1 ? pageCount : entry.Placements[0].Page + 1)
                : entry.Adjusted
                    ? string.Format(L.Get("PlacedByHand"), entry.Placements[0].Page + 1)
                : entry.Source switch
                {
                    PlacementFinder.Source.Field => string.Format(L.Get("FoundSignatureField"), entry.Placements[0].FieldName, entry.Placements[0].Page + 1),
                    PlacementFinder.Source.Line => string.Format(L.Get("FoundSignatureLine"), entry.Placements[0].Page + 1),
                    PlacementFinder.Source.Label => string.Format(L.Get("FoundBelowLabel"), entry.Placements[0].Page + 1),
                    _ => L.Get("CornerCheckIt"),
                }) + suffix;
            place.Foreground = entry.NeedsCheck ? caution : secondary;
        }

        // One document: the page its signature is on, the document looked at.
        void ShowCurrent()
        {
            var entry = Current();
            name.Text = entry.Name;
            ShowPlaceInfo();

            // The arrows stop at either end, and they are hidden when there is only one document
            // to show.
            previousDocument.IsEnabled = shown > 0;
            nextDocument.IsEnabled = shown < Entries().Count - 1;
            arrows.Visibility = Entries().Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            ShowGroupInfo();

            page.Visibility = entry.Data is not null ? Visibility.Visible : Visibility.Collapsed;
            unreadable.Visibility = entry.Data is null ? Visibility.Visible : Visibility.Collapsed;
            wholeButton.IsEnabled = entry.Data is not null;

            // Old boxes and surfaces go first, so nothing is drawn onto a page that is no longer
            // shown.
            ClearBoxes();
            surfaces.Clear();
            if (entry.Data is not null)
            {
                // The document is disposed after View returns. That works because the page's
                // pixels were already copied into the bitmap.
                using var document = new PdfDocument(entry.Data);
                // Only the page of the selected placement is shown in review.
                page.Child = View(document, entry, entry.Placements[entry.Selected].Page, "severalPage");
            }
            else page.Child = null;

            RenderBoxes();
        }

        // When the selected placement is on a page that is not shown, that page is shown.
        void RefreshPlace()
        {
            var entry = Current();
            // In review (before is null) only one page is rendered. If the selected placement
            // moved to another page, for instance after a removal, the whole view is rebuilt on
            // that page. In the whole-document view every page is already there.
            if (!before.HasValue && SurfaceOf(entry.Placements[entry.Selected]) is null) { ShowCurrent(); return; }
            RenderBoxes();
            ShowPlaceInfo();
        }

        // Every page of the current document, so that a signature can go on any of
        // them. What was placed before is kept, to go back to.
        async void ShowWhole()
        {
            var entry = Current();
            if (entry.Data is null || signing) return;

            // This snapshot is what ShowReview restores when the view is left without Done.
            before = (entry.Placements, entry.Selected, entry.Adjusted);
            ClearBoxes();
            surfaces.Clear();
            wholePages.Children.Clear();

            using var document = new PdfDocument(entry.Data);
            for (var index = 0; index < entry.PageCount; index++)
            {
                wholePages.Children.Add(new Border
                {
                    Child = View(document, entry, index, $"wholePage{index + 1}"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    BorderBrush = ThemeBrush("CardStrokeColorDefaultBrush"), BorderThickness = new(1),
                    Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                });
            }

            // The review panel is swapped out for the page list. ShowReview swaps it back.
            content.Children.Clear();
            content.Children.Add(whole);
            dialog.Title = entry.Name;
            dialog.PrimaryButtonText = L.Get("Done");
            // Here the primary button means Done, so it is enabled whatever the certificate or
            // batch state.
            dialog.IsPrimaryButtonEnabled = true;
            RenderBoxes();

            // Scrolls to the selected signature once the pages are laid out.
            await Task.Delay(100);
            // Guards against the box list having changed during the wait.
            if (entry.Selected < boxes.Count)
                boxes[entry.Selected].View.StartBringIntoView(new() { VerticalAlignmentRatio = 0.5 });
        }

        void ShowReview(bool keep)
        {
            var entry = Current();

            // Going back without Done undoes what was changed on the whole document.
            if (!keep && before is { } changes)
            {
                entry.Placements = changes.Placements;
                entry.Selected = changes.Selected;
                entry.Adjusted = changes.Adjusted;
            }

            // The snapshot is dropped either way, which marks the whole-document view as closed
            // for the other handlers.
            before = null;

            content.Children.Clear();
            content.Children.Add(review);
            dialog.Title = L.Get("SignSeveral");
            ShowCurrent();
            UpdateSummary();
            // Scrolls back to the top, since the whole-document view may have left the scroller
            // far down.
            scroller.ChangeView(null, 0, null, disableAnimation: true);
        }

        previousDocument.Click += (_, _) =>
        {
            shown--;
            ShowCurrent();
        };
        nextDocument.Click += (_, _) =>
        {
            shown++;
            ShowCurrent();
        };
        wholeButton.Click += (_, _) => ShowWhole();
        samePlaceBox.Click += (_, _) =>
        {
            var entry = Current();
            samePlace = samePlaceBox.IsChecked == true;
            groupBar.IsOpen = samePlace;
            // Keeps the same document in view across the switch. If it is not in the new list, as
            // when a non-first group member was showing, IndexOf gives −1 and the first entry is
            // shown.
            shown = Math.Max(0, Entries().IndexOf(entry));
            // The bar goes back at the top so its place above the page matches the initial layout.
            if (!samePlace) review.Children.Remove(groupBar);
            else if (!review.Children.Contains(groupBar)) review.Children.Insert(0, groupBar);
            ShowCurrent();
        };

        // Switching the profile makes the choice the safe way again.
        profilePicker.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is −1 when the selection is cleared, and that case is ignored.
            if (profilePicker.SelectedIndex < 0) return;
            profile = profiles.All[profilePicker.SelectedIndex];
            selected = choices.Pick(profile);
            // Setting this index also raises the certificate picker's SelectionChanged, which
            // re-reads the same candidate.
            picker.SelectedIndex = choices.Candidates.IndexOf(selected);
            UpdateSummary();
        };
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedIndex < 0) return;
            selected = choices.Candidates[picker.SelectedIndex];
            UpdateSummary();
        };

        void UpdateSummary()
        {
            summary.Text = choices.Summary(selected, profile) + "\n" + L.Get("ConfirmOnce");
            // The button counts signable documents, and it stays disabled without a valid
            // certificate or anything to sign.
            dialog.PrimaryButtonText = L.Count("SignDocuments", batch.Signable);
            dialog.IsPrimaryButtonEnabled = selected.Valid && batch.Signable > 0;
        }

        dialog.Closing += (_, args) =>
        {
            // Closing is refused while signing runs. In the whole-document view, Cancel acts as
            // going back and restores the snapshot.
            if (signing) { args.Cancel = true; return; }
            if (before.HasValue) { args.Cancel = true; ShowReview(keep: false); }
        };
        // Signs every document that can be, after one confirmation.
        var finished = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The click is always cancelled, so the dialog stays open. It closes only through the
            // close button.
            args.Cancel = true;
            // In the whole-document view the primary button is Done, which keeps the changes.
            if (before.HasValue) { ShowReview(keep: true); return; }
            if (finished || signing) return;

            // The deferral holds the dialog while confirmation is awaited.
            var defer = args.GetDeferral();
            // The certificate, profile and time are captured now, so the whole batch signs with
            // the same values even if the pickers change.
            var chosen = selected;
            var chosenProfile = profile;
            var date = DateTimeOffset.Now;

            try
            {
                content.Children.Remove(errorBar);
                // Whether confirmation is asked for depends on whether the certificate is a demo
                // one.
                if (Hello.Confirms(chosen.IsDemo)) await Hello.ConfirmAsync(window);
            }
            catch (NotConfirmedException error)
            {
                // A refused confirmation leaves the review untouched and shows why above it. The
                // error bar was removed first, so it is never added twice.
                errorBar.Message = Errors.ForSigning(error, chosen.NotAfter).Message;
                errorBar.IsOpen = true;
                content.Children.Add(errorBar);
                defer.Complete();
                return;
            }

            signing = true;

            // In same-place mode, the shown first entry's placements are handed to Apply with
            // every group before anything is signed.
            if (samePlace)
                FileManagerSigning.Apply(groups);
            dialog.IsPrimaryButtonEnabled = false;
            content.Children.Clear();
            content.Children.Add(outcome);
            content.Children.Add(progress);
            // Rows start with each entry's present status, so documents that already failed, such
            // as vanished files, show it at once.
            foreach (var entry in batch.Entries) UpdateRow(entry);
            // The deferral ends before signing, so the dialog stays responsive while the documents
            // are signed.
            defer.Complete();

            // The documents one after the other, off the UI thread; each row is
            // updated on the UI thread as its document goes. A file manager batch
            // saves beside the original; otherwise the app saves on the UI thread.
            var ui = DispatcherQueue.GetForCurrentThread();
            // SignAll is given five functions: one signs an entry's data, one saves the result and
            // returns its path, one turns an exception into the text shown, one recognises a
            // cancelled signing, and one is called as an entry's status changes.
            await Task.Run(() => batch.SignAll(
                entry => choices.Sign(entry.Data!, chosenProfile, chosen, entry.Placements, date),
                (signed, entry) =>
                {
                    if (fileManager is not null)
                        return FileManagerSigning.SaveSigned(signed, fileManager.OriginalOf(entry.Path), L.Get("SignedFolder"), FileManagerSigning.OtherFolderName(L.Get("SignedFolder")));

                    // App.SaveSigned has to run on the UI thread, so it is queued there and its
                    // result or exception is handed back through this source.
                    var saved = new TaskCompletionSource<string>();
                    ui.TryEnqueue(() =>
                    {
                        try { saved.SetResult(App.SaveSigned(signed, entry.Path)); }
                        catch (Exception failure) { saved.SetException(failure); }
                    });
                    // This blocks the background thread, not the UI thread, which is only awaiting
                    // Task.Run. A failed save rethrows here into SignAll.
                    return saved.Task.GetAwaiter().GetResult();
                },
                error => error is IOException or UnauthorizedAccessException ? error.Message : Errors.ForSigning(error, chosen.NotAfter).Message,
                error => error is CoreException c && c.Failure == CoreFailure.Cancelled,
                entry => ui.TryEnqueue(() => UpdateRow(entry))));

            // The await resumes on the UI thread, so these fields and controls are set there.
            signing = false;
            finished = true;
            var done = batch.Signed.Count();
            var failed = batch.Failed.Count();

            outcome.Text = failed == 0
                ? string.Format(L.Get("AllSigned"), done)
                : string.Format(L.Get("SomeNotSigned"), done, failed);

            // Where the signed copies landed, so they are found.
            if (fileManager is not null)
            {
                // Each distinct folder is listed once, even when many copies landed in it.
                var places = batch.Signed.Select(e => Path.GetDirectoryName(e.SignedPath)!).Distinct().ToList();
                if (places.Count > 0) outcome.Text += "\n" + string.Format(L.Get("SavedBeside"), string.Join(", ", places));
            }

            outcome.Foreground = failed == 0 ? ThemeBrush("SystemFillColorSuccessBrush") : caution;
            outcome.Visibility = Visibility.Visible;

            // An empty primary text hides that button, so signing cannot start again.
            dialog.PrimaryButtonText = "";
            dialog.CloseButtonText = L.Get("Done");
            // The secondary button appears only when there is a signed copy to show.
            if (done > 0)
            {
                // Opens the folder of the first signed copy.
                dialog.SecondaryButtonText = L.Get("ShowInExplorer");
            }
        };
        dialog.SecondaryButtonClick += (_, _) =>
        {
            var path = batch.Signed.FirstOrDefault()?.SignedPath;
            // Explorer's /select argument opens the folder with that file highlighted.
            if (path is not null) System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
        };

        // How far one document has got.
        void UpdateRow(Entry entry)
        {
            var (ring, text) = rows[entry];
            // The ring spins and is visible only while this entry is being signed.
            ring.IsActive = entry.Status == BatchSigning.Status.Signing;
            ring.Visibility = entry.Status == BatchSigning.Status.Signing ? Visibility.Visible : Visibility.Collapsed;
            text.Text = entry.Status switch
            {
                BatchSigning.Status.Signing => L.Get("Signing"),
                BatchSigning.Status.Signed => string.Format(L.Get("SignedAs"), Path.GetFileName(entry.SignedPath)),
                BatchSigning.Status.Failed => entry.Failure ?? "",
                _ => "",
            };
            text.Foreground = entry.Status switch
            {
                BatchSigning.Status.Signed => ThemeBrush("SystemFillColorSuccessBrush"),
                BatchSigning.Status.Failed => ThemeBrush("SystemFillColorCriticalBrush"),
                _ => secondary,
            };
        }

        // Renders the first document and the button text before showing. ShowAsync returns once
        // the dialog closes.
        ShowCurrent();
        UpdateSummary();
        await dialog.ShowAsync();

        // What was signed, and nothing else.
        // A dialog closed before signing returns an empty list.
        return batch.Signed.Select(entry => entry.SignedPath!).ToList();
    }

    /// <summary>
    /// Builds a small glyph button whose label is localized once and used both for accessibility
    /// and as its tooltip.
    /// </summary>
    private static Button Arrow(string glyph, string label, string id)
    {
        // An icon to step with; its name and tooltip say what it does.
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 12 },
            Padding = new(10, 6, 10, 6),
        };
        AutomationProperties.SetName(button, L.Get(label));
        AutomationProperties.SetAutomationId(button, id);
        ToolTipService.SetToolTip(button, L.Get(label));
        return button;
    }

    /// <summary>
    /// Looks up a theme brush from the application resources by key.
    /// </summary>
    internal static Brush ThemeBrush(string key) => (Brush)Application.Current.Resources[key];
}
