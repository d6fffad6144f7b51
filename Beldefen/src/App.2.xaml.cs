using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Beldefen.Core;
using static Beldefen.Core.Profiles;
using static Beldefen.Core.CloudLibrary;
using static Beldefen.Core.CloudAccount;
using Microsoft.Windows.ApplicationModel.Resources;

namespace Beldefen;

/// <summary>
/// The sign dialog with its controls gone out of scope when it closes: the next open
/// reads everything again and notices what changed in between.
/// </summary>
internal static class SignDialog
{
    /// <summary>
    /// Asks which profile and which certificate to sign with, previews the stamp and
    /// signs. Returns the signed file, or null when the user goes back.
    /// </summary>
    public static async Task<byte[]?> ShowAsync(XamlRoot root, nint window, byte[] pdf,
        IReadOnlyList<Placement> places)
    {
        // The preview is drawn in the box of the last placement, so places must hold at least one
        // entry.
        Placement placement = places[^1];

        SigningChoices choices = await SigningChoices.LoadAsync();
        List<Candidate> candidates = choices.Candidates;
        ProfileList profiles = choices.Profiles;
        Profile profile = profiles.DefaultProfile;
        Candidate selected = choices.Pick(profile);
        // Taken once, so every preview and the signature itself carry the same time.
        DateTimeOffset date = DateTimeOffset.Now;
        Image preview = new()
        {
            Height = 110,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        TextBlock summary = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        StackPanel panel = new() { Spacing = 12, MinWidth = 420 };
        // The preview sits in a white sheet, so black text stays the right color
        // whatever the theme.
        panel.Children.Add(new Border
        {
            Child = preview,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1)
        });
        AutomationProperties.SetName(preview, L.Get("StampPreview"));
        ComboBox profilePicker = new()
        {
            Header = L.Get("Profile"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = profiles.All.Select(ProfileName).ToList(),
            SelectedIndex = profiles.All.ToList().IndexOf(profile)
        };
        AutomationProperties.SetAutomationId(profilePicker, "signProfile");
        // The picker is always built because its handler drives the choice, but it is shown only
        // when there is a real choice. Index 0 puts it above the preview.
        if (profiles.All.Count > 1)
        {
            panel.Children.Insert(0, profilePicker);
        }
        ComboBox picker = new()
        {
            Header = L.Get("Certificate"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = candidates.Select(c => c.Label).ToList(),
            SelectedIndex = candidates.IndexOf(selected)
        };
        if (candidates.Count > 1)
        {
            panel.Children.Add(picker);
        }
        panel.Children.Add(summary);
        // All() is also true for an empty list, so the guide link appears when there are no
        // certificates at all.
        if (candidates.All(c => c.IsDemo))
        {
            HyperlinkButton guide = new() { Content = L.Get("GuideOpen"), Padding = new Thickness(0) };
            AutomationProperties.SetAutomationId(guide, "signGuide");
            guide.Click += (_, _) => App.OpenGuide();
            panel.Children.Add(guide);
        }
        ContentDialog dialog = new()
        {
            XamlRoot = root,
            Content = panel,
            PrimaryButtonText = places.Count > 1 ? string.Format(L.Get("SignInPlaces"), places.Count) : L.Get("Sign"),
            CloseButtonText = L.Get("Back"),
            DefaultButton = ContentDialogButton.Primary
        };

        byte[]? stamp = null;
        void ShowSelection()
        {
            dialog.Title = string.Format(L.Get("SignAs"), selected.Name);
            summary.Text = choices.Summary(selected, profile);
            // An invalid certificate can still be previewed but never signed with.
            dialog.IsPrimaryButtonEnabled = selected.Valid;
            stamp = choices.Stamp(profile, selected, date, placement.Rect);
            Show(preview, stamp, placement.Rect.Height, root);
        }
        profilePicker.SelectionChanged += (_, _) =>
        {
            if (profilePicker.SelectedIndex < 0)
            {
                return;
            }
            profile = profiles.All[profilePicker.SelectedIndex];
            selected = choices.Pick(profile);
            picker.SelectedIndex = candidates.IndexOf(selected);
            ShowSelection();
        };
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedIndex >= 0)
            {
                selected = candidates[picker.SelectedIndex];
                ShowSelection();
            }
        };
        ShowSelection();

        // Signing takes a moment, so it waits behind a bar; and if it fails the
        // dialog stays open with the reason.
        byte[]? signed = null;
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            panel.Children.Add(new ProgressBar { IsIndeterminate = true });
            // Taken before any await, so a picker change during signing cannot mix one profile
            // with another's certificate.
            Candidate chosen = selected;
            Profile chosenProfile = profile;
            try
            {
                if (Hello.Confirms(chosen.IsDemo))
                {
                    await Hello.ConfirmAsync(window);
                }
                // Run off the UI thread so the progress bar keeps moving while signing.
                signed = await Task.Run(() => choices.Sign(pdf, chosenProfile, chosen, places, date));
            }
            catch (Exception e) when (e is CoreException or NotConfirmedException)
            {
                // Keeps the dialog open; any other exception is not caught here and leaves the
                // dialog.
                args.Cancel = true;
                // The progress bar was added last, so it is the last child. Once it is gone, an
                // error bar from an earlier try becomes the last child.
                panel.Children.RemoveAt(panel.Children.Count - 1);
                // Only one error bar is shown at a time.
                if (panel.Children.LastOrDefault() is InfoBar previous)
                {
                    panel.Children.Remove(previous);
                }
                var (reason, hasDetails) = Errors.ForSigning(e, chosen.NotAfter);
                InfoBar bar = new()
                {
                    Severity = InfoBarSeverity.Error,
                    IsOpen = true,
                    IsClosable = false,
                    Title = L.Get("NotSignedTitle"),
                    Message = reason
                };
                AutomationProperties.SetAutomationId(bar, "signError");
                if (hasDetails)
                {
                    bar.Content = new TextBlock
                    {
                        Text = string.Format(L.Get("ErrorDetails"), e.Message),
                        IsTextSelectionEnabled = true,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 12),
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
                    };
                }
                panel.Children.Add(bar);
                // Signing may be tried again, but not with an invalid certificate.
                dialog.IsPrimaryButtonEnabled = chosen.Valid;
            }
            finally
            {
                // Without this the dialog would wait forever for the click handler.
                deferral.Complete();
            }
        };

        ContentDialogResult result = await dialog.ShowAsync();
        // signed is set only by a successful signing, since a failure cancels the close.
        return result == ContentDialogResult.Primary ? signed : null;
    }

    /// <summary>One rendering of the stamp, sized to the box it says it occupies.</summary>
    public static void Show(Image preview, byte[] stamp, double stampHeight, XamlRoot root)
    {
        using PdfDocument document = new(stamp);
        // Renders at device pixels. For example, a 110 preview at 1.5 scale with a stamp 55 high
        // gives scale 3, which is 330 pixels tall.
        double scale = preview.Height * root.RasterizationScale / stampHeight;
        RenderedPage page = document.Render(0, scale);
        WriteableBitmap bitmap = new(page.Width, page.Height);
        using (System.IO.Stream stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(page.Bgra);
        }
        bitmap.Invalidate();
        preview.Source = bitmap;
    }

    /// <summary>What the picker says about a profile; the untitled one says it in words.</summary>
    public static string ProfileName(Profile profile) =>
        profile.Name == "" ? L.Get("UntitledProfile") : profile.Name;
}

