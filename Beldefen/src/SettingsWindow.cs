/*
 * Builds the settings window entirely in code: headed cards for profiles, the certificate guide,
 * Outlook and the library, stacked inside a scroll view. The library card is cleared and rebuilt
 * by Refresh whenever sync state changes, the library moves, or a sign-in starts or ends, so it
 * follows App.Place, the cloud account and App.Sync. While a sign-in is waiting, two fields record
 * the provider and a cancellation source, and Refresh shows only a browser note and a Cancel
 * button. Sign-out asks for confirmation before handing removal to the sync object. Failures from
 * either path are shown in one critical note below the library card, which stays hidden until Fail
 * shows it.
 */
namespace Beldefen;


/// <summary>Where the library lives, and how to move it.</summary>
public sealed class SettingsWindow : Microsoft.UI.Xaml.Window
{
  /// <summary>
  /// Built in the constructor before Content is assigned, so it is handed delegates instead of
  /// values and reads the XamlRoot and window handle only when it uses them.
  /// </summary>
  private readonly ProfilesSection profiles;
  /// <summary>
  /// The card around this panel is created once in the constructor; only its children change,
  /// because every Refresh clears them and adds them again.
  /// </summary>
  private readonly Microsoft.UI.Xaml.Controls.StackPanel library = new() { Spacing = 12 };
  /// <summary>
  /// Created collapsed by Note(critical: true). Fail makes it visible, and only SignInAsync
  /// collapses it again, at the start of a new attempt.
  /// </summary>
  private readonly Microsoft.UI.Xaml.Controls.TextBlock problem = Note(critical: true);

  /// <summary>
  /// Non-null only while SignInAsync waits for the browser. It is cancelled by the Cancel button
  /// and by closing the window, and cleared in SignInAsync's finally block.
  /// </summary>
  private System.Threading.CancellationTokenSource? signingIn;
  /// <summary>
  /// Set together with signingIn. While it is non-null, Refresh shows the waiting state and returns
  /// before drawing the sync status and actions.
  /// </summary>
  private Beldefen.Core.CloudLibrary.Provider? waitingFor;

