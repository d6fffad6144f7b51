using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Beldefen.Core;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Kind = Beldefen.Core.Library.Kind;

namespace Beldefen;

public sealed partial class LibraryWindow : Window
{
	/// <summary>The sections of the library tree.</summary>
	private List<LibraryRow> rows = new();

	/// <summary>
	/// Rebuilt with the tree; it is the only way from a row to its node.
	/// </summary>
	private readonly Dictionary<LibraryRow, TreeViewNode> nodes = new();
	private Library library;
	private FileSystemWatcher watcher;
	private DispatcherTimer reloadTimer;
	/// <summary>
	/// Set while code changes the tree's selection or expansion, so those handlers do not treat it
	/// as the user's.
	/// </summary>
	private bool rebuilding;

	/// <summary>Who signed each signature, read from the signature itself.</summary>
	private readonly Dictionary<(string Path, DateTime Modified), (string Name, DateTimeOffset? When)> signers = new();

	/// <summary>Keeps the library shadowing the cloud on its own.</summary>
	private DispatcherTimer syncTimer;

	/// <summary>Coalesces a burst of edits into one sync.</summary>
	private DispatcherTimer syncSoon;

	/// <summary>When we last tried, whoever asked.</summary>
	private DateTimeOffset lastAsked = DateTimeOffset.MinValue;

	/// <summary>
	/// Paths of waiting documents chosen to sign together. A set counts as a selection only with
	/// two or more.
	/// </summary>
	private readonly HashSet<string> chosen = new(StringComparer.OrdinalIgnoreCase);

	public LibraryWindow()
	{
		library = App.Library;
		InitializeComponent();
		Title = "Beldefen";
		SearchBox.PlaceholderText = L.Get("Search");
		NewFolderText.Text = L.Get("NewFolder");
		SignDocumentText.Text = L.Get("SignADocument");
		NothingSelectedTitle.Text = L.Get("NoDocumentSelected");
		NothingSelectedText.Text = L.Get("ChooseADocument");

		Document.ShowsOpen = false;
		Document.WindowHandle = () => WindowNative.GetWindowHandle(this);
		Document.SaveSigned = App.SaveSigned;
		Document.TitleChanged += name => Title = name == null ? "Beldefen" : name + " – Beldefen";
		// Reload first, so the newly signed file has a row to select.
		Document.Signed += path =>
		{
			Reload();
			Select(path);
		};

		var settings = L.Get("Settings");
		ToolTipService.SetToolTip(SettingsButton, settings);
		AutomationProperties.SetName(SettingsButton, settings);

		App.LibraryMoved += OnLibraryMoved;
		App.Sync.Changed += OnSyncChanged;

		// Detaches from the app-wide events so they no longer reach a closed window.
		Closed += (_, _) =>
		{
			App.LibraryMoved -= OnLibraryMoved;
			App.Sync.Changed -= OnSyncChanged;
			syncTimer?.Stop();
			watcher?.Dispose();
			Document.Clear();
		};

		// The library is loaded before the watcher and sync start.
		Reload();
		Watch();
		StartSyncing();
	}

	/// <summary>Keeps the library shadowing the cloud: every five minutes, when the
	/// window comes to the front, and a few seconds after the last edit.</summary>
	private void StartSyncing()
	{
		syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
		syncTimer.Tick += (_, _) => SyncNow();
		syncTimer.Start();

		syncSoon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
		// Stopping on the tick makes this fire once. SyncSoon restarts it, so it fires 2 s after
		// the last edit.
		syncSoon.Tick += (_, _) => { syncSoon.Stop(); SyncNow(); };

		Activated += (_, args) =>
		{
			// Activation syncs only if no sync was asked for in the last minute. For example, a
			// timer sync at 10:00:00 means an activation at 10:00:40 does nothing.
			if (args.WindowActivationState != WindowActivationState.Deactivated && DateTimeOffset.Now - lastAsked > TimeSpan.FromMinutes(1))
				SyncNow();
		};

		ShowSync();
		SyncNow();
	}

	private void SyncNow()
	{
		// Without a cloud, lastAsked is not updated and nothing starts.
		if (App.Place.Cloud == null) return;
		lastAsked = DateTimeOffset.Now;
		// This is not awaited; progress and the result arrive through Sync.Changed.
		App.Sync.SyncAsync();
	}

	/// <summary>A few seconds after the last change, so a burst of them is one sync.</summary>
	private void SyncSoon()
	{
		if (App.Place.Cloud == null || syncSoon == null) return;
		syncSoon.Stop();
		syncSoon.Start();
	}

