// Stand-in for what WinUI's XAML compiler generates from LibraryWindow.xaml (it runs only on
// Windows): one field per x:Name, and an InitializeComponent that hooks every handler the XAML
// names, so a missing or mistyped handler fails the Linux compile check.
using Microsoft.UI.Xaml.Controls;

namespace Beldefen;

public sealed partial class LibraryWindow
{
    private AutoSuggestBox SearchBox = null!;
    private Button SignDocumentButton = null!;
    private TextBlock SignDocumentText = null!;
    private Button NewFolderButton = null!;
    private TextBlock NewFolderText = null!;
    private ProgressRing SyncRing = null!;
    private Button SettingsButton = null!;
    private InfoBar SyncBar = null!;
    private TreeView Tree = null!;
    private InfoBar FailureBar = null!;
    private InfoBar ConvertingBar = null!;
    private DocumentView Document = null!;
    private StackPanel NothingSelected = null!;
    private TextBlock NothingSelectedTitle = null!;
    private TextBlock NothingSelectedText = null!;
    private Button SignSelectedButton = null!;
    private TextBlock SignSelectedText = null!;

    private void InitializeComponent()
    {
        var root = new Grid();
        root.DragOver += OnDragOver;
        root.Drop += OnDrop;
        SearchBox.TextChanged += OnSearch;
        SignDocumentButton.Click += OnSignADocument;
        NewFolderButton.Click += OnNewFolder;
        SettingsButton.Click += OnSettings;
        Tree.SelectionChanged += OnTreeSelection;
        Tree.Expanding += OnTreeExpanding;
        Tree.Collapsed += OnTreeCollapsed;
        Tree.RightTapped += OnTreeRightTapped;
        Tree.DoubleTapped += OnTreeDoubleTapped;
        Tree.ItemInvoked += OnTreeItemInvoked;
        SignSelectedButton.Click += OnSignSelected;
        Content = root;
    }
}
