using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using static Beldefen.Core.Library;
using Windows.UI.Text;

namespace Beldefen;

// A row of the Library tree. Children and IsExpanded are what the tree reads.
public sealed class LibraryRow : INotifyPropertyChanged
{
    public enum Kinds { Section, Folder, Document, Placeholder }

    public required Kinds Kind { get; init; }
    public required string Text { get; init; }
    public Item? Item { get; init; }
    public string? FolderPath { get; init; }

    // Identifies a folder by its path and anything else by its text.
    public string Key => Kind == Kinds.Folder ? "folder:" + FolderPath : "section:" + Text;

    // Informational text beside an entry. Empty when nothing applies.
    private string caption = "";
    public string Caption
    {
        get => caption;
        set
        {
            // Raises even when the value is unchanged, unlike Chosen.
            caption = value;
            Changed(nameof(Caption));
            // CaptionVisibility derives from caption, so its binding only updates if it is raised
            // here too.
            Changed(nameof(CaptionVisibility));
        }
    }
    public Visibility CaptionVisibility => caption == "" ? Visibility.Collapsed : Visibility.Visible;

    // Sign-all button text; the button is hidden while it is empty.
    private string signAllText = "";
    public string SignAllText
    {
        get => signAllText;
        set
        {
            signAllText = value;
            Changed(nameof(SignAllText));
            // The same holds for SignAllVisibility; without it the button would not show or hide.
            Changed(nameof(SignAllVisibility));
        }
    }
    public Visibility SignAllVisibility => SignAllText == "" ? Visibility.Collapsed : Visibility.Visible;
    public ICommand? SignAll { get; init; }

    // TreeView needs the children as an observable collection.
    public ObservableCollection<LibraryRow> Children { get; } = [];
    /// <summary>
    /// Raises no change notification, so code only sets the starting value of true.
    /// </summary>
    public bool IsExpanded { get; set; } = true;

    private bool chosen;
    public bool Chosen
    {
        get => chosen;
        set
        {
            // Raises none of the four notifications when nothing changed.
            if (chosen == value) return;
            chosen = value;
            Changed(nameof(Chosen));
            // These three read chosen, so each must be raised whenever it flips.
            Changed(nameof(Glyph));
            Changed(nameof(GlyphBrush));
            Changed(nameof(ChosenBackground));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string property)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    // A clear wash rather than nothing when not chosen.
    public Brush ChosenBackground => chosen
        ? (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"]
        : new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// The chosen case comes before Signed, so a chosen signed document shows the check mark.
    /// </summary>
    public string Glyph => Kind switch
    {
        Kinds.Folder => "\uE8B7", // Folder
        Kinds.Document when chosen => "\uE73A", // CheckMark
        Kinds.Document when Item?.Kind == Beldefen.Core.Library.Kind.Signed => "\uE930",
        Kinds.Document => "\uE8A5", // TextDocument
        _ => "",
    };
    /// <summary>
    /// Sections and placeholders have no glyph, so their icon is collapsed.
    /// </summary>
    public Visibility GlyphVisibility => Glyph == "" ? Visibility.Collapsed : Visibility.Visible;

    // Accent for folders and the chosen mark; otherwise green for what counts first.
    public Brush GlyphBrush
    {
        get
        {
            var resources = Application.Current.Resources;
            // Folders and any chosen row take the accent. Other rows are green only when their
            // Item is signed, and secondary otherwise.
            var key = Kind != Kinds.Folder && !chosen
                ? (Item?.Kind == Beldefen.Core.Library.Kind.Signed
                    ? "SystemFillColorSuccessBrush"
                    : "TextFillColorSecondaryBrush")
                : "AccentTextFillColorPrimaryBrush";
            return (Brush)resources[key];
        }
    }

    public FontWeight Weight => Kind == Kinds.Section ? FontWeights.SemiBold : FontWeights.Normal;
    public Brush TextBrush => (Brush)Application.Current.Resources[
        Kind == Kinds.Placeholder ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush"];
    public TextWrapping Wrapping => Kind == Kinds.Placeholder ? TextWrapping.Wrap : TextWrapping.NoWrap;

    // Set on the nodes, named for what they are rather than for what they contain.
    public string AutomationId => Kind switch
    {
        Kinds.Document => "document:" + Path.GetFileName(Item!.Path),
        Kinds.Folder => "folder:" + FolderPath,
        Kinds.Section => "section:" + Text,
        _ => "placeholder",
    };

    // Adds the children and returns the row, so a tree can be built in one expression.
    public LibraryRow With(IEnumerable<LibraryRow> children)
    {
        // Appends to any existing children, so calling it twice adds them twice.
        foreach (var c in children) Children.Add(c);
        return this;
    }
}
