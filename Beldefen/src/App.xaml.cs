using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.Activation;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Storage.Pickers;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Beldefen.Core;
using WinRT;

namespace Beldefen;

public partial class App : Application
{
    private static SettingsWindow? settings;
    private static GuideWindow? guide;

    public static event Action? LibraryMoved;

    // The one signed-in account per provider for the whole session, so sign-in and conversion share tokens.
    private static readonly Dictionary<CloudLibrary.Provider, CloudAccount> accounts = new();

    public static CloudAccount Account(CloudLibrary.Provider provider)
    {
        // The lock makes get-or-create one step, so two callers never end up with two accounts for
        // the same provider.
        lock (accounts)
            return accounts.TryGetValue(provider, out var a)
                ? a : accounts[provider] = new CloudAccount(provider, Place.AccountsFolder);
    }

    // What a saved library id plugs into.
    //
    // A real switch rather than Enum.TryParse, on purpose: the saved id has its own spelling, not the enum's.
    public static CloudLibrary.Provider? ProviderOf(string key) => key switch
    {
        "onedrive" => CloudLibrary.Provider.OneDrive,
        "dropbox" => CloudLibrary.Provider.Dropbox,
        _ => null
    };

    // Rebuilds the Library after Place has moved to a different folder, and says about it to whatever is on screen. The
    // views do not share one Library, so this event is how they all learn.
    public static void LibraryChanged()
    {
        Library = new Library(Place.Root);
        LibraryMoved?.Invoke();
    }

    public App()
    {
        InitializeComponent();
        // The handler swallows its own failures so it never throws while handling a crash. It
        // writes under LocalApplicationData rather than Place, which may not be set yet.
        this.UnhandledException += (_, e) =>
        {
            try
            {
                String dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beldefen");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "crash.log"), $"{DateTimeOffset.Now:O} {e.Exception}\n\n");
            }
            catch { }
        };
    }

    /// <summary>
    /// This holds the default root until OnLaunched replaces it. Place and Sync stay null until
    /// then.
    /// </summary>
    public static Library Library { get; private set; } = new Library(Library.DefaultRoot);

    // Where this instance's files go: its per-user data folder and the library it shows.
    public static LibraryPlace Place { get; private set; } = null!;

    public static LibrarySync Sync { get; private set; } = null!;
    public static AddinBridge? Bridge { get; private set; }

    private static void StartBridge(DispatcherQueue ui)
    {
        String version = typeof(App).Assembly.GetName().Version?.ToString() ?? "?";

        // The bridge gets a function rather than the Library itself, so it always reads the
        // current Library, including one rebuilt by LibraryChanged.
        Bridge = new AddinBridge(() => Library, version)
        {
            LogFile = Path.Combine(Place.StateFolder, "outlook.log"),
            SeenFile = Path.Combine(Place.StateFolder, "addin-seen"),
        };
        // Bridge callbacks are queued onto the UI thread, because windows are created and the
        // windows list is changed there.
        Bridge.Show = path => ui.TryEnqueue(() =>
        {
            // Focus the file rather than just raising the window: it may already be open,
            // or the user may have opened it a moment before Outlook asked.
            var window = windows.OfType<LibraryWindow>().FirstOrDefault() ?? Show(new LibraryWindow());
            window.Reveal(path);
        });
        Bridge.ShowSeveral = paths => ui.TryEnqueue(() =>
        {
            var window = windows.OfType<LibraryWindow>().FirstOrDefault() ?? Show(new LibraryWindow());
            window.Activate();
            window.SignSeveralAsync(paths);
        });
        // Only conversion failures become an InvalidOperationException with a localized message.
        // Any other exception passes through unchanged.
        Bridge.ConvertWord = (bytes, name) =>
        {
            try { return ConvertWord(bytes, name); }
            catch (WordConversion.ConversionException e) { throw new InvalidOperationException(WordFailure(e)); }
        };

        // The port the add-ins expect.
        Bridge.Start(AddinBridge.Port);
    }

    // Converts a Word attachment into the PDF Outlook will be asked to sign.
    //
    // The OneDrive account, when signed in, is handed to the conversion.
    public static byte[] ConvertWord(byte[] word, string name)
    {
        var account = Account(CloudLibrary.Provider.OneDrive);
        // Without a OneDrive sign-in, the conversion gets a null token.
        var (pdf, _) = WordConversion.Convert(word, name, account.IsSignedIn ? account.Token : null);
        return pdf;
    }

    public static string WordFailure(WordConversion.ConversionException error) => error.Why switch
    {
        WordConversion.Reason.WordFailed => string.Format(L.Get("WordFailed"), error.Detail),
        WordConversion.Reason.MicrosoftFailed => string.Format(L.Get("WordMicrosoftFailed"), error.Detail),
        _ => L.Get("WordNoWay")
    };

    // Saves the signed copy and starts a sync, which is what gets the signed copy to the server.
    public static string SaveSigned(byte[] signed, string original)
    {
        string path = Library.SaveSigned(signed, Path.GetFileNameWithoutExtension(original),
                                         L.Get("SignedSuffix"), original);

        // A signed copy was made from this file. If that file was one of Outlook's, these
        // attachments are known now and will never need asking about again.
        Bridge?.Signed(original, path);
        // The sync is not awaited, so the path is returned before the upload finishes.
        Sync.SyncAsync();
        return path;
    }

    // A sign-in redirect can also arrive as a protocol activation rather than on the command line.
    private static string? ProtocolActivation()
    {
        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        return args.Kind == ExtendedActivationKind.Protocol
            && args.Data is IProtocolActivatedEventArgs p
            && SignIn.IsRedirect(p.Uri.OriginalString)
            ? p.Uri.OriginalString : null;
    }