	/// <summary>
	/// This touches controls, so it is sent to the UI thread. The tree is reloaded only after a
	/// sync finishes, not while one runs.
	/// </summary>
	private void OnSyncChanged() => DispatcherQueue.TryEnqueue(() =>
	{
		ShowSync();
		if (!App.Sync.IsSyncing) Reload();
	});

	private void ShowSync()
	{
		SyncRing.IsActive = App.Sync.IsSyncing;

		// A place that is not cloud-backed has nothing to say.
		var provider = App.ProviderOf(App.Place.Cloud);
		var account = provider == null ? "" : App.Account(provider.Value).Info.Name;
		var last = provider == null ? null : App.Sync.Last;

		SyncBar.Message = last?.Kind switch
		{
			Core.LibrarySync.Kind.Offline => string.Format(L.Get("SyncOffline"), account),
			Core.LibrarySync.Kind.NotSignedIn => string.Format(L.Get("SyncSignedOut"), account),
			Core.LibrarySync.Kind.SomeFailed => L.Get("SyncSomeFailed"),
			Core.LibrarySync.Kind.Failed => string.Format(L.Get("SyncFailed"), account),
			_ => "",
		};
		// An empty message, as for a place without a cloud, closes the bar.
		SyncBar.IsOpen = SyncBar.Message != "";
	}

	/// <summary>
	/// The open document belongs to the old root, so it is closed before the new one is loaded. The
	/// old watcher stops first so its events cannot reload the new library.
	/// </summary>
	private void OnLibraryMoved()
	{
		library = App.Library;
		watcher?.Dispose();
		watcher = null;
		ShowNothing();
		Reload();
		Watch();
		ShowSync();
	}

	private void OnSettings(object sender, RoutedEventArgs e) => App.OpenSettings();

	/// <summary>
	/// Rebuild still runs after a read failure, from whatever the library holds. Signer names are
	/// read without waiting.
	/// </summary>
	private void Reload()
	{
		try
		{
			library.Reload();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			ShowFailure(string.Format(L.Get("LibraryUnreadable"), library.Root), e.Message);
		}
		Rebuild();
		ReadSignersAsync();
	}