/// <summary>
/// Hands a sign-in callback from a second launch to the copy that is waiting for it,
/// through a file in the app's state folder.
/// </summary>
internal static class SignIn
{
    private static readonly string[] Schemes =
    [
        Registration.For(Provider.OneDrive).Scheme,
        Registration.For(Provider.Dropbox).Scheme
    ];

    private static string Folder => Path.Combine(LibraryPlace.DefaultStateFolder, "SignIn");
    private static string CallbackFile => Path.Combine(Folder, "callback.txt");

    /// <summary>
    /// The colon must follow, so a longer scheme that merely starts with one of these does not
    /// count. Case is ignored.
    /// </summary>
    public static bool IsRedirect(string argument) =>
        Schemes.Any(scheme => argument.StartsWith(scheme + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Registers each redirect scheme with Windows for this program, so the browser hands a
    /// sign-in's answer back to it.
    /// </summary>
    public static void Register()
    {
        string exe = Environment.ProcessPath!;
        foreach (string scheme in Schemes)
        {
            Microsoft.Windows.AppLifecycle.ActivationRegistrationManager.RegisterForProtocolActivation(scheme, exe + ",0", "Beldefen", exe);
        }
    }

    /// <summary>The second launch's side: leave the URI where this copy is waiting.</summary>
    public static void Deliver(string redirect)
    {
        Directory.CreateDirectory(Folder);
        // Written under another name and then moved, so the waiting side never sees a half-written
        // file under the name it polls for.
        File.WriteAllText(CallbackFile + ".part", redirect);
        File.Move(CallbackFile + ".part", CallbackFile, overwrite: true);
    }

    /// <summary>
    /// Opens the consent page in the browser and waits up to ten minutes for its
    /// callback to come back here. A stale callback from an earlier attempt is
    /// thrown away first.
    /// </summary>
    public static async Task<string> WaitAsync(Registration info, string url, CancellationToken cancel)
    {
        Directory.CreateDirectory(Folder);
        // A callback left from an earlier attempt would otherwise be taken as this one's answer.
        File.Delete(CallbackFile);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        // UTC, so a daylight-saving change cannot stretch or shorten the wait.
        DateTime deadline = DateTime.UtcNow.AddMinutes(10);
        while (!File.Exists(CallbackFile))
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException();
            }
            // Cancelling ends the wait by throwing out of the delay.
            await Task.Delay(500, cancel);
        }
        string redirect = File.ReadAllText(CallbackFile);
        // Removed after reading so the next wait starts empty.
        File.Delete(CallbackFile);
        return redirect;
    }
}

