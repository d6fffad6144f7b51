using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Beldefen;

internal static class OutlookAddin
{
    /// <summary>
    /// False while no bridge is attached, so the line reads as not seen until one exists.
    /// </summary>
    public static bool IsSeen => App.Bridge?.IsAddinSeen ?? false;

    public static Uri AddUri => new(L.Get("OutlookAddLink"));

    /// <summary>
    /// The returned task is not awaited, so Add returns before the launch completes.
    /// </summary>
    public static void Add() => Launcher.LaunchUriAsync(AddUri);

    /// <summary>
    /// A panel line telling the truth about the add-in — "the pane is
    /// showing" — which switches in place the moment Outlook announces it.
    /// No promise, so nothing needs correcting or polling.
    /// </summary>
    public static TextBlock Status(string automationId)
    {
        var text = SettingsWindow.Note("", automationId: automationId);

        void Refresh() => text.Text = L.Get(IsSeen ? "OutlookSeen" : "OutlookNotSeen");

        // The announcement may arrive off the UI thread, so the refresh is queued there.
        void OnAddinSeen() => text.DispatcherQueue.TryEnqueue(Refresh);

        // Sets the text at once so the line is right before any announcement arrives.
        Refresh();

        // App.Bridge is read when the line loads, not when it is built: the bridge may start later.
        text.Loaded += (_, _) =>
        {
            // Subscribes only if a bridge exists at load time, and drops the handler on unload so
            // the bridge event stops holding this line.
            if (App.Bridge is { } bridge)
                bridge.AddinSeen += OnAddinSeen;
        };
        text.Unloaded += (_, _) =>
        {
            if (App.Bridge is { } bridge)
                bridge.AddinSeen -= OnAddinSeen;
        };
        return text;
    }

    /// <summary>What activating opens, in order — the instructions linked
    /// beside the ribbon item.</summary>
    public static string[] Steps => [L.Get("OutlookStep1"), L.Get("OutlookStep2"), L.Get("OutlookStep3")];

    /// <summary>The button that starts the install, ready to stand in a help region.</summary>
    public static Button AddButton(string automationId)
        => SettingsWindow.Button(L.Get("OutlookAdd"), automationId, Add, "\uE715");
}