	/// <summary>Draws the tree from the library, keeping what was open as it was.</summary>
	private void Rebuild()
	{
		// Captured before the rows change, so the same document can be selected again afterwards.
		var shown = Document.DocumentPath;
		var search = SearchBox.Text.Trim();
		var matches = library.Items.Where(item => search == "" || item.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToList();

		// Rebuild makes new row objects, so what was expanded is carried over by Key. It has to be
		// read before this.rows is replaced.
		var open = AllRows().Where(r => r.Kind is LibraryRow.Kinds.Section or LibraryRow.Kinds.Folder)
			.ToDictionary(r => r.Key, r => r.IsExpanded);

		// While set, the tree's selection and expansion events come from this code and are
		// ignored.
		rebuilding = true;
		var rows = new List<LibraryRow>();

		// To sign, at the top even though it is not first on disk.
		var toSign = new LibraryRow { Kind = LibraryRow.Kinds.Section, Text = L.Get("ToSign") };
		foreach (var item in matches.Where(i => i.Kind == Kind.ToSign))
			toSign.Children.Add(Row(item, showsFolder: true));
		// The Sign all link exists only with more than one waiting document. It signs the chosen
		// set when more than one is chosen. Otherwise it signs the waiting list captured here,
		// which is what this rebuild showed, search included.
		if (toSign.Children.Count == 0)
			toSign.Children.Add(Placeholder(L.Get(search == "" ? "NothingToSign" : "NothingFound")));
		else if (toSign.Children.Count > 1)
		{
			var waiting = WaitingPaths(toSign);
			toSign = new LibraryRow
			{
				Kind = LibraryRow.Kinds.Section,
				Text = toSign.Text,
				SignAllText = L.Count("SignAllMenu", waiting.Count),
				SignAll = new RowCommand(() => SignSeveralAsync(chosen.Count > 1 ? ChosenPaths() : waiting)),
			}.With(toSign.Children);
		}
		rows.Add(toSign);

		if (library.Subfolders("").Any())
		{
			var folders = new LibraryRow { Kind = LibraryRow.Kinds.Section, Text = L.Get("Folders") };
			foreach (var folder in library.Subfolders(""))
				folders.Children.Add(FolderRow(folder, matches));
			rows.Add(folders);
		}

		var signed = new LibraryRow { Kind = LibraryRow.Kinds.Section, Text = L.Get("SignedSection") };
		// Only signed documents at the root are listed here. Documents in folders appear under
		// their folder row, so a waiting document in a folder lists twice.
		foreach (var item in matches.Where(i => i.Kind == Kind.Signed && i.Folder == ""))
			signed.Children.Add(Row(item));
		if (signed.Children.Count == 0)
			signed.Children.Add(Placeholder(L.Get(search == "" ? "SignedAppearHere" : "NothingFound")));
		rows.Add(signed);

		// AllRows reads this field, so it is set before the expansion state is restored.
		this.rows = rows;

		// This must run before Node below, because Node copies IsExpanded into each TreeViewNode
		// only when it is created.
		foreach (var row in AllRows().Where(r => open.ContainsKey(r.Key)))
			row.IsExpanded = open[row.Key];
		nodes.Clear();
		Tree.RootNodes.Clear();
		foreach (var row in rows) Tree.RootNodes.Add(Node(row));

		Trace("rebuilt: " + string.Join(", ", AllRows().Where(r => r.Kind is LibraryRow.Kinds.Section or LibraryRow.Kinds.Folder).Select(r => $"{r.Key}={r.IsExpanded}")));

		rebuilding = false;

		// Choosing survives a rebuild only while at least two of the chosen paths still wait to be
		// signed. With one or none left it ends, and the document that was open before the rebuild
		// is selected again if the library still has it.
		chosen.RemoveWhere(path => !IsWaiting(path));
		if (chosen.Count > 1)
			ApplyChosen();
		else
		{
			chosen.Clear();
			if (shown != null && library.ItemAt(shown) != null) Select(shown);
			else if (shown != null) ShowNothing();
		}
	}

	private TreeViewNode Node(LibraryRow row)
	{
		var node = new TreeViewNode { Content = row, IsExpanded = row.IsExpanded };
		foreach (var child in row.Children) node.Children.Add(Node(child));
		nodes[row] = node;
		return node;
	}

	private LibraryRow FolderRow(string path, List<Library.Item> shown)
	{
		var row = new LibraryRow { Kind = LibraryRow.Kinds.Folder, Text = Library.Leaf(path), FolderPath = path, IsExpanded = false };
		foreach (var folder in library.Subfolders(path))
			row.Children.Add(FolderRow(folder, shown));
		foreach (var item in shown.Where(i => i.Folder == path))
			row.Children.Add(Row(item));
		return row;
	}

	private LibraryRow Row(Library.Item item, bool showsFolder = false) => new()
	{
		Kind = LibraryRow.Kinds.Document,
		Text = item.Name,
		Item = item,
		Caption = Caption(item, showsFolder),
	};

	/// <summary>An empty section or folder has no way of being opened, and a TreeView
	/// renders it as almost nothing, which just looks broken — so it says so instead.</summary>
	private static LibraryRow Placeholder(string text) => new() { Kind = LibraryRow.Kinds.Placeholder, Text = text };

	private string Caption(Library.Item item, bool showsFolder)
	{
		var date = item.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

		// A signer's name replaces the date once it has been read. A timestamp is preferred to the
		// signing time, and the file's own time is used when neither exists.
		if (item.Kind == Kind.Signed && signers.TryGetValue((item.Path, item.Modified), out var signature) && signature.Name != null)
			return signature.Name + " · " + (signature.When?.ToLocalTime().DateTime ?? item.Modified).ToString("g", System.Globalization.CultureInfo.CurrentCulture);

		if (showsFolder && item.Folder != "") return Library.Leaf(item.Folder) + " · " + date;
		return date;
	}

	/// <summary>Reads who signed each signature, off the UI thread, and fills the ones that are on
	/// screen in.</summary>
	private async Task ReadSignersAsync()
	{
		// A copy, because each await lets other UI work, such as another Reload, run in between.
		foreach (var item in library.Items.Where(i => i.Kind == Kind.Signed).ToList())
		{
			// The cache is keyed by path and modification time. An unchanged file is never read
			// twice, and a file edited on disk gets a new key and is read again.
			if (signers.ContainsKey((item.Path, item.Modified))) continue;

			var read = await Task.Run(() =>
			{
				try
				{
					// Only the last signature counts. A file with none, or one that fails to read,
					// caches a null name and is not retried until its modification time changes.
					var check = SigningCore.Verify(File.ReadAllBytes(item.Path), false, null).LastOrDefault();
					if (check == null) return ((string)null, (DateTimeOffset?)null);
					return (SignatureSummary.Of(check).SignerName, check.Timestamp?.Time ?? check.SigningTime);
				}
				catch (Exception) { return ((string)null, (DateTimeOffset?)null); }
			});

			// This runs back on the UI thread after the await, so the row captions can be set
			// directly.
			signers[(item.Path, item.Modified)] = read;
			foreach (var row in AllRows().Where(r => r.Item?.Path == item.Path))
				row.Caption = Caption(row.Item, false);
		}
	}

	/// <summary>
	/// Depth-first, each parent before its children. It is a copy, so rows can change while it is
	/// walked.
	/// </summary>
	private IEnumerable<LibraryRow> AllRows() => rows.SelectMany(Flatten).ToList();
	private static IEnumerable<LibraryRow> Flatten(LibraryRow row) => row.Children.SelectMany(Flatten).Prepend(row);

	private void Watch()
	{
		try
		{
			// If the root cannot be watched, the window simply never reloads on its own.
			watcher = new FileSystemWatcher(library.Root) { IncludeSubdirectories = true, EnableRaisingEvents = true };
		}
		catch (Exception)
		{
			return;
		}

		// Debounce: a copy that raises many events reloads once, 600 ms after the last one.
		reloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
		reloadTimer.Tick += (_, _) => { reloadTimer.Stop(); Reload(); };

		watcher.Created += (_, _) => Changed();
		watcher.Deleted += (_, _) => Changed();
		watcher.Renamed += (_, _) => Changed();
		watcher.Changed += (_, _) => Changed();

		// FileSystemWatcher raises events off the UI thread, and the DispatcherTimer must be used
		// on it.
		void Changed() => DispatcherQueue.TryEnqueue(() =>
		{
			reloadTimer.Stop();
			reloadTimer.Start();
		});
	}

	private void OnTreeSelection(TreeView sender, TreeViewSelectionChangedEventArgs args)
	{
		// Invoking the built-in one every time a folder opens or closes put the
		// selection back on the document that is open, which closed the folder again.
		if (rebuilding || chosen.Count > 1) return;
		if (args.AddedItems.FirstOrDefault() is not TreeViewNode { Content: LibraryRow { Kind: LibraryRow.Kinds.Document, Item: { } item } }) return;
		_ = ShowAsync(item.Path);
	}

	private async Task ShowAsync(string path)
	{
		NothingSelected.Visibility = Visibility.Collapsed;
		Document.Visibility = Visibility.Visible;
		// Clicking again on the file already open — in either list — must not
		// reload it and lose the typed name with it.
		if (string.Equals(Document.DocumentPath, path, StringComparison.OrdinalIgnoreCase)) return;
		await Document.OpenAsync(path);
	}

	private void ShowNothing()
	{
		Document.Clear();
		Document.Visibility = Visibility.Collapsed;
		NothingSelectedTitle.Text = L.Get("NoDocumentSelected");
		NothingSelectedText.Text = L.Get("ChooseADocument");
		SignSelectedButton.Visibility = Visibility.Collapsed;
		NothingSelected.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// This asks the library, not the tree, so a row hidden by search still counts. An unknown path
	/// is not waiting.
	/// </summary>
	private bool IsWaiting(string path) => library.ItemAt(path)?.Kind == Kind.ToSign;

	/// <summary>
	/// Rebuild always adds the To sign section first. Its order and filter are those of the tree,
	/// search included.
	/// </summary>
	private List<string> WaitingInOrder()
	{
		var toSign = rows.FirstOrDefault();
		return toSign == null ? new List<string>() : WaitingPaths(toSign);
	}

	/// <summary>
	/// These come in tree order. Chosen paths that search hides are left out.
	/// </summary>
	private List<string> ChosenPaths() => WaitingInOrder().Where(chosen.Contains).ToList();

	private static bool Down(Windows.System.VirtualKey key) =>
		Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

	// The file manager's selection made good in the one that has the documents: ctrl toggles
	// one, shift replaces the selection with everything from the file that was open (or the
	// last toggled on) to this one. Only what still has to be signed can be chosen.
	private string anchor;

	/// <summary>
	/// The first choice also takes in the waiting document already open. For example, with A open,
	/// a ctrl-click on B chooses both A and B.
	/// </summary>
	private void Choose(string path, bool range)
	{
		if (chosen.Count == 0)
		{
			var current = Document.DocumentPath;
			if (current != null && IsWaiting(current)) { chosen.Add(current); anchor = current; }
		}

		if (range)
		{
			var waiting = WaitingInOrder();
			var at = waiting.FindIndex(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
			var from = anchor == null ? -1 : waiting.FindIndex(p => string.Equals(p, anchor, StringComparison.OrdinalIgnoreCase));
			// If the anchor is no longer waiting or is hidden by search, the range is just the
			// clicked document.
			if (from < 0) from = at;

			chosen.Clear();
			// For example, with A, B, C, D waiting, anchor B and a shift-click on D, the chosen
			// set becomes {B, C, D}. A range never moves the anchor.
			for (var i = Math.Min(from, at); i <= Math.Max(from, at); i++) chosen.Add(waiting[i]);
		}
		else
		{
			if (!chosen.Remove(path)) chosen.Add(path);
			anchor = path;
		}

		ApplyChosen();
	}

	private void ApplyChosen()
	{
		foreach (var row in AllRows().Where(r => r.Kind == LibraryRow.Kinds.Document && r.Item != null))
			row.Chosen = chosen.Count > 1 && chosen.Contains(row.Item.Path);

		if (rows.FirstOrDefault() is { SignAllText: { Length: > 0 } } toSign)
			toSign.SignAllText = chosen.Count > 1 ? string.Format(L.Get("SignSelected"), chosen.Count) : L.Count("SignAllMenu", WaitingPaths(toSign).Count);

		if (chosen.Count > 1)
		{
			// A click both chooses and selects; the selection is taken off again in the
			// queue, because the click is not finished until its own handlers are.
			DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
			{
				if (chosen.Count < 2) return;   // the others let go of it before this ran
				rebuilding = true;
				Tree.SelectedNode = null;
				rebuilding = false;
			});

			Document.Clear();
			Document.Visibility = Visibility.Collapsed;
			NothingSelectedTitle.Text = L.Count("DocumentsSelected", chosen.Count);
			NothingSelectedText.Text = L.Get("SelectedHelp");
			SignSelectedText.Text = string.Format(L.Get("SignSelected"), chosen.Count);
			SignSelectedButton.Visibility = Visibility.Visible;
			NothingSelected.Visibility = Visibility.Visible;
			return;
		}

		// With one left, choosing ends and that document opens; with none, the pane is emptied.
		var single = chosen.FirstOrDefault();
		chosen.Clear();
		SignSelectedButton.Visibility = Visibility.Collapsed;
		// Letting go of the last one shows it — what the file managers do with the
		// one file they were asked about.
		if (single != null) Select(single);
		else ShowNothing();
	}

	/// <summary>
	/// Unlike ApplyChosen, this leaves the document pane as it is.
	/// </summary>
	private void ClearChosen()
	{
		if (chosen.Count == 0) return;
		chosen.Clear();
		foreach (var row in AllRows().Where(r => r.Chosen)) row.Chosen = false;
		if (rows.FirstOrDefault() is { SignAllText: { Length: > 0 } } toSign) toSign.SignAllText = L.Count("SignAllMenu", WaitingPaths(toSign).Count);
		SignSelectedButton.Visibility = Visibility.Collapsed;
	}

	private void OnSignSelected(object sender, RoutedEventArgs e) => SignSeveralAsync(ChosenPaths());

	private void OnTreeItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
	{
		var row = args.InvokedItem is TreeViewNode node ? node.Content as LibraryRow : null;
		var control = Down(Windows.System.VirtualKey.Control);
		var shift = Down(Windows.System.VirtualKey.Shift);

		if ((control || shift) && row is { Kind: LibraryRow.Kinds.Document, Item: { } item } && IsWaiting(item.Path))
		{
			// The built-in toggle opens it as well, which for an unopened file puts the
			// selection back on it and undoes the selection before it can be drawn.
			args.Handled = true;
			// Shift alone extends a range; ctrl, with or without shift, toggles.
			Choose(item.Path, range: shift && !control);
			return;
		}

		// Opening something else is no longer choosing.
		if (chosen.Count == 0) return;
		ClearChosen();
		if (row is { Kind: LibraryRow.Kinds.Document, Item: { } opened })
			_ = ShowAsync(opened.Path);
		else ShowNothing();
	}

	/// <summary>Puts the library back on a document that exists, whether it waits to be signed or not.</summary>
	public void Reveal(string path)
	{
		Reload();
		Select(path);
		Activate();
	}

	/// <summary>Puts the selection on a document, after expanding whatever holds it.</summary>
	private void Select(string path)
	{
		// On the item, not the label: the same document lists twice, once under its
		// status and once under its folder, and picking the first match by name
		// picked whichever list came first.
		var row = AllRows().FirstOrDefault(r => r.Kind == LibraryRow.Kinds.Document
			&& string.Equals(r.Item.Path, path, StringComparison.OrdinalIgnoreCase)
			&& (r.Item.Kind == Kind.Signed || library.ItemAt(path)?.Kind == Kind.ToSign));
		Trace($"select {path}: {(row == null ? "no row" : row.Key)}");
		if (row == null) return;

		foreach (var parent in AllRows().Where(r => r.Children.Contains(row)))
			Expand(parent);

		// If the tree is rebuilt before the queued selection runs, that selection is dropped.
		var current = rows;
		DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
		{
			// A rebuild since the queue was filled — typing in search — put the rows this was read
			// against away; `rebuilding` is off by then either way.
			if (!ReferenceEquals(rows, current)) return;
			rebuilding = true;
			if (nodes.TryGetValue(row, out var node)) Tree.SelectedNode = node;
			rebuilding = false;
		});
		ShowAsync(path);
	}

	private void Expand(LibraryRow row)
	{
		row.IsExpanded = true;
		if (nodes.TryGetValue(row, out var node)) node.IsExpanded = true;
		foreach (var parent in AllRows().Where(r => r.Children.Contains(row))) Expand(parent);
	}

	private void OnSearch(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => Rebuild();

	private static void Trace(string line)
	{
	}

	/// <summary>Remembers that a folder or section was expanded, unless the tree is being rebuilt.</summary>
	private void OnTreeExpanding(TreeView sender, TreeViewExpandingEventArgs args)
	{
		Trace($"expanding {(args.Node.Content as LibraryRow)?.Key} rebuilding={rebuilding}");
		// Only expansions the user makes are remembered.
		if (!rebuilding && args.Node.Content is LibraryRow row)
			row.IsExpanded = true;
	}

	private void OnTreeCollapsed(TreeView sender, TreeViewCollapsedEventArgs args)
	{
		Trace($"collapsed {(args.Node.Content as LibraryRow)?.Key} rebuilding={rebuilding}");
		if (!rebuilding && args.Node.Content is LibraryRow row)
			row.IsExpanded = false;
	}

	/// <summary>Double-clicking a document opens it in its own window, so more than one
	/// can be open and signed at a time.</summary>
	private void OnTreeDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
	{
		if (RowAt(e.OriginalSource) is { Kind: LibraryRow.Kinds.Document, Item: { } item })
			OpenInNewWindow(item.Path);
	}

	/// <summary>
	/// The event source's DataContext is either the node or the row itself.
	/// </summary>
	private static LibraryRow RowAt(object source) =>
		(source as FrameworkElement)?.DataContext is TreeViewNode node
			? node.Content as LibraryRow
			: (source as FrameworkElement)?.DataContext as LibraryRow;

	private void OnTreeRightTapped(object sender, RightTappedRoutedEventArgs e)
	{
		if (RowAt(e.OriginalSource) is not { } row) return;

		var menu = new MenuFlyout();

		if (row is { Kind: LibraryRow.Kinds.Document, Item: { } item })
		{
			menu.Items.Add(Command("OpenInNewWindow", () => OpenInNewWindow(item.Path)));
			menu.Items.Add(Command("ShowInExplorer", () => ShowInExplorer(item.Path)));
			// Only what still has to be signed can sign several: the signed ones are done,
			// and there is nothing for a second pass to sign on them.
			if (IsWaiting(item.Path))
			{
				menu.Items.Add(new MenuFlyoutSeparator());
				menu.Items.Add(Command(chosen.Contains(item.Path) ? "RemoveFromSelection" : "AddToSelection", () => Choose(item.Path, false)));
			}
			menu.Items.Add(new MenuFlyoutSeparator());
			menu.Items.Add(Command("MoveToRecycleBin", () => Recycle(item)));
		}
		else if (row is { Kind: LibraryRow.Kinds.Section, SignAllText: { Length: > 0 } })
		{
			var sign = new MenuFlyoutItem { Text = row.SignAllText };
			sign.Click += (_, _) => row.SignAll?.Execute(null);
			menu.Items.Add(sign);
		}
		else if (row is { Kind: LibraryRow.Kinds.Folder, FolderPath: { } folder })
		{
			menu.Items.Add(Command("NewFolderInside", () => NewFolderAsync(folder)));
			menu.Items.Add(Command("ShowInExplorer", () => ShowInExplorer(library.Directory(Kind.Signed, folder))));
		}
		else return;

		menu.ShowAt((FrameworkElement)e.OriginalSource, e.GetPosition((FrameworkElement)e.OriginalSource));
		e.Handled = true;
	}

	private static MenuFlyoutItem Command(string key, Action action)
	{
		var item = new MenuFlyoutItem { Text = L.Get(key) };
		item.Click += (_, _) => action();
		return item;
	}

	private static void OpenInNewWindow(string path) => App.Open(new DocumentWindow()).View.OpenAsync(path);

	/// <summary>
	/// /select, opens the folder with the item selected; the quotes keep a path with spaces as one
	/// argument.
	/// </summary>
	private static void ShowInExplorer(string path) => System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");

	private void Recycle(Library.Item item)
	{
		// Open for signing, this is a document that is open and gets deleted under it.
		if (string.Equals(Document.DocumentPath, item.Path, StringComparison.OrdinalIgnoreCase)) ShowNothing();
		try
		{
			RecycleBin.Send(item.Path);
		}
		catch (Exception e)
		{
			ShowFailure(L.Get("CouldNotDelete"), e.Message);
		}
		// Reloads whether or not sending to the Recycle Bin worked.
		Reload();
		SyncSoon();
	}

	private void ShowFailure(string message, string details = null)
	{
		FailureBar.Message = message;
		FailureBar.Content = details == null ? null : new TextBlock
		{
			Text = details,
			TextWrapping = TextWrapping.Wrap,
			IsTextSelectionEnabled = true,
			Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
			Margin = new Thickness(0, 0, 0, 12),
		};
		FailureBar.IsOpen = true;
	}

	private async void OnSignADocument(object sender, RoutedEventArgs e)
	{
		var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
		foreach (var type in new[] { ".pdf", ".docx", ".doc" })
			picker.FileTypeFilter.Add(type);
		// A desktop WinUI 3 picker needs its owner window's handle.
		InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

		var picked = await picker.PickMultipleFilesAsync();
		await AddAsync(picked.Select(f => f.Path).ToList());
	}

	private void OnDragOver(object sender, DragEventArgs e)
	{
		if (e.DataView.Contains(StandardDataFormats.StorageItems))
			e.AcceptedOperation = DataPackageOperation.Copy;
	}

	private async void OnDrop(object sender, DragEventArgs e)
	{
		if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
		var items = await e.DataView.GetStorageItemsAsync();
		// Only files are kept, and only PDF or Word ones.
		await AddAsync(items.OfType<StorageFile>().Select(f => f.Path).Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || WordConversion.IsWord(p)).ToList());
	}

	private async Task AddAsync(IReadOnlyList<string> paths)
	{
		if (paths.Count == 0) return;
		// Files go into the selected folder. Any other row, or none, means the root.
		var folder = (Tree.SelectedNode?.Content as LibraryRow)?.FolderPath ?? "";

		var added = new List<string>();
		// Each failure replaces the last, so only the last failed file stays shown.
		FailureBar.IsOpen = false;
		foreach (var path in paths)
		{
			try
			{
				var bytes = await File.ReadAllBytesAsync(path);
				// Word files take the converter a few seconds, so the bar says what is being converted.
				if (WordConversion.IsWord(path))
				{
					ShowConverting(Path.GetFileName(path));
					try { bytes = await Task.Run(() => App.ConvertWord(bytes, Path.GetFileName(path))); }
					finally { ShowConverting(null); }
				}
				// One file failing does not stop the others.
				added.Add(library.AddToSign(bytes, Path.GetFileNameWithoutExtension(path), folder));
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or LibraryException)
			{
				ShowFailure(string.Format(L.Get("CouldNotAdd"), Path.GetFileName(path)), e.Message);
			}
			catch (WordConversion.ConversionException ce)
			{
				ShowFailure(string.Format(L.Get("CouldNotAdd"), Path.GetFileName(path)), App.WordFailure(ce));
			}
		}

		// Reloaded once after all files are added.
		Reload();
		SyncSoon();
		// Several go straight to signing together; a single one is just shown.
		if (added.Count > 1) await SignSeveralAsync(added);
		else if (added.Count == 1) Select(added[0]);
	}

	private void ShowConverting(string name)
	{
		ConvertingBar.Message = name == null ? "" : string.Format(L.Get("Converting"), name);
		ConvertingBar.IsOpen = name != null;
	}

	private static List<string> WaitingPaths(LibraryRow toSign) =>
		toSign.Children.Where(c => c.Kind == LibraryRow.Kinds.Document && c.Item != null).Select(c => c.Item.Path).ToList();

	/// Signs what the file manager picked: Words converted to temporary PDFs of their own, so
	/// signing them together cannot write back into the file they came from.
	public async Task SignFromFileManagerAsync(IReadOnlyList<string> files)
	{
		// Shares the flag with SignSeveralAsync, so only one several-signing runs at a time.
		if (files.Count == 0 || signingSeveral) return;
		signingSeveral = true;

		var converted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// A fresh directory per call, so one call's cleanup never removes another's files.
		var scratch = Path.Combine(Path.GetTempPath(), "Beldefen", "file-manager", Guid.NewGuid().ToString("N"));

		try
		{
			while (Content?.XamlRoot == null) await Task.Delay(50);

			var paths = new List<string>();
			foreach (var file in files.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
			{
				if (!WordConversion.IsWord(file)) { paths.Add(file); continue; }

				// A folder of its own per file, numbered by its place in the list, so two Words
				// sharing a name never write the same temporary PDF.
				var pdf = Path.Combine(scratch, paths.Count.ToString(), Path.GetFileNameWithoutExtension(file) + ".pdf");
				try
				{
					var content = await Task.Run(() => App.ConvertWord(File.ReadAllBytes(file), Path.GetFileName(file)));
					Directory.CreateDirectory(Path.GetDirectoryName(pdf));
					File.WriteAllBytes(pdf, content);
					converted[pdf] = file;
					paths.Add(pdf);
				}
				catch (WordConversion.ConversionException ce)
				{
					failures[file] = App.WordFailure(ce);
					// A failed conversion still goes in with its failure text, so the dialog can
					// report it.
					paths.Add(file);
				}
				catch (IOException e)
				{
					failures[file] = e.Message;
					paths.Add(file);
				}
			}

			// This maps each temporary PDF back to the Word file it came from.
			var sheet = new SeveralDialog.FromFileManager(path => converted.TryGetValue(path, out var original) ? original : path, failures);
			await SeveralDialog.ShowAsync(Content!.XamlRoot, WindowNative.GetWindowHandle(this), paths, sheet);
		}
		finally
		{
			signingSeveral = false;
			// The scratch directory is never part of a library, so it goes once signing is over.
			try { if (Directory.Exists(scratch)) Directory.Delete(scratch, true); }
			catch (IOException) { }
		}
	}

	/// <summary>Signs several, one after another — all through one window, instead of one per
	/// document (<see cref="SeveralDialog"/>).</summary>
	private bool signingSeveral;

	public async Task SignSeveralAsync(IReadOnlyList<string> paths)
	{
		if (paths.Count == 0 || signingSeveral) return;
		// One document is just selected, not sent to the several-signing sheet.
		if (paths.Count == 1) { Select(paths[0]); return; }

		signingSeveral = true;
		try
		{
			// Whatever was open is among them, and left open it would sit on under its old name.
			if (paths.Any(p => string.Equals(p, Document.DocumentPath, StringComparison.OrdinalIgnoreCase)))
				ShowNothing();

			IReadOnlyList<string> signed;
			try
			{
				signed = await SeveralDialog.ShowAsync(Content!.XamlRoot, WindowNative.GetWindowHandle(this), paths);
			}
			// A sheet is already open over this window: nothing was changed and this neither
			// fails nor asks twice, so the first of them is simply shown.
			catch (COMException) { Reveal(paths[0]); return; }

			//they are signed: nothing selected any more and back where they came from
			ClearChosen();
			Reload();
			// The last signed one ends up selected.
			if (signed.Count > 0) Select(signed[^1]);
		}
		finally { signingSeveral = false; }
	}

	private void OnNewFolder(object sender, RoutedEventArgs e) => NewFolderAsync("");

	private async Task NewFolderAsync(string parent)
	{
		var name = new TextBox { Header = L.Get("Name") };
		AutomationProperties.SetAutomationId(name, "folderName");

		var problem = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Visibility = Visibility.Collapsed,
			Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
		};

		string made = null;
		var dialog = new ContentDialog
		{
			XamlRoot = Content.XamlRoot,
			Title = L.Get("NewFolder"),
			Content = new StackPanel { Spacing = 8, MinWidth = 320, Children = { name, problem } },
			PrimaryButtonText = L.Get("Create"),
			CloseButtonText = L.Get("Cancel"),
			DefaultButton = ContentDialogButton.Primary,
		};
		dialog.PrimaryButtonClick += (_, args) =>
		{
			try
			{
				made = library.CreateFolder(name.Text, parent);
			}
			catch (LibraryException e)
			{
				// Cancelling keeps the dialog open so the problem can be shown and the name fixed.
				args.Cancel = true;
				problem.Text = e.Why == LibraryException.Reason.FolderExists ? string.Format(L.Get("FolderExists"), e.Name) : L.Get("BadName");
				problem.Visibility = Visibility.Visible;
			}
		};

		// made stays null when the dialog closes any other way.
		if (await dialog.ShowAsync() != ContentDialogResult.Primary || made == null) return;

		Rebuild();
		SyncSoon();
		var row = AllRows().FirstOrDefault(r => r.FolderPath == made);
		if (row == null) return;
		Expand(row);
		// Set so OnTreeSelection ignores this selection.
		rebuilding = true;
		if (nodes.TryGetValue(row, out var node)) Tree.SelectedNode = node;
		rebuilding = false;
	}
}
