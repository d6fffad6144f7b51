/*
 * Builds and runs the modal sign dialog: it loads the signing choices, lets the user pick a
 * profile and a certificate, previews the stamp, and signs when the primary button is clicked. The
 * local ShowSelection keeps the title, summary, primary button and preview in step with the
 * captured profile and candidate, and both pickers' handlers update those captures before calling
 * it. Show renders the one-page stamp PDF into a bitmap that fits the preview height, and
 * ProfileName supplies the profile picker's labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Beldefen.Core;
using static Beldefen.Core.Profiles;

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
        // The last placement's rectangle sizes the preview stamp, while the whole list is passed
        // on to Sign.
        Placement placement = places[^1];

        SigningChoices choices = await SigningChoices.LoadAsync();
        List<Candidate> candidates = choices.Candidates;
        ProfileList profiles = choices.Profiles;
        Profile profile = profiles.DefaultProfile;
        Candidate selected = choices.Pick(profile);
        // The date is taken once and given to both Stamp and Sign, so the preview shows the same
        // time as the signed stamp.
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
        // The profile picker is always built and wired, but it is only shown when there is more
        // than one profile to choose from.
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
        // Same rule for certificates: with a single candidate there is nothing to choose, so no
        // picker is shown.
        if (candidates.Count > 1)
        {
            panel.Children.Add(picker);
        }
        panel.Children.Add(summary);
        // All returns true on an empty list, so the guide link also appears when there are no
        // candidates at all.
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
        // Reads profile and selected as they are at call time, so callers must assign them first;
        // signing is only offered for a valid candidate.
        void ShowSelection()
        {
            dialog.Title = string.Format(L.Get("SignAs"), selected.Name);
            summary.Text = choices.Summary(selected, profile);
            dialog.IsPrimaryButtonEnabled = selected.Valid;
            stamp = choices.Stamp(profile, selected, date, placement.Rect);
            Show(preview, stamp, placement.Rect.Height, root);
        }
        profilePicker.SelectionChanged += (_, _) =>
        {
            // An index of -1 means nothing is selected, and indexing All with it would throw.
            if (profilePicker.SelectedIndex < 0)
            {
                return;
            }
            profile = profiles.All[profilePicker.SelectedIndex];
            selected = choices.Pick(profile);
            // Changing the certificate picker's index can raise its own SelectionChanged, which
            // runs ShowSelection for the same candidate before the call below.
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
        // Fills the title, summary and preview before the dialog first opens.
        ShowSelection();

        // Signing takes a moment, so it waits behind a bar; and if it fails the
        // dialog stays open with the reason.
        byte[]? signed = null;
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // The deferral holds the dialog open across the awaits below, and Cancel in the catch
            // keeps it open after Complete.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            panel.Children.Add(new ProgressBar { IsIndeterminate = true });
            // Snapshots the choices, so a picker change during the await changes neither what is
            // signed nor the expiry date used in the error.
            Candidate chosen = selected;
            Profile chosenProfile = profile;
            try
            {
                if (Hello.Confirms(chosen.IsDemo))
                {
                    await Hello.ConfirmAsync(window);
                }
                // Signing runs off the UI thread; the result is kept here and returned only if the
                // dialog ends with the primary button.
                signed = await Task.Run(() => choices.Sign(pdf, chosenProfile, chosen, places, date));
            }
            catch (Exception e) when (e is CoreException or NotConfirmedException)
            {
                args.Cancel = true;
                // The progress bar added above is the last child at this point, so removing the
                // last child removes it.
                panel.Children.RemoveAt(panel.Children.Count - 1);
                // Any error bar from an earlier attempt now sits last and is removed, so only one
                // error shows.
                if (panel.Children.LastOrDefault() is InfoBar previous)
                {
                    panel.Children.Remove(previous);
                }
                // hasDetails decides whether the exception's own message is also shown, in
                // selectable text.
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
                // The button comes back only if the chosen certificate is still valid.
                dialog.IsPrimaryButtonEnabled = chosen.Valid;
            }
            finally
            {
                // Runs on success and on failure, so the dialog never stays blocked on the
                // deferral.
                deferral.Complete();
            }
        };

        ContentDialogResult result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? signed : null;
    }

    /// <summary>One rendering of the stamp, sized to the box it says it occupies.</summary>
    public static void Show(Image preview, byte[] stamp, double stampHeight, XamlRoot root)
    {
        using PdfDocument document = new(stamp);
        // Example: a 110-high preview at rasterization scale 1.5 for a stamp 55 high gives scale
        // 3, so the stamp renders 165 pixels tall, which is 110 view units.
        double scale = preview.Height * root.RasterizationScale / stampHeight;
        RenderedPage page = document.Render(0, scale);
        // Page.Bgra is written raw into the bitmap's pixel buffer, so it has to hold four bytes
        // for each of Width times Height pixels.
        WriteableBitmap bitmap = new(page.Width, page.Height);
        using (System.IO.Stream stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(page.Bgra);
        }
        // Invalidate makes the bitmap redraw with the pixels just written.
        bitmap.Invalidate();
        preview.Source = bitmap;
    }

    /// <summary>What the picker says about a profile; the untitled one says it in words.</summary>
    public static string ProfileName(Profile profile) =>
        profile.Name == "" ? L.Get("UntitledProfile") : profile.Name;
}