/// <summary>The app's own strings, looked up by the language Windows asked for.</summary>
internal static class L
{
    private static readonly ResourceLoader Loader = new();

    public static string Get(string key)
    {
        string? text = Loader.GetString(key);
        // A missing or empty resource shows its key rather than a blank.
        return text is { Length: > 0 } ? text : key;
    }

    /// <summary>Picks the One, Few or Other form of a message for a count.</summary>
    public static string Count(string key, int count) =>
        string.Format(Get(key + (count == 1 ? "One" : count is >= 2 and <= 4 ? "Few" : "Other")), count);

    public static string Title(SignatureSummary.Verdict verdict) =>
        Get(verdict == SignatureSummary.Verdict.Valid ? "StatusValid"
            : verdict == SignatureSummary.Verdict.Unknown ? "StatusUnknown"
            : "StatusInvalid");

    /// <summary>
    /// The key is "Why" followed by the enum member's name, so renaming a member needs a matching
    /// resource.
    /// </summary>
    public static string Text(SignatureSummary.Why why) =>
        Get("Why" + why);

    public static string Text(SignatureSummary.Note note) =>
        Get("Note" + note);

    /// <summary>
    /// A single valid signature and several all-valid ones get different wording.
    /// </summary>
    public static string Banner(IReadOnlyCollection<SignatureSummary> summaries) =>
        Get(SignatureSummary.Worst(summaries) switch
        {
            SignatureSummary.Verdict.Valid => summaries.Count == 1 ? "BannerValidOne" : "BannerValidAll",
            SignatureSummary.Verdict.Unknown => "BannerUnknown",
            _ => "BannerInvalid"
        });
}
