using Windows.Security.Credentials.UI;
using WinRT.Interop;

namespace Beldefen;

// Windows Hello is only the Windows presence check.
internal static class Hello
{
    // Says whether this PC can check presence: false when there is no device,
    // it is not set up for the user, or policy turns it off.
    public static async Task<bool> CanConfirmAsync()
    {
        // Any other state, such as a busy device, still counts as able to confirm.
        var availability = await UserConsentVerifier.CheckAvailabilityAsync();
        return availability is not (UserConsentVerifierAvailability.DeviceNotPresent
            or UserConsentVerifierAvailability.NotConfiguredForUser
            or UserConsentVerifierAvailability.DisabledByPolicy);
    }

    // The presence check. Skipped when the PC cannot check presence; otherwise
    // anything but a verified result fails.
    public static async Task ConfirmAsync(nint window)
    {
        // With no usable device the check passes without a prompt.
        if (!await CanConfirmAsync()) return;
        try
        {
            // A cancelled prompt, a failed one, or an exception from the call all surface as
            // NotConfirmedException.
            if (await UserConsentVerifierInterop.RequestVerificationForWindowAsync(
                    window, L.Get("HelloReason")) != UserConsentVerificationResult.Verified)
                throw new NotConfirmedException();
        }
        catch (Exception) { throw new NotConfirmedException(); }
    }

    // The demo confirms nothing.
    public static bool Confirms(bool isDemo) => !isDemo;
}
