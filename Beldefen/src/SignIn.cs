using System.Diagnostics;
using Beldefen.Core;
using static Beldefen.Core.CloudLibrary;
using static Beldefen.Core.CloudAccount;

namespace Beldefen;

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
