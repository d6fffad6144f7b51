/*
 * Shows a PDF, verifies its signatures and signs it, all inside one WinUI user control. Opening a
 * file reads its bytes and parses them off the UI thread. Each page is then rasterized into an
 * image with a transparent canvas laid over it, and a background verification fills the
 * signatures' panel and a banner. Signing starts a placing mode in which boxes drawn on those
 * canvases stand for entries in a list of placements that the user can add to, drag, resize and
 * remove. Continue hands the placements to a dialog, saves the result through the host's
 * SaveSigned delegate and reopens the saved copy. The host also supplies WindowHandle and listens
 * to TitleChanged and Signed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Beldefen.Core;

namespace Beldefen;

/// <summary>
/// Shows one PDF, verifies its signatures, and signs it.
/// Raises <see cref="TitleChanged"/> instead of touching a title bar itself.
/// </summary>
public sealed partial class DocumentView : UserControl
{
    /// <summary>The file on screen, when it has one.</summary>
    public string? DocumentPath => documentPath;

    /// <summary>Whether to show Open.</summary>
    public bool ShowsOpen
    {
        // Only a setter exists; false collapses the Open button in the command bar.
        set => OpenButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The native window's handle, for the file pickers.</summary>
    public Func<nint> WindowHandle { get; set; } = () => nint.Zero;

    /// <summary>Reports a title change: the file's name, or null.</summary>
    public event Action<string?>? TitleChanged;

    /// <summary>
    /// Writes a signed PDF into the library: bytes and title in, the file's
    /// path out, or an exception with its message.
    /// </summary>
    public Func<byte[], string, string> SaveSigned { get; set; } =
        (_, _) => throw new InvalidOperationException("no library");

    /// <summary>Reports a signed PDF once it is saved.</summary>
    public event Action<string>? Signed;

    /// <summary>
    /// Null means nothing is open; RenderPagesAsync and OnSign return early on null.
    /// </summary>
    PdfDocument? document;
    /// <summary>
    /// Compared by reference in VerifyAsync: OpenAsync and Clear each store a different array, so a
    /// verification started for older bytes finds a mismatch and discards its result.
    /// </summary>
    byte[] documentBytes = [];
    string? documentPath;
    /// <summary>
    /// The scroller width at the last render, or 0 after a reset, so that the next size change
    /// always triggers a rerender.
    /// </summary>
    double renderedWidth;
    /// <summary>
    /// A render generation counter; every RenderPagesAsync call increments it, and a loop that
    /// finds a newer value stops adding pages.
    /// </summary>
    int renders;
    readonly List<PageView> pageViews = [];

    /// <summary>
    /// Kept in step with boxes, so that boxes[i] draws places[i]; selectedPlace indexes both and is
    /// meaningful only while Placing.
    /// </summary>
    readonly List<Placement> places = [];
    readonly List<PlacementBox> boxes = [];
    int selectedPlace;
    /// <summary>
    /// Placing mode lasts exactly as long as the list holds a placement; EndPlacing empties it.
    /// </summary>
    bool Placing => places.Count > 0;

    /// <summary>
    /// DipPerPoint converts between on-screen DIPs and PDF points for this page's taps, drags and
    /// box positions.
    /// </summary>
    sealed record PageView(int Index, Grid Root, Canvas Layer,
        double WidthPt, double HeightPt, double DipPerPoint);

    public DocumentView()
    {
        InitializeComponent();
        OpenButton.Label = L.Get("Open");
        SignaturesButton.Label = L.Get("Signatures");
        ShowSignaturesButton.Content = L.Get("ShowSignatures");
        EmptyText.Text = L.Get("OpenAPdf");
        EmptyOpenButton.Content = L.Get("Open");
        PaneTitle.Text = L.Get("Signatures");
        SignButton.Label = L.Get("Sign");
        PlacingBar.Message = L.Get("PlaceTheBox");
        PlacingCancel.Content = L.Get("Cancel");
        PlacingContinue.Content = L.Get("Continue");
        PlacingRemove.Content = L.Get("RemovePlace");
        ToolTipService.SetToolTip(PlacingRemove, L.Get("RemovePlaceHelp"));
        ShowInExplorerButton.Content = L.Get("ShowInExplorer");
    }

    /// <summary>Empties the surface, showing nothing.</summary>
    public void Clear()
    {
        // EndPlacing still sees the old document, so it enables Sign; the assignment further down
        // disables it again.
        EndPlacing();
        SavedBar.IsOpen = false;
        Banner.IsOpen = false;
        // Releases the parsed document before the reference is dropped.
        document?.Dispose();
        document = null;
        documentBytes = [];
        documentPath = null;
        SignButton.IsEnabled = false;
        SignaturesButton.IsEnabled = false;
        Pages.Children.Clear();
        pageViews.Clear();
        PagesScroller.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        // A null title tells the host that nothing is shown.
        TitleChanged?.Invoke(null);
    }

    // MARK: Opening a file

    async void OnOpen(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(".pdf");
        // A desktop WinUI picker needs an owner window; the default WindowHandle returns a zero
        // handle.
        InitializeWithWindow.Initialize(picker, WindowHandle());

        // A cancelled picker returns null, and nothing changes.
        if (await picker.PickSingleFileAsync() is { } file)
            await OpenAsync(file.Path);
    }

    /// <summary>Opens a file given by the command line or another instance.</summary>
    public async Task OpenAsync(string file)
    {
        // The file is read and parsed before any field changes, so a failure leaves the current
        // document on screen.
        byte[] bytes;
        PdfDocument opened;
        try
        {
            bytes = await File.ReadAllBytesAsync(file);
            opened = await Task.Run(() => new PdfDocument(bytes));
        }
        catch (Exception error)
        {
            // A PdfException of kind Password gets the password message, any other PdfException
            // gets the unreadable message, and every other exception shows its own message.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = L.Get("CantOpen"),
                Content = error is PdfException { Why: PdfException.Kind.Password }
                    ? L.Get("CantOpenPassword")
                    : error is PdfException ? L.Get("CantOpenUnreadable") : error.Message,
                CloseButtonText = L.Get("OK"),
            };
            await dialog.ShowAsync();
            return;
        }

        // Only now is the old document replaced: placing ends, the old one is disposed and the new
        // bytes become the identity that VerifyAsync checks.
        EndPlacing();
        SavedBar.IsOpen = false;
        document?.Dispose();
        document = opened;
        documentBytes = bytes;
        documentPath = file;
        SignButton.IsEnabled = true;
        TitleChanged?.Invoke(Path.GetFileName(file));

        EmptyState.Visibility = Visibility.Collapsed;
        PagesScroller.Visibility = Visibility.Visible;
        renderedWidth = 0;
        // Pages render first, then verification runs against the same bytes, which lets it notice
        // if another file replaced them meanwhile.
        await RenderPagesAsync();
        await VerifyAsync(bytes);
    }

    async void OnPagesSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Rerenders only when the width moves more than 80 DIPs from the last render; after a
        // render at 1000, a width of 1060 is ignored and 1090 rerenders.
        if (document is null || Math.Abs(e.NewSize.Width - renderedWidth) <= 80)
            return;
        await RenderPagesAsync();
    }

    async Task RenderPagesAsync()
    {
        if (document is not { } current) return;
        // Captured before the awaits below, so a newer call can be detected when this one resumes.
        int generation = ++renders;

        if (PagesScroller.ActualWidth < 1)
        {
            // The pages survive while a tab is hidden; empty them now instead, so
            // the width it last had is not taken for the one it has.
            renderedWidth = 0;
            Pages.Children.Clear();
            pageViews.Clear();
            return;
        }
        // A 48 DIP margin and a 200 DIP floor; a scroller 848 DIPs wide gives pages 800 DIPs wide.
        double width = Math.Max(200, PagesScroller.ActualWidth - 48);
        renderedWidth = PagesScroller.ActualWidth;
        // Rendering in physical pixels keeps pages sharp: a page 612 points wide shown at 800 DIPs
        // has a scale near 1.307, and at a rasterization scale of 1.5 it renders at about 1.96
        // pixels per point.
        double pixelsPerDip = XamlRoot?.RasterizationScale ?? 1;

        Pages.Children.Clear();
        pageViews.Clear();
        for (int index = 0; index < current.PageCount; index++)
        {
            var (pageWidth, pageHeight) = current.PageSize(index);
            double scale = width / pageWidth;
            // Pages render one at a time on the thread pool; the loop resumes on the UI thread
            // after each.
            var rendered = await Task.Run(() => current.Render(index, scale * pixelsPerDip));
            // After the await the document may have changed or a newer render may have started;
            // this run then stops, and the newer render clears what it added.
            if (current != document || generation != renders) return;

            // The renderer's BGRA bytes are copied straight into the bitmap's pixel buffer;
            // Invalidate makes the new pixels show.
            var bitmap = new WriteableBitmap(rendered.Width, rendered.Height);
            using (var stream = bitmap.PixelBuffer.AsStream())
                stream.Write(rendered.Bgra);
            bitmap.Invalidate();

            // Pixel size divided by the rasterization scale gives the size in DIPs, so one image
            // pixel maps to one device pixel.
            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = bitmap,
                Width = rendered.Width / pixelsPerDip,
                Height = rendered.Height / pixelsPerDip,
            };
            // A transparent brush rather than none lets the canvas receive taps; it takes input
            // only while placing.
            var layer = new Canvas
            {
                Background = new SolidColorBrush(Colors.Transparent),
                IsHitTestVisible = Placing,
            };
            var root = new Grid { Children = { image, layer } };
            // The page's DIP-to-point ratio is measured from the image's final width, so the
            // rounding of the pixel size is accounted for.
            var view = new PageView(index, root, layer, pageWidth, pageHeight,
                image.Width / pageWidth);

            // Fires only on a click that pressed and released on the layer.
            layer.Tapped += (_, e) => OnLayerTapped(view, e);

            pageViews.Add(view);
            Pages.Children.Add(new Border
            {
                Child = root,
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
            });
        }

        // Boxes are redrawn onto the new layers, because the old canvases were cleared along with
        // the pages.
        if (Placing)
            ShowBoxes();
    }

    /// <summary>
    /// The parameter shadows the field; the field is written as this.documentBytes.
    /// </summary>
    async Task VerifyAsync(byte[] documentBytes)
    {
        // Another file opened, or the view cleared, since these bytes were read: their verdict
        // belongs to no document on screen, here and once verification returns.
        if (documentBytes != this.documentBytes) return;
        Banner.IsOpen = false;
        SignatureList.Children.Clear();
        // A spinner and a message stand in for the list until verification finishes.
        SignatureList.Children.Add(new ProgressRing { IsActive = true, HorizontalAlignment = HorizontalAlignment.Left });
        SignatureList.Children.Add(new TextBlock { Text = L.Get("VerifyingSignatures") });
        SignaturesButton.IsEnabled = true;

        List<SignatureSummary> summaries;
        try
        {
            // Verification runs on the thread pool, and each result becomes a summary for display.
            var signatures = await Task.Run(() => SigningCore.Verify(documentBytes));
            summaries = signatures.Select(SignatureSummary.Of).ToList();
        }
        catch (Exception error)
        {
            // The same stale check as at entry, since another file may have opened during the
            // await.
            if (documentBytes != this.documentBytes) return;
            SignatureList.Children.Clear();
            SignatureList.Children.Add(new TextBlock { Text = L.Get("CantReadSignatures"), Style = Style("BodyStrongTextBlockStyle") });
            SignatureList.Children.Add(new TextBlock { Text = error.Message, TextWrapping = TextWrapping.Wrap });
            return;
        }

        if (documentBytes != this.documentBytes) return;
        SignatureList.Children.Clear();
        // With no signatures the banner stays closed and only the panel explains it.
        if (summaries.Count == 0)
        {
            SignatureList.Children.Add(new TextBlock { Text = L.Get("NoSignatures"), Style = Style("BodyStrongTextBlockStyle") });
            SignatureList.Children.Add(new TextBlock { Text = L.Get("NotSigned"), TextWrapping = TextWrapping.Wrap });
            return;
        }

        foreach (var summary in summaries)
            SignatureList.Children.Add(Card(summary));

        // Any verdict other than Valid or Unknown counts as an error.
        Banner.Severity = SignatureSummary.Worst(summaries) switch
        {
            SignatureSummary.Verdict.Valid => InfoBarSeverity.Success,
            SignatureSummary.Verdict.Unknown => InfoBarSeverity.Warning,
            _ => InfoBarSeverity.Error,
        };
        // The banner text is built from every summary, while its severity comes from the worst
        // verdict.
        Banner.Message = L.Banner(summaries);
        Banner.IsOpen = true;
        // The show button is offered only while the pane column is closed.
        ShowSignaturesButton.Visibility = PaneColumn.Width.Value > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // MARK: The signatures' panel

    void OnShowSignatures(object sender, RoutedEventArgs e) => SetPane(true);

    /// <summary>Opens the signatures' panel, from the bar of an open document.</summary>
    public void ShowSignatures() => SetPane(true);

    /// <summary>
    /// The toggle's checked state decides whether the pane opens or closes.
    /// </summary>
    void OnToggleSignatures(object sender, RoutedEventArgs e) => SetPane(SignaturesButton.IsChecked == true);

    void SetPane(bool open)
    {
        // The pane is an ordinary grid column, 360 DIPs wide when open and 0 when closed.
        PaneColumn.Width = new GridLength(open ? 360 : 0);
        SignaturesButton.IsChecked = open;
        ShowSignaturesButton.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
    }

    // MARK: One signature, one card

    static UIElement Card(SignatureSummary summary)
    {
        // Valid and Unknown have their own theme brush and icon glyph; every other verdict falls
        // to the critical ones.
        var (color, glyph) = summary.Status switch
        {
            SignatureSummary.Verdict.Valid => ("SystemFillColorSuccessBrush", "\uE73E"),
            SignatureSummary.Verdict.Unknown => ("SystemFillColorCautionBrush", "\uE7BA"),
            _ => ("SystemFillColorCriticalBrush", "\uE711"),
        };
        var brush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[color];
        var v = summary.Verification;

        var stack = new StackPanel { Spacing = 6 };

        var header = new Grid { ColumnSpacing = 12, Padding = new Thickness(10), CornerRadius = new CornerRadius(8) };
        // The background key is derived from the brush key, so SystemFillColorSuccessBrush becomes
        // SystemFillColorSuccessBackgroundBrush.
        header.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[color.Replace("Brush", "BackgroundBrush")];
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());

        var badge = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = brush };
        badge.Child = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = new SolidColorBrush(Colors.White) };
        header.Children.Add(badge);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = L.Title(summary.Status), Foreground = brush, Style = Style("BodyStrongTextBlockStyle") });
        // Without a signer name, the card names a document timestamp or an unknown signer.
        titles.Children.Add(new TextBlock { Text = summary.SignerName ?? L.Get(v.DocumentTimestamp ? "DocumentTimestamp" : "UnknownSigner"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        stack.Children.Add(header);

        if (summary.Reason is { } why) stack.Children.Add(Wrapped(L.Text(why)));
        if (v.SigningTime is { } when)
        {
            // Local time in the current culture's full date and short time pattern.
            stack.Children.Add(Wrapped(when.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)));
            // The caption says whether the time came from a timestamp authority or from the
            // signer's computer.
            stack.Children.Add(Caption(L.Get(summary.TimeIsTimestamped ? "TimeFromAuthority" : "TimeFromComputer")));
        }
        if (!string.IsNullOrEmpty(v.Reason)) stack.Children.Add(Labeled("Reason", v.Reason));
        if (!string.IsNullOrEmpty(v.Location)) stack.Children.Add(Labeled("Location", v.Location));
        foreach (var note in summary.Notes) stack.Children.Add(Caption(L.Text(note)));

        // The technical details stay folded in an expander below the summary.
        stack.Children.Add(new Expander { Header = L.Get("Details"), Content = Details(v), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left });
        return stack;
    }

    static StackPanel Details(VerifiedSignature v)
    {
        var stack = new StackPanel { Spacing = 4 };
        if (v.Certificate is { } certificate)
        {
            // A dash stands in for a missing name.
            stack.Children.Add(Labeled("Certificate", certificate.CommonName ?? "–"));
            if (certificate.Organization != null) stack.Children.Add(Labeled("Organization", certificate.Organization));
            stack.Children.Add(Labeled("IssuedBy", certificate.Issuer ?? "–"));
            stack.Children.Add(Labeled("QualifiedCertificate", L.Get(v.Qualified ? "Yes" : "No")));
            stack.Children.Add(Labeled("ValidUntil", certificate.NotAfter.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)));
        }
        // Shown only when the chain has two or more entries, joining all but the first; a chain A,
        // B, C reads "B → C".
        if (v.Chain.Count > 1) stack.Children.Add(Labeled("TrustedThrough", string.Join(" → ", v.Chain.Skip(1))));
        if (v.Timestamp is { } stamp) stack.Children.Add(Labeled("Timestamp", stamp.Valid ? stamp.Authority ?? "–" : L.Get("NotValid")));
        // Any other revocation string, null included, reads as not checked.
        stack.Children.Add(Labeled("Revocation", L.Get(v.Revocation switch { "good" => "NotRevoked", "revoked" => "Revoked", "unknown" => "Unknown", _ => "NotChecked" })));
        stack.Children.Add(Labeled("LongTermValidation", L.Get(v.EmbeddedRevocationData ? "Yes" : "No")));
        // The three known SubFilter values get friendly names; any other value is shown as it is.
        stack.Children.Add(Labeled("Format", v.SubFilter switch { "ETSI.CAdES.detached" => "PAdES", "adbe.pkcs7.detached" => "PKCS #7 (Adobe)", "ETSI.RFC3161" => L.Get("DocumentTimestamp"), var o => o }));
        stack.Children.Add(Labeled("Field", v.Field));
        return stack;
    }

    static UIElement Labeled(string key, string value)
    {
        var row = new Grid { ColumnSpacing = 8 };
        // A fixed 140 DIP label column aligns the values across rows.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock
        {
            Text = L.Get(key),
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
        });
        var text = Wrapped(value);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Selectable so values can be copied.
    /// </summary>
    static TextBlock Wrapped(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    static TextBlock Caption(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Style = Style("CaptionTextBlockStyle"),
        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
    };

    /// <summary>
    /// Looks up a style in the application's resources; a missing key or a resource of the wrong
    /// type throws here.
    /// </summary>
    static Microsoft.UI.Xaml.Style Style(string key) =>
        (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    // MARK: Signing

    async void OnSign(object sender, RoutedEventArgs e)
    {
        // With no document open there is nothing to place on.
        if (document is not { } current) return;
        SavedBar.IsOpen = false;

        // The finder proposes a starting place from the bytes, the parsed document and a setting
        // read from the settings folder.
        var placed = PlacementFinder.Find(documentBytes, current,
            PlacementFinder.SuggestsPlaces(App.Place.SettingsFolder));
        places.Clear();
        // Placing starts with exactly one place, the suggested one, and selects it.
        places.Add(placed.Suggested);
        selectedPlace = 0;
        PlacingBar.IsOpen = true;
        // The banner is hidden while placing; EndPlacing shows it again.
        Banner.Visibility = Visibility.Collapsed;
        SignButton.IsEnabled = false;
        // Turning on the page layers lets taps add boxes.
        foreach (var view in pageViews)
            view.Layer.IsHitTestVisible = true;

        ShowBoxes();
        await Task.Yield();               // so the pages count as realized
        // Centres the first box vertically in the viewport, if any box exists.
        boxes.FirstOrDefault()?.View.StartBringIntoView(new BringIntoViewOptions
        {
            VerticalAlignmentRatio = 0.5,
            AnimationDesired = true,
        });
    }

    /// <summary>
    /// Cancel drops every place and box and leaves the document unchanged.
    /// </summary>
    void OnPlacingCancel(object sender, RoutedEventArgs e) => EndPlacing();

    async void OnPlacingContinue(object sender, RoutedEventArgs e)
    {
        // Requires placing mode and a file path, since the path is handed to SaveSigned.
        if (!Placing || documentPath is not { } path) return;
        // Back gives null, and the boxes stay as they are.
        if (await SignDialog.ShowAsync(XamlRoot, WindowHandle(), documentBytes, [.. places]) is not { } signed)
            return;
        string saved;
        try
        {
            // The host's delegate writes the signed bytes and returns the new file's path; the
            // default throws.
            saved = SaveSigned(signed, path);
        }
        catch (Exception error)
        {
            // Nothing changes: the document and its boxes stay on screen.
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = L.Get("NotSignedTitle"),
                Content = error.Message,
                CloseButtonText = L.Get("OK"),
            }.ShowAsync();
            return;
        }
        // Opening the signed copy ends placing.
        await OpenAsync(saved);
        // Set after OpenAsync, because opening a file closes the saved bar.
        SavedBar.Title = string.Format(L.Get("SignedAs"), Path.GetFileName(saved));
        SavedBar.IsOpen = true;
        // The host hears of the saved file only after it is open on screen.
        Signed?.Invoke(saved);
    }

    // MARK: Several boxes

    // The one in focus goes; with one place there is nothing to remove, and a
    // dead button beats an incorrect one.
    void OnPlacingRemove(object sender, RoutedEventArgs e)
    {
        // With fewer than two places the command does nothing.
        if (places.Count < 2) return;

        places.RemoveAt(selectedPlace);
        // Keeps the selection inside the list: removing index 2 of three places selects index 1,
        // while removing index 0 keeps 0.
        selectedPlace = Math.Min(selectedPlace, places.Count - 1);
        ShowBoxes();
    }

    void OnPlacingRemoveKey(Microsoft.UI.Xaml.Input.KeyboardAccelerator sender,
        Microsoft.UI.Xaml.Input.KeyboardAcceleratorInvokedEventArgs args)
    {
        // Backspace is a command only while the boxes are the thing being worked
        // on; in a text field it is the character.
        if (!Placing || FocusManager.GetFocusedElement(XamlRoot) is
            TextBox or AutoSuggestBox or PasswordBox)
            return;

        // Marked handled so that Backspace goes no further once it has removed a box.
        args.Handled = true;
        OnPlacingRemove(sender, new RoutedEventArgs());
    }

    void OnShowInExplorer(object sender, RoutedEventArgs e)
    {
        // Explorer opens the folder with the file selected; the path is quoted so spaces survive.
        if (documentPath is { } path)
            Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>
    /// Ends placing from any state and can be called when placing never began.
    /// </summary>
    void EndPlacing()
    {
        places.Clear();
        foreach (var box in boxes)
            box.Remove();
        boxes.Clear();
        PlacingBar.IsOpen = false;
        Banner.Visibility = Visibility.Visible;
        // Sign is enabled again only if a document is open.
        SignButton.IsEnabled = document != null;
        foreach (var view in pageViews)
            view.Layer.IsHitTestVisible = false;
    }

    // Add a box: only on a page's own surface.
    void OnLayerTapped(PageView view, TappedRoutedEventArgs e)
    {
        // Taps that start on a box have a different original source, so they select or drag it
        // instead of adding one.
        if (!Placing || e.OriginalSource != view.Layer) return;

        // Points are points regardless of how large the page is on screen.
        var point = e.GetPosition(view.Layer);
        // A new box takes the selected one's size, centered where the page was tapped.
        var selected = places[selectedPlace];
        // DIPs become points and y is flipped because PDF y runs upward; at 1.3 DIPs per point on
        // a page 792 points high, a tap at (130, 260) centres at (100, 592).
        var next = selected.CenteredAt(view.Index, point.X / view.DipPerPoint,
            view.HeightPt - point.Y / view.DipPerPoint, view.WidthPt, view.HeightPt);
        places.Add(next);
        // The new box becomes the selected one, so a further tap copies its size.
        selectedPlace = places.Count - 1;
        ShowBoxes();
    }

    void ShowBoxes()
    {
        // Trims or grows the box list until it matches the places one for one, reusing existing
        // boxes.
        while (boxes.Count > places.Count) { boxes[^1].Remove(); boxes.RemoveAt(boxes.Count - 1); }
        while (boxes.Count < places.Count) boxes.Add(MakeBox());

        for (int i = 0; i < places.Count; i++)
        {
            // The page may have no view, for example after a hidden tab emptied the pages; its box
            // is then taken off screen.
            var view = View(places[i]);
            if (view != null)
                boxes[i].Show(view.Layer, places[i], view.HeightPt, view.DipPerPoint);
            else
                boxes[i].Remove();
            boxes[i].Select(i == selectedPlace, false);
        }
        bool several = places.Count > 1;
        // Count and Remove appear only when there are several places.
        PlacesText.Text = several ? L.Count("Places", places.Count) : "";
        PlacesText.Visibility =
            PlacingRemove.Visibility = several ? Visibility.Visible : Visibility.Collapsed;
    }

    // One box's wiring, so each one's index is read where it belongs
    // rather than captured at the moment of making it once.
    PlacementBox MakeBox()
    {
        var box = new PlacementBox("signatureBox", false);
        box.Pressed += () =>
        {
            // The index is looked up on each event, because removals shift positions; -1 means the
            // box has left the list.
            int index = boxes.IndexOf(box);
            if (index < 0 || index == selectedPlace) return;
            selectedPlace = index;
            ShowBoxes();
        };
        box.Moved += (dx, dy) =>
        {
            int index = boxes.IndexOf(box);
            if (index < 0 || View(places[index]) is not { } view) return;
            // Screen y grows downward and PDF y upward, so dy is negated; dragging 13 DIPs down at
            // 1.3 DIPs per point moves the place 10 points down.
            places[index] = places[index].Moved(
                dx / view.DipPerPoint, -dy / view.DipPerPoint, view.WidthPt, view.HeightPt);
            selectedPlace = index;
            ShowBoxes();
        };
        box.Resized += (corner, dx, dy) =>
        {
            int index = boxes.IndexOf(box);
            if (index < 0 || View(places[index]) is not { } view) return;
            places[index] = places[index].Resized(
                corner, dx / view.DipPerPoint, -dy / view.DipPerPoint, view.WidthPt, view.HeightPt);
            selectedPlace = index;
            ShowBoxes();
        };
        return box;
    }

    /// <summary>
    /// The first rendered view of the place's page, or null when that page has no view.
    /// </summary>
    PageView? View(Placement p) => pageViews.FirstOrDefault(v => v.Index == p.Page);
}
