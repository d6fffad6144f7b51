/*
 * Draws a dashed, tinted frame with a centred label and a grip at each corner on a page canvas,
 * and turns finger drags into events: dragging the body raises Moved, dragging a grip raises
 * Resized with that corner, both with the change in display units. Show converts a placement's
 * PDF-point rectangle into canvas size and position and moves the view between canvases. Select
 * shows or hides the grips and the optional remove button, and Tint recolours frame, label and
 * dots together.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Beldefen.Core;

namespace Beldefen;

/// <summary>
/// The stamp's frame and its four handles.
/// </summary>
internal sealed class PlacementBox
{
    private const double HandleSize = 14;

    /// <summary>A handle is this big when it can be touched, however small it
    /// draws — otherwise the corner of a small stamp is unreachable.</summary>
    private const double HandleTouchSize = 28;

    private readonly Microsoft.UI.Xaml.Shapes.Rectangle frame = new() { StrokeThickness = 2, StrokeDashArray = [4, 2] };
    private readonly TextBlock text;
    private readonly Button? remove;
    private readonly List<UIElement> handles = [];
    /// <summary>
    /// Grips are kept so Select can show and hide them; dots so Tint can restroke each one.
    /// </summary>
    private readonly List<Ellipse> dots = [];
    /// <summary>
    /// The canvas View is currently a child of, or null when detached; Show compares it by
    /// reference to decide whether to move View.
    /// </summary>
    private Canvas? holder;

    public Grid View { get; }

    public PlacementBox(string automationId, bool removable = false)
    {
        // Both translation axes must be enabled or ManipulationDelta never fires for the body
        // drag.
        View = new Seen { ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY };
        AutomationProperties.SetAutomationId(View, automationId);

        text = new TextBlock
        {
            Text = L.Get("Sign"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"]
        };
        View.Children.Add(frame);
        View.Children.Add(text);

        // Marking the delta handled keeps it from bubbling further up to ancestor handlers.
        View.ManipulationDelta += (_, e) => { Moved?.Invoke(e.Delta.Translation.X, e.Delta.Translation.Y); e.Handled = true; };
        View.PointerPressed += (_, _) => Pressed?.Invoke();

        // One grip per Handle value; Handle maps TopLeft and BottomLeft to the left edge, TopLeft
        // and TopRight to the top, and anything else to the right or bottom.
        foreach (Placement.Handle corner in Enum.GetValues<Placement.Handle>())
        {
            var grip = Handle(corner);
            handles.Add(grip);
            View.Children.Add(grip);
        }

        if (removable)
        {
            // The negative top and right margins lift the button above the frame's top-right
            // corner, outside the box; it starts collapsed until Select shows it.
            remove = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
                Padding = new Thickness(4),
                MinWidth = 0, MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -30, -6, 0),
                CornerRadius = new CornerRadius(12),
                Visibility = Visibility.Collapsed
            };
            AutomationProperties.SetAutomationId(remove, "removePlace");
            AutomationProperties.SetName(remove, L.Get("RemovePlaceHelp"));
            ToolTipService.SetToolTip(remove, L.Get("RemovePlaceHelp"));
            remove.Click += (_, _) => RemoveClicked?.Invoke();
            View.Children.Add(remove);
        }

        // Runs after the grips exist, so every dot in the list gets its first stroke here.
        Tint(false);
    }

    public event Action<double, double>? Moved;
    public event Action<Placement.Handle, double, double>? Resized;

    /// <summary>The finger is down anywhere on it.</summary>
    public event Action? Pressed;

    public event Action? RemoveClicked;

    /// <summary>Handles only while it is the thing being edited, so two
    /// boxes that overlap do not fight over their corners.</summary>
    public void Select(bool selected, bool canRemove = false)
    {
        foreach (var handle in handles)
            handle.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        // Null when built without removable, so there is no button to toggle.
        if (remove is not null)
            remove.Visibility = selected && canRemove ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Tint(bool caution)
    {
        // Stroke, label and dots share one theme brush; the fill is a separate colour at alpha 38
        // of 255, about 15% opacity, so the page stays readable beneath it.
        Brush brush = (Brush)Application.Current.Resources[caution ? "SystemFillColorCautionBrush" : "AccentFillColorDefaultBrush"];
        frame.Stroke = brush;
        frame.Fill = new SolidColorBrush(caution
            ? Windows.UI.Color.FromArgb(38, 247, 99, 12)
            : Windows.UI.Color.FromArgb(38, 0, 103, 192));
        text.Foreground = brush;
        foreach (var dot in dots)
            dot.Stroke = brush;
    }

    /// <summary>Places the box on whichever page it currently belongs to.
    /// Tracked by reference, not by position, so it is never left on a
    /// page it has moved away from.</summary>
    public void Show(Canvas layer, Placement placement, double pageHeight, double dipPerPoint)
    {
        if (!ReferenceEquals(holder, layer))
        {
            Remove();
            layer.Children.Add(View);
            holder = layer;
        }

        PdfRect rect = placement.Rect;
        View.Width = rect.Width * dipPerPoint;
        View.Height = rect.Height * dipPerPoint;
        // Example with dipPerPoint 1.5: a 100 by 50 point rect at X 20, Y 100 on a 792-point page
        // becomes 150 by 75 at left 30 and top (792 - 100 - 50) * 1.5 = 963.
        Canvas.SetLeft(View, rect.X * dipPerPoint);

        // PDF is bottom-up; the canvas is not.
        Canvas.SetTop(View, (pageHeight - rect.Y - rect.Height) * dipPerPoint);
    }

    public void Remove()
    {
        // Does nothing when not attached, since holder is null.
        holder?.Children.Remove(View);
        holder = null;
    }

    private UIElement Handle(Placement.Handle corner)
    {
        // No stroke colour is set here; Tint supplies it.
        var dot = new Ellipse { Width = HandleSize, Height = HandleSize, Fill = new SolidColorBrush(Colors.White), StrokeThickness = 2 };
        dots.Add(dot);

        // The visible dot stays small; what answers the finger is this.
        var grip = new Seen
        {
            Width = HandleTouchSize,
            Height = HandleTouchSize,
            Background = new SolidColorBrush(Colors.Transparent),
            ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY,
            HorizontalAlignment = corner is Placement.Handle.TopLeft or Placement.Handle.BottomLeft
                ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = corner is Placement.Handle.TopLeft or Placement.Handle.TopRight
                ? VerticalAlignment.Top : VerticalAlignment.Bottom,
            Margin = new Thickness(-HandleTouchSize / 2)
        };
        // With corner alignment, the negative half-size margin centres the 28-unit grip on the
        // frame's corner, half outside the box, with the 14-unit dot centred inside it.
        grip.Children.Add(dot);
        AutomationProperties.SetAutomationId(grip, $"handle{corner}");

        // Handled here so the drag does not also reach the body's handler and raise Moved.
        grip.ManipulationDelta += (_, e) => { Resized?.Invoke(corner, e.Delta.Translation.X, e.Delta.Translation.Y); e.Handled = true; };
        return grip;
    }
}
