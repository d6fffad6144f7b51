/*
 * Shows a first-run guide for getting a document-signing certificate. The guide opens at startup
 * only when no marker file exists and no usable identity is found. One StackPanel inside a
 * ScrollViewer is cleared and refilled by each Show method through Begin, so the home page, the
 * import page, the page for certificates held elsewhere, the page for having none and the add-in
 * page all share one column and switch in place. Card, step-list and provider helpers build the
 * controls. The import page reads a .pfx or .p12 file, asks for its password in a dialog and
 * reports the outcome in an InfoBar.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Beldefen.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Beldefen;

/// <summary>
/// The first thing a person with no signing certificate sees, and the
/// single place the app teaches getting one. It asks one question —
/// already have one? — and answers each case on a page of its own.
/// </summary>
public sealed class GuideWindow : Window
{
    /// <summary>
    /// Marker file in the app's state folder; only its existence is checked, so its content never
    /// suppresses or allows the guide.
    /// </summary>
    static string SeenFile => Path.Combine(App.Place.StateFolder, "guide-seen");

    /// <summary>
    /// Returns without opening anything when the marker exists or at least one document-signing
    /// identity is found; otherwise it writes the marker and then opens the guide. A user who has
    /// an identity never gets a marker, so the check repeats on each call until the guide has once
    /// been shown.
    /// </summary>
    public static async Task ShowOnceIfNeededAsync()
    {
        // An explicit first-run marker: the guide opens once, not every
        // time no certificate is found.
        if (File.Exists(SeenFile))
            return;
        // Only identities usable for document signing count.
        var signable = await Task.Run(() =>
        {
            // Enumerating the identities runs on the thread pool; a CoreException counts as zero
            // identities, so a failing store leads to the guide rather than to an error.
            try { return SigningCore.WindowsIdentities().Count(i => i.ForDocumentSigning); }
            catch (CoreException) { return 0; }
        });
        if (signable > 0)
            return;
        // The marker is written before the window opens; if writing throws an IOException the
        // guide still opens this time and, with no marker on disk, is offered again on the next
        // call.
        try
        {
            Directory.CreateDirectory(App.Place.StateFolder);
            File.WriteAllText(SeenFile, DateTimeOffset.Now.ToString("O"));
        }
        catch (IOException) { }
        App.OpenGuide();
    }

    /// <summary>
    /// With outlook true the window opens straight on the add-in page instead of the home page;
    /// every other page is reached from home.
    /// </summary>
    public GuideWindow(bool outlook = false)
    {
        Title = L.Get("GuideTitle");
        page.Spacing = 12;
        page.Padding = new Thickness(24);
        page.MaxWidth = 640;
        scroller.Content = page;
        var root = new Grid();
        // The root grid carries the theme's base fill brush, so the page column sits on an opaque
        // surface.
        root.Background = (Microsoft.UI.Xaml.Media.Brush)
            Microsoft.UI.Xaml.Application.Current.Resources["SolidBackgroundFillColorBaseBrush"];
        root.Children.Add(scroller);
        Content = root;
        // The two-card choice wants room at the deliverable size,
        // and a window that survives being smaller rather than one
        // that opens cramped.
        root.Loaded += (_, _) =>
        {
            // AppWindow.Resize takes physical pixels, so the size in view pixels is multiplied by
            // the display scale: at 150% the window becomes 930 by 1080.
            var scale = root.XamlRoot.RasterizationScale;
            AppWindow.Resize(new Windows.Graphics.SizeInt32(
                (int)(620 * scale), (int)(720 * scale)));
        };
        if (outlook) ShowOutlook();
        else ShowHome();
    }

    /// <summary>
    /// Switches an already open guide to its Outlook page, so that
    /// no second window is stacked on top of it.
    /// </summary>
    public void ShowOutlookPage() => ShowOutlook();

    // Every page is rebuilt in this one column; there is no navigation.
    readonly StackPanel page = new();
    /// <summary>
    /// The column and its scroller are created once per window and reused by every page; they are
    /// initialized before the constructor body uses them.
    /// </summary>
    readonly ScrollViewer scroller = new();

    /// <summary>
    /// Starts a fresh page: removes every child of the shared column, jumps to the top without
    /// animation, optionally adds a back arrow that returns home, then adds the title.
    /// </summary>
    void Begin(string title, bool back)
    {
        page.Children.Clear();
        // Every page starts scrolled to its top.
        scroller.ChangeView(null, 0, null, true);
        if (back)
        {
            // The back control is an arrow button, not a link.
            var arrow = new Button
            {
                Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 },
                Padding = new Thickness(10, 6, 10, 6),
            };
            // The arrow shows only a glyph, so its accessible name is set explicitly from the
            // localized Back text.
            AutomationProperties.SetName(arrow, L.Get("Back"));
            AutomationProperties.SetAutomationId(arrow, "guideBack");
            arrow.Click += (_, _) => ShowHome();
            page.Children.Add(arrow);
        }
        page.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap,
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"] });
    }

    /// <summary>
    /// The home page: three answer cards each switch to their own page, followed by a demo note, a
    /// line telling what is already installed, and a card for the add-in page.
    /// </summary>
    void ShowHome()
    {
        Begin(L.Get("GuideTitle"), back: false);
        page.Children.Add(Text(L.Get("GuideQuestion")));
        page.Children.Add(Choice("\uE8E5", L.Get("GuidePfxTitle"),
            L.Get("GuidePfxSubtitle"), "guidePfx", ShowPfx));
        page.Children.Add(Choice("\uE7F4", L.Get("GuideOtherTitle"),
            L.Get("GuideOtherSubtitle"), "guideOther", ShowOther));
        page.Children.Add(Choice("\uE8D4", L.Get("GuideNoneTitle"),
            L.Get("GuideNoneSubtitle"), "guideNone", ShowNone));
        // The very end of the road: no certificate is needed at all
        // to see Beldefen stamp a real letter.
        page.Children.Add(SettingsWindow.Note(L.Get("GuideDemo"), false));

        // What is already on the machine says so on this page, where
        // a visitor comes to find it out.
        var found = SettingsWindow.Note("", false, "guideFound");
        // The note is added empty and filled later by ShowFoundAsync, which is not awaited, so the
        // page appears at once and the text arrives when the identity scan finishes.
        page.Children.Add(found);
        ShowFoundAsync(found);

        // One window holds both ways in.
        page.Children.Add(Heading(L.Get("OutlookHeader")));
        page.Children.Add(Choice("\uE715", L.Get("GuideOutlookTitle"),
            L.Get("GuideOutlookSubtitle"), "guideOutlook", ShowOutlook));
    }

    /// <summary>
    /// The add-in page, reached from the home card, from the constructor or from ShowOutlookPage;
    /// its steps, add button and status line come from the add-in helper, and the Not now button
    /// returns home.
    /// </summary>
    void ShowOutlook()
    {
        Begin(L.Get("GuideOutlookTitle"), back: true);
        page.Children.Add(Text(L.Get("GuideOutlookSubtitle")));
        page.Children.Add(Steps(OutlookAddin.Steps));
        // One row, like every other affirming/declining pair in
        // the app.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0) };
        var add = OutlookAddin.AddButton("guideOutlookAdd");
        // The add button gets the accent style to mark it as the affirming choice of the pair.
        add.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        row.Children.Add(add);
        row.Children.Add(SettingsWindow.Button(L.Get("OutlookNotNow"),
            "guideOutlookNotNow", ShowHome));
        page.Children.Add(row);
        page.Children.Add(SettingsWindow.Note(L.Get("OutlookAddNote"), false));
        page.Children.Add(OutlookAddin.Status("guideOutlookStatus"));
    }

    /// <summary>
    /// Writes the names of document-signing identities into the note, joined with commas, or a
    /// none-found text when the list is empty or the scan threw a CoreException. For two identities
    /// A and B, the GuideFound format is filled with "A, B".
    /// </summary>
    async Task ShowFoundAsync(TextBlock note)
    {
        var found = await Task.Run(() =>
        {
            try
            {
                return SigningCore.WindowsIdentities()
                    .Where(i => i.ForDocumentSigning).Select(i => i.Name).ToList();
            }
            catch (CoreException) { return new System.Collections.Generic.List<string>(); }
        });
        note.Text = found.Count == 0
            ? L.Get("GuideFoundNone")
            : string.Format(L.Get("GuideFound"), string.Join(", ", found));
    }

    /// <summary>
    /// The import page: three numbered steps, the import button with its result bar, then three
    /// notes.
    /// </summary>
    void ShowPfx()
    {
        Begin(L.Get("GuidePfxTitle"), back: true);
        page.Children.Add(Steps(L.Get("GuidePfxStep1"), L.Get("GuidePfxStep2"),
            L.Get("GuidePfxStep3")));
        // The same action as Settings': the guide is a way in, not a
        // separate feature.
        var result = new InfoBar { IsClosable = false, IsOpen = false };
        AutomationProperties.SetAutomationId(result, "guideImportResult");
        // The click handler discards the task, so the click returns at once while the picker and
        // dialog run.
        var pfx = SettingsWindow.Button(L.Get("ImportCertificate"), "guideImport",
            () => _ = ImportAsync(result), "\uE8B5");
        pfx.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        page.Children.Add(pfx);
        page.Children.Add(result);
        page.Children.Add(SettingsWindow.Note(L.Get("GuidePfxWizard"), false));
        page.Children.Add(SettingsWindow.Note(L.Get("GuidePfxAccount"), false));
        page.Children.Add(SettingsWindow.Note(L.Get("GuideKeepSafe"), false));
    }

    /// <summary>
    /// Picks a .pfx or .p12 file, asks for its password, imports it on the thread pool and reports
    /// the outcome in the given bar. Cancelling the picker or the dialog returns without touching
    /// the bar.
    /// </summary>
    async Task ImportAsync(InfoBar result)
    {
        var picker = new FileOpenPicker();
        // A WinUI desktop window must hand its handle to the picker before the picker can be
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".pfx");
        picker.FileTypeFilter.Add(".p12");
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        var password = new PasswordBox { Header = L.Get("GuidePasswordHeader"),
            PlaceholderText = L.Get("GuidePasswordHint") };
        AutomationProperties.SetAutomationId(password, "guidePassword");
        // The dialog needs the window's XamlRoot to know where to appear; the password box is its
        // only content.
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot,
            Title = L.Get("ImportCertificate"), Content = password,
            PrimaryButtonText = L.Get("Import"), CloseButtonText = L.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The password is read only after the dialog closed with the primary button, so a
        // cancelled entry is never used.
        var secret = password.Password;
        try
        {
            var bytes = await File.ReadAllBytesAsync(file.Path);
            // The import runs off the UI thread. On success the bar lists the imported names
            // followed by a line break and the reopen text, so one identity named X gives X, a new
            // line, then that text.
            var imported = await Task.Run(() => CertificateImport.Import(bytes, secret));
            result.Severity = InfoBarSeverity.Success;
            result.Title = L.Get("GuideImported");
            result.Message = string.Join(", ", imported.Select(i => i.Name)) + "\n" +
                L.Get("GuideImportedReopen");
        }
        catch (CertificateImport.ImportException ex)
        {
            result.Severity = InfoBarSeverity.Error;
            result.Title = L.Get("NotImported");
            // Known import failures map to localized texts: wrong password, no private key, and
            // any other reason to the not-a-file text.
            result.Message = L.Get(ex.Why switch
            {
                CertificateImport.Failure.WrongPassword => "GuideWrongPassword",
                CertificateImport.Failure.NoPrivateKey => "GuideNoPrivateKey",
                _ => "GuideNotAFile",
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            result.Severity = InfoBarSeverity.Error;
            result.Title = L.Get("NotImported");
            result.Message = ex.Message;
        }
        // Reached after success or after either handled failure, so each of these outcomes opens
        // the bar.
        result.IsOpen = true;
    }

    /// <summary>
    /// The page for a certificate held elsewhere: steps for each place it may live, then a button
    /// to the import page, since the result is a file to bring here.
    /// </summary>
    void ShowOther()
    {
        Begin(L.Get("GuideOtherTitle"), back: true);
        page.Children.Add(Heading(L.Get("GuideOnWindows")));
        page.Children.Add(Steps(L.Get("GuideWindowsStep1"), L.Get("GuideWindowsStep2")));
        page.Children.Add(SettingsWindow.Note(L.Get("GuideWindowsNoKey"), false));

        page.Children.Add(Heading(L.Get("GuideOnMac")));
        page.Children.Add(Steps(L.Get("GuideMacStep1"), L.Get("GuideMacStep2")));
        page.Children.Add(SettingsWindow.Note(L.Get("GuideMacNoKey"), false));

        page.Children.Add(Heading(L.Get("GuideISignum")));
        page.Children.Add(Text(L.Get("GuideISignumStep")));

        page.Children.Add(Heading(L.Get("GuideThenHere")));
        page.Children.Add(Text(L.Get("GuideCopyHere")));
        page.Children.Add(SettingsWindow.Button(L.Get("GuidePfxTitle"),
            "guideToPfx", ShowPfx));
        page.Children.Add(SettingsWindow.Note(L.Get("GuideKeepSafe"), false));
    }

    /// <summary>
    /// The page for having no certificate: three provider entries with their pages, then how the
    /// result comes back here.
    /// </summary>
    void ShowNone()
    {
        Begin(L.Get("GuideNoneTitle"), back: true);
        page.Children.Add(Text(L.Get("GuideInPerson")));
        page.Children.Add(Provider(L.Get("GuidePostSignumName"), L.Get("GuidePostSignum"),
            "https://www.postsignum.cz/kvalifikovane_certifikaty.html"));
        page.Children.Add(Provider("I.CA", L.Get("GuideICA"),
            "https://www.ica.cz/kvalifikovany-certifikat"));
        page.Children.Add(Provider("eIdentity", L.Get("GuideEIdentity"),
            "https://www.eidentity.cz/"));

        page.Children.Add(Heading(L.Get("GuideThenHere")));
        page.Children.Add(Text(L.Get("GuideMadeHere")));
        page.Children.Add(SettingsWindow.Note(L.Get("GuideNoCard"), false));
    }

    /// <summary>
    /// Wrapping text, used for every plain paragraph in the guide.
    /// </summary>
    static TextBlock Text(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A bold wrapped line with a small top margin, used for section headings and provider names.
    /// </summary>
    static TextBlock Heading(string text) => new()
    { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
      Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] };

    /// <summary>
    /// Builds a numbered list: each step becomes a two-column grid, with the number in an
    /// auto-width column and the text filling the rest. For three steps the labels are 1., 2. and
    /// 3.
    /// </summary>
    static StackPanel Steps(params string[] steps)
    {
        var panel = new StackPanel { Spacing = 8 };
        for (var n = 0; n < steps.Length; n++)
        {
            // A grid, so a wrapped step lines up under its own text
            // rather than under its number.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock { Text = $"{n + 1}.",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] });
            var body = Text(steps[n]);
            Grid.SetColumn(body, 1);
            row.Children.Add(body);
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// One of the guide's answers, as a whole card: a glyph, a title,
    /// a subtitle and a chevron.
    /// </summary>
    static Button Choice(string glyph, string title, string subtitle, string automationId,
        Action action)
    {
        // Glyph and chevron take their natural width while the title and subtitle column takes all
        // remaining space, which pushes the chevron to the right edge.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 22,
            VerticalAlignment = VerticalAlignment.Top });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] });
        text.Children.Add(new TextBlock { Text = subtitle, TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)
                Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var go = new FontIcon { Glyph = "\uE76C", FontSize = 12,
            VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(go, 2);
        grid.Children.Add(go);
        // Stretching both the button and its content makes each card span the full column width,
        // so all cards line up.
        var button = new Button { Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16, 12, 16, 12) };
        AutomationProperties.SetAutomationId(button, automationId);
        // The content is a grid, so the title is set as the accessible name that screen readers
        // announce.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A provider entry: its name as a heading, a description, and a link button that opens the
    /// given address.
    /// </summary>
    static StackPanel Provider(string name, string what, string url)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(Heading(name));
        panel.Children.Add(Text(what));
        // new Uri throws on a string it cannot parse, so the given url has to be an absolute
        // address.
        panel.Children.Add(new HyperlinkButton
        { Content = L.Get("GuideProviderPage"), NavigateUri = new Uri(url),
          // A bare link, not a button's own padded surface.
          Padding = new Thickness(0) });
        return panel;
    }
}