    protected async override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path.
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToList();

        // The redirect schemes are registered first, so a sign-in's answer comes back here.
        SignIn.Register();

        // A sign-in redirect is handed on to whoever is waiting for it, and this instance exits.
        string? redirect = arguments.FirstOrDefault(SignIn.IsRedirect) ?? ProtocolActivation();
        // This check runs before Place, Sync or any window is set up, so a redirect-only instance
        // touches none of them.
        if (redirect is not null)
        {
            SignIn.Deliver(redirect);
            Exit();
            return;
        }

        // --language sets this process's own culture and has nothing to do with the system-wide
        // Windows setting. The culture is set before any window exists.
        string? language = ArgValue(arguments, "--language");
        if (language is not null)
        {
            Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = language;
            // An unknown culture name throws here. Setting both the thread defaults and the
            // current values covers threads started later as well as this one.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(language);
            CultureInfo.CurrentCulture = new CultureInfo(language);
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(language);
            CultureInfo.CurrentUICulture = new CultureInfo(language);
        }

        // --library and --state point this instance at another library and state folder.
        string? root = ArgValue(arguments, "--library");
        // The state folder comes from --state first, then from inside --library, then the default.
        // For example, "--library D:\Docs" alone gives "D:\Docs\.beldefen-state".
        Place = new LibraryPlace(ArgValue(arguments, "--state")
                                     ?? (root is null ? LibraryPlace.DefaultStateFolder
                                                      : Path.Combine(root, ".beldefen-state")),
                                 root ?? Library.DefaultRoot);
        Sync = new LibrarySync(Place, provider =>
        {
            if (ProviderOf(provider) is not { } known)
            {
                // An unknown provider fails as soon as a token is asked for.
                return _ => throw new InvalidOperationException(provider);
            }
            return Account(known).Token;
        });
        Library = new Library(Place.Root);

        List<string>? signFiles = null;

        int switchAt = arguments.IndexOf("--sign-files");
        // Every later argument that does not start with "--" counts as a file, wherever it falls.
        if (switchAt >= 0)
            signFiles = arguments.Skip(switchAt + 1).Where(a => !a.StartsWith("--")).ToList();

        // The list of files can come from a temporary file instead, so that a very long selection
        // is not silently cut off by the command-line limit.
        string? listPath = ArgValue(arguments, "--sign-files-list");
        // When a list file exists, it replaces any files given after --sign-files. Blank lines are
        // dropped. Only an IOException from the delete is ignored.
        if (listPath is not null && File.Exists(listPath))
        {
            signFiles = File.ReadAllLines(listPath).Where(line => line.Trim() != "").ToList();
            try { File.Delete(listPath); }
            catch (IOException) { }
        }

        // An empty list falls through to the normal launch paths.
        if (signFiles is { Count: > 0 })
        {
            var signer = Show(new LibraryWindow());

            await signer.SignFromFileManagerAsync(signFiles);

            // Only an instance on the default library starts the bridge, and only after the
            // file-manager signing has finished.
            if (root is null)
                StartBridge(DispatcherQueue.GetForCurrentThread());
            return;
        }

        // Only the first argument ending in .pdf is opened, and no bridge is started on this path.
        string? file = arguments.FirstOrDefault(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        if (file is not null)
        {
            var window = Show(new DocumentWindow());
            await window.View.OpenAsync(file);

            if (arguments.Contains("--signatures"))
                window.View.ShowSignatures();
            return;
        }

        Show(new LibraryWindow());

        if (arguments.Contains("--settings"))
            OpenSettings();

        if (arguments.Contains("--guide"))
            OpenGuide();
        else if (root is null)
            _ = GuideWindow.ShowOnceIfNeededAsync();

        // Started last, after the first window exists.
        if (root is null)
            StartBridge(DispatcherQueue.GetForCurrentThread());
    }

    public static void OpenGuide() => OpenGuide(false);

    // One window whichever is asked for later; asking for the Outlook page again shows it in the open window.
    public static void OpenGuide(bool outlook)
    {
        if (guide == null)
        {
            guide = Open(new GuideWindow(outlook));
            // Clearing the field on close means the next call builds a new window.
            guide.Closed += (_, _) => guide = null;
        }
        else if (outlook)
            guide.ShowOutlookPage();

        guide.Activate();
    }

    public static void OpenSettings()
    {
        if (settings == null)
        {
            settings = Open(new SettingsWindow());
            settings.Closed += (_, _) => settings = null;
        }

        settings.Activate();
    }

    // Every window in the app carries the same icon, set before the window is shown.
    private static readonly string IconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Beldefen.ico");
    private static readonly List<Window> windows = new();

    private static T Show<T>(T window) where T : Window
    {
        window.AppWindow.SetIcon(IconPath);
        // Registered so the bridge can find an open LibraryWindow. Closing it takes it off the
        // list.
        windows.Add(window);
        window.Closed += (_, _) => windows.Remove(window);
        window.Activate();
        return window;
    }

    // For the Settings and Guide windows, so they get the icon too.
    public static T Open<T>(T window) where T : Window => Show(window);

    static string? ArgValue(List<string> arguments, string name)
    {
        int i = arguments.IndexOf(name);
        // Returns null when the switch is absent or is the last argument. For example, ["--state"]
        // gives null.
        return i >= 0 && i + 1 < arguments.Count ? arguments[i + 1] : null;
    }
}
