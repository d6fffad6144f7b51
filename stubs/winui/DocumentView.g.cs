// Stand-in for what WinUI's XAML compiler generates from DocumentView.xaml (it runs only on
// Windows): one field per x:Name, and an InitializeComponent that hooks every handler the XAML
// names, so a missing or mistyped handler fails the Linux compile check.
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Beldefen;

public sealed partial class DocumentView
{
    private ColumnDefinition PaneColumn = null!;
    private AppBarButton OpenButton = null!;
    private AppBarButton SignButton = null!;
    private AppBarToggleButton SignaturesButton = null!;
    private Button ShowSignaturesButton = null!;
    private StackPanel EmptyState = null!;
    private TextBlock EmptyText = null!;
    private Button EmptyOpenButton = null!;
    private ScrollViewer PagesScroller = null!;
    private StackPanel Pages = null!;
    private InfoBar Banner = null!;
    private InfoBar PlacingBar = null!;
    private TextBlock PlacesText = null!;
    private Button PlacingRemove = null!;
    private Button PlacingCancel = null!;
    private Button PlacingContinue = null!;
    private InfoBar SavedBar = null!;
    private Button ShowInExplorerButton = null!;
    private TextBlock PaneTitle = null!;
    private StackPanel SignatureList = null!;

    private void InitializeComponent()
    {
        OpenButton.Click += OnOpen;
        SignButton.Click += OnSign;
        SignaturesButton.Click += OnToggleSignatures;
        ShowSignaturesButton.Click += OnShowSignatures;
        EmptyOpenButton.Click += OnOpen;
        PagesScroller.SizeChanged += OnPagesSizeChanged;
        PlacingRemove.Click += OnPlacingRemove;
        PlacingCancel.Click += OnPlacingCancel;
        PlacingContinue.Click += OnPlacingContinue;
        new KeyboardAccelerator().Invoked += OnPlacingRemoveKey;
        ShowInExplorerButton.Click += OnShowInExplorer;
    }
}