  public SettingsWindow()
  {
    Title = L.Get("Settings");

    var content = new Microsoft.UI.Xaml.Controls.StackPanel
    {
      Spacing = 8,
      Padding = new Microsoft.UI.Xaml.Thickness(24),
      MaxWidth = 720,
    };

    content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = L.Get("Settings"),
      Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"],
      Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12),
    });

    // Content is still null at this point, so both values are read through lambdas, which run only
    // after the window content exists.
    profiles = new ProfilesSection(() => Content.XamlRoot, () => WinRT.Interop.WindowNative.GetWindowHandle(this));

    content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = L.Get("ProfilesHeader"),
      Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
    });
    content.Children.Add(Card(profiles.View));

    content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = L.Get("CertificatesHeader"),
      Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0),
      Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
    });
    content.Children.Add(Card(Button(L.Get("GuideOpen"), "settingsGuide", App.OpenGuide, "\uE8D7")));

    content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = L.Get("OutlookHeader"),
      Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0),
      Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
    });
    content.Children.Add(Card(OutlookCard()));

    content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = L.Get("LibraryHeader"),
      Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0),
      Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"],
    });
    // The problem note sits outside the library card, so an error shows below it whatever Refresh
    // puts inside the card.
    content.Children.Add(Card(library));
    content.Children.Add(problem);

    var root = new Microsoft.UI.Xaml.Controls.Grid
    {
      Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[
        "SolidBackgroundFillColorBaseBrush"],
    };
    // MaxWidth on the content limits how wide it grows, and the ScrollViewer lets it scroll when
    // it is taller than the window.
    root.Children.Add(new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = content });
    Content = root;

    // Size once the window can report its scale. A pixel size computed here
    // would be based on the desktop scale, which can differ from the window.
    root.Loaded += (_, _) =>
    {
      // Resize takes physical pixels, so the layout size is multiplied by the scale: at 1.5 the
      // window becomes 930 by 1140 pixels.
      var scale = root.XamlRoot.RasterizationScale;
      AppWindow.Resize(new Windows.Graphics.SizeInt32(
        (int)(620 * scale),
        (int)(760 * scale)));
    };

    // Both handlers are removed in Closed so the app-level events stop calling into a closed
    // window. Cancelling signingIn there ends a pending browser wait.
    App.Sync.Changed += OnSyncChanged;
    App.LibraryMoved += Refresh;
    Closed += (_, _) =>
    {
      App.Sync.Changed -= OnSyncChanged;
      App.LibraryMoved -= Refresh;
      signingIn?.Cancel();
    };

    // First fill of the library card. Later fills come only from the events above and from
    // SignInAsync.
    Refresh();
  }

  private static Microsoft.UI.Xaml.Controls.StackPanel OutlookCard()
  {
    // Status text comes from OutlookAddin. It is placed in the star column next to the auto-sized
    // label, so long status text gets the remaining width.
    var status = OutlookAddin.Status("settingsOutlookStatus");
    status.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyTextBlockStyle"];

    var row = new Microsoft.UI.Xaml.Controls.Grid();
    row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
    row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
    row.ColumnSpacing = 16;
    row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = L.Get("OutlookStatusLabel") });
    row.Children.Add(status);
    Microsoft.UI.Xaml.Controls.Grid.SetColumn(status, 1);

    var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
    content.Children.Add(row);

    var buttons = new Microsoft.UI.Xaml.Controls.StackPanel
    {
      Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
      Spacing = 8,
    };
    buttons.Children.Add(OutlookAddin.AddButton("settingsOutlookAdd"));
    buttons.Children.Add(Button(L.Get("OutlookHowItWorks"), "settingsOutlookHow", () => App.OpenGuide(true)));

    content.Children.Add(buttons);
    content.Children.Add(Note(L.Get("OutlookAddNote")));
    return content;
  }

  // The event can come from the sync thread, and the page must not be
  // touched off the window's thread.
  private void OnSyncChanged() =>
    DispatcherQueue.TryEnqueue(() => { Refresh(); profiles?.Refresh(); });

  /// <summary>
  /// Rebuilds the library card from empty on each call. Order: the place row, an optional
  /// moved-from note, then exactly one of the waiting state, the cloud-account controls or the
  /// device-library choices.
  /// </summary>
  private void Refresh()
  {
    library.Children.Clear();
    var cloudProvider = App.ProviderOf(App.Place.Cloud);
    // No cloud provider means the library is on this PC. In that case account stays null, and that
    // null selects the device branch below.
    var account = cloudProvider is { } key ? App.Account(key) : null;

    // Say where it is — a name is not enough when there might be a work and
    // a personal OneDrive.
    var where = account?.AccountName is { } name
      ? $"{account.Info.Name} · {name}"
      : account is not null ? account.Info.Name : L.Get("OnThisPC");
    // With an account name this reads "provider · account"; with an account but no name it shows
    // only the provider name; with no account it shows the OnThisPC text.
    library.Children.Add(Row(L.Get("LibraryLabel"), where, "libraryPlace"));

    // Shown only for a cloud library whose Place records both where it moved from and when. The
    // date uses the long date format ("D") of the current culture.
    if (account is not null && App.Place is { MovedFrom: { } from, MovedAt: { } at })
      library.Children.Add(Note(string.Format(L.Get("MovedFrom"), from, at.ToString("D", System.Globalization.CultureInfo.CurrentCulture))));

    // The early return hides the status and actions during sign-in, so only Cancel can be pressed.
    // The place row above is still shown.
    if (waitingFor is { } provider)
    {
      library.Children.Add(Note(string.Format(L.Get("FinishInBrowser"), App.Account(provider).Info.Name)));
      library.Children.Add(Button(L.Get("Cancel"), "cancelSignIn", () => signingIn?.Cancel()));
      return;
    }

    // What is happening now comes first; the outcome it replaced sits with
    // the permanent text below, where it does not jump around.
    if (account is not null)
    {
      var sync = App.Sync;
      // Syncing takes precedence over any outcome. Otherwise the last outcome's kind picks the
      // text. Any other kind, or no outcome at all, falls back to the last good sync time in short
      // time format, and then to "", which adds no note.
      var status = sync.IsSyncing
        ? L.Get("Syncing")
        : sync.Last?.Kind switch
        {
          Beldefen.Core.LibrarySync.Kind.Offline => string.Format(L.Get("SyncOffline"), account.Info.Name),
          Beldefen.Core.LibrarySync.Kind.NotSignedIn => string.Format(L.Get("SyncSignedOut"), account.Info.Name),
          Beldefen.Core.LibrarySync.Kind.SomeFailed => L.Get("SyncSomeFailed"),
          Beldefen.Core.LibrarySync.Kind.Failed => string.Format(L.Get("SyncFailed"), account.Info.Name),
          _ when sync.LastGood is { } lastGood => string.Format(L.Get("LastSynced"), lastGood.ToString("t", System.Globalization.CultureInfo.CurrentCulture)),
          _ => "",
        };
      if (status is not "")
        library.Children.Add(Note(status, automationId: "syncStatus"));

      // A provider's reason is the answer to why a sync failed, and it is
      // not something anyone should have to retype.
      if (sync.Last is { Kind: Beldefen.Core.LibrarySync.Kind.Failed, Details: { } details })
        library.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
          Text = details,
          IsTextSelectionEnabled = true,
          TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
          Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
        });

      var actions = new Microsoft.UI.Xaml.Controls.StackPanel
      {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
        Spacing = 8,
      };
      // The returned Task is not awaited. The enabled state is fixed when the button is built and
      // changes only on the next Refresh.
      var syncNow = Button(L.Get("SyncNow"), "syncNow", () => sync.SyncAsync(), "\uE895");
      syncNow.IsEnabled = !sync.IsSyncing;
      actions.Children.Add(syncNow);

      // Only offered after a NotSignedIn outcome. SignInAsync sees the same provider and skips the
      // move.
      if (sync.Last?.Kind == Beldefen.Core.LibrarySync.Kind.NotSignedIn)
        actions.Children.Add(Button(L.Get("SignInAgain"), "signInAgain", () => SignInAsync(account.Provider)));

      // Sign-out is offered in every cloud state, including after a failure, and it confirms
      // before acting.
      actions.Children.Add(Button(
        string.Format(L.Get("SignOutOf"), account.Info.Name),
        "signOut",
        () => SignOutAsync(account)));

      library.Children.Add(actions);

      library.Children.Add(Note(
        string.Format(L.Get("CloudLibraryFooter"), account.Info.Name)));
    }
    else
    {
      // A device library is offered both providers. Each goes through SignInAsync, which moves the
      // library once sign-in succeeds.
      var choices = new Microsoft.UI.Xaml.Controls.StackPanel
      {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
        Spacing = 8,
      };
      choices.Children.Add(Button(L.Get("MoveToOneDrive"), "moveToOneDrive",
        () => SignInAsync(Beldefen.Core.CloudLibrary.Provider.OneDrive), "\uE753"));
      choices.Children.Add(Button(L.Get("MoveToDropbox"), "moveToDropbox",
        () => SignInAsync(Beldefen.Core.CloudLibrary.Provider.Dropbox), "\uE753"));
      library.Children.Add(choices);
      library.Children.Add(Note(L.Get("DeviceLibraryFooter")));
    }
  }

  /// <summary>Sign in to a provider and move the library there.</summary>
  private async System.Threading.Tasks.Task SignInAsync(Beldefen.Core.CloudLibrary.Provider provider)
  {
    // Hides the error from any earlier attempt before starting a new one.
    problem.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

    var account = App.Account(provider);
    // The verifier and state from this call are handed back unchanged to FinishAsync, so both must
    // come from the same Request.
    var (url, verifier, state) = account.Request();
    signingIn = new System.Threading.CancellationTokenSource();
    waitingFor = provider;
    // The fields are set before this Refresh, so the card switches to the waiting state and its
    // Cancel button at once.
    Refresh();

    try
    {
      // Returns the redirect the browser produced. Cancellation through the token ends in the
      // silent OperationCanceledException catch below.
      var redirect = await SignIn.WaitAsync(account.Info, url, signingIn.Token);
      await account.FinishAsync(redirect, verifier, state);

      // Re-signing in keeps the library already there — this screen serves
      // that purpose too, without offering a pointless move to the way it is.
      if (App.Place.Cloud != account.Info.Key)
      {
        // The new place is labelled with the last two path segments of the current root, built by
        // PlaceName.
        App.Place.UseCloud(account.Info.Key, PlaceName(App.Place.Root));
        App.LibraryChanged();
      }
      // Runs in both cases, re-sign-in and move, and is not awaited.
      App.Sync.SyncAsync();
    }
    catch (System.OperationCanceledException) { }
    catch (Beldefen.Core.CloudAccount.CancelledException) { }
    catch (System.TimeoutException)
    {
      Fail(string.Format(L.Get("SignInTimedOut"), account.Info.Name));
    }
    catch (System.Exception e)
    {
      Fail(string.Format(L.Get("SignInFailed"), account.Info.Name, e.Message));
    }
    finally
    {
      // Runs after success, cancellation or failure. It leaves the waiting state and redraws,
      // while any message set by Fail stays visible.
      waitingFor = null;
      signingIn = null;
      Refresh();
    }
  }

  /// <summary>Drop the account and bring it back to a device copy.</summary>
  private async System.Threading.Tasks.Task SignOutAsync(Beldefen.Core.CloudAccount account)
  {
    // The dialog says where the device copy goes and how many uploads are
    // still pending before the account is removed.
    var pending = App.Sync.PendingUploads;
    // Pending uploads are read once, before the dialog opens. A count of zero adds no paragraph.
    var text = string.Format(L.Get("SignOutText"), account.Info.Name, PlaceName(App.Place.DeviceRoot));
    if (pending > 0)
      text += "\n\n" + string.Format(L.Get("SignOutPending"), pending, account.Info.Name);

    var ask = new Microsoft.UI.Xaml.Controls.ContentDialog
    {
      XamlRoot = Content.XamlRoot,
      Title = string.Format(L.Get("SignOutTitle"), account.Info.Name),
      Content = new Microsoft.UI.Xaml.Controls.TextBlock { Text = text, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MaxWidth = 420 },
      PrimaryButtonText = L.Get("SignOut"),
      CloseButtonText = L.Get("Cancel"),
      DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
    };
    // Any result other than the primary button, including closing the dialog, returns with nothing
    // changed. The default button is Close, so pressing Enter also cancels.
    if (await ask.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

    try
    {
      // RecycleBin.Send is passed as a delegate for the sync object to use. Its behaviour is
      // decided there.
      await App.Sync.SignOutAsync(account, Beldefen.Core.RecycleBin.Send);
    }
    catch (System.Exception e)
    {
      Fail(string.Format(L.Get("CouldNotRemoveCopy"), e.Message));
    }
    // Called whether or not the sign-out threw, so the app reloads whatever state the failed
    // removal left behind.
    App.LibraryChanged();
  }

  /// <summary>
  /// Shows the message in the one shared problem note. A later call replaces the earlier text.
  /// </summary>
  private void Fail(string message)
  {
    problem.Text = message;
    problem.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
  }

  /// <summary>
  /// Keeps the parent folder name and the last segment: "C:\a\b\Lib" gives "b\Lib". For "C:\Lib"
  /// the parent's file name is empty, so only "Lib" remains.
  /// </summary>
  private static string PlaceName(string root) =>
    System.IO.Path.Combine(
      System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(root)) ?? "",
      System.IO.Path.GetFileName(root));

  /// <summary>
  /// Wraps content in a padded, rounded border using the theme's card brushes.
  /// </summary>
  private static Microsoft.UI.Xaml.Controls.Border Card(Microsoft.UI.Xaml.UIElement content) =>
    new()
    {
      Child = content,
      Padding = new Microsoft.UI.Xaml.Thickness(16),
      CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
      BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
      Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
      BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
    };

  private static Microsoft.UI.Xaml.Controls.Grid Row(string label, string value, string automationId)
  {
    // The value in the secondary text colour; the label keeps the primary one.
    var row = new Microsoft.UI.Xaml.Controls.Grid();
    row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
    row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
    row.ColumnSpacing = 16;
    row.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = label });

    // The value trims with an ellipsis instead of wrapping and can be selected and copied.
    var figure = new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = value,
      TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
      IsTextSelectionEnabled = true,
      Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
    };
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(figure, automationId);
    row.Children.Add(figure);
    Microsoft.UI.Xaml.Controls.Grid.SetColumn(figure, 1);
    return row;
  }

  /// <summary>
  /// Critical notes start collapsed and use the critical brush; others are visible and
  /// secondary-coloured. The automation id is set only when one is given.
  /// </summary>
  internal static Microsoft.UI.Xaml.Controls.TextBlock Note(
    string text = "", bool critical = false, string? automationId = null)
  {
    var note = new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = text,
      TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
      Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
      Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[
        critical ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush"],
      Visibility = critical ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible,
    };
    if (automationId is not null)
      Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(note, automationId);
    return note;
  }

  internal static Microsoft.UI.Xaml.Controls.Button Button(
    string text, string automationId, System.Action action, string? glyph = null)
  {
    // With a glyph the content becomes an icon followed by the text, so the Name below is set from
    // text to keep an accessible name either way.
    var button = new Microsoft.UI.Xaml.Controls.Button
    {
      Content = glyph is null
        ? text
        : new Microsoft.UI.Xaml.Controls.StackPanel
        {
          Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
          Spacing = 8,
          Children =
          {
            new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = glyph, FontSize = 16 },
            new Microsoft.UI.Xaml.Controls.TextBlock { Text = text },
          },
        },
    };
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, automationId);
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, text);
    // The action is a plain Action, so any Task it returns is discarded. That is why the async
    // handlers report their own errors through Fail.
    button.Click += (_, _) => action();
    return button;
  }
}
