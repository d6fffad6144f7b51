using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Beldefen;

/// <summary>
/// A grid that reports itself to UIA.
///
/// It answers for itself by overriding OnCreateAutomationPeer, which is the
/// whole of this.
/// </summary>
internal sealed class Seen : Grid
{
    /// <summary>
    /// A plain Grid creates no peer, so its automation id would go unreported.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
