/*
 * Hosts one DocumentView as the window content, hands it the native window handle and the signing
 * save callback, keeps the title in step with its name, and clears it on close.
 */
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Beldefen;

/// <summary>
/// One per document.
/// </summary>
public sealed class DocumentWindow : Window
{
    public DocumentView View { get; } = new();

    public DocumentWindow()
    {
        Title = "Beldefen";
        Content = View;

        View.WindowHandle = () => WindowNative.GetWindowHandle(this);
        View.SaveSigned = App.SaveSigned;

        // A null name leaves only "Beldefen"; the name "report" gives "report – Beldefen".
        View.TitleChanged += name => Title = name is null ? "Beldefen" : $"{name} – Beldefen";
        Closed += (_, _) => View.Clear();
    }
}
