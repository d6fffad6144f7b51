using System;
using System.Globalization;
using Beldefen.Core;

namespace Beldefen;

/// <summary>
/// The user was asked to confirm and did not.
/// </summary>
internal sealed class NotConfirmedException : Exception
{
    public NotConfirmedException() : base("Windows Hello did not confirm the user") { }
}

/// <summary>
/// Turns a failure while signing into the words the dialog shows.
/// </summary>
internal static class Errors
{
    /// <summary>The text and, where a retry makes sense, whether to offer one.</summary>
    public static (string Message, bool Retry) ForSigning(Exception error, DateTimeOffset notAfter)
    {
        // Checked first, since it is not a CoreException and would otherwise fall to the generic
        // retry.
        if (error is NotConfirmedException)
            return (L.Get("NotConfirmed"), Retry: false);

        // Any other exception gets the generic text with a retry.
        if (error is not CoreException core)
            return (L.Get("ErrorOther"), Retry: true);
        // Among core failures, only TimestampRefused, NotAPdf and unlisted values offer a
        // retry.
        return core.Failure switch
        {
            CoreFailure.EncryptedDocument => (L.Get("ErrorEncrypted"), Retry: false),
            CoreFailure.NoChangesAllowed => (L.Get("ErrorNoChangesAllowed"), Retry: false),
            CoreFailure.NoPages => (L.Get("ErrorNoPages"), Retry: false),
            CoreFailure.CertificateExpired => (string.Format(L.Get("ErrorExpired"),
                notAfter.ToLocalTime().ToString("D", CultureInfo.CurrentCulture)), Retry: false),
            CoreFailure.NotForDocumentSigning => (L.Get("ErrorNotForDocuments"), Retry: false),
            CoreFailure.FieldAlreadySigned => (L.Get("ErrorFieldSigned"), Retry: false),
            CoreFailure.CertificateRevoked => (L.Get("ErrorRevoked"), Retry: false),
            CoreFailure.Cancelled => (L.Get("ErrorCancelled"), Retry: false),
            CoreFailure.KeyDenied => (L.Get("ErrorKeyDenied"), Retry: false),
            CoreFailure.NoPrivateKey => (L.Get("ErrorNoPrivateKey"), Retry: false),
            CoreFailure.Network => (L.Get("ErrorNetwork"), Retry: false),
            CoreFailure.TimestampRefused => (L.Get("ErrorTimestamp"), Retry: true),
            CoreFailure.NotAPdf => (L.Get("ErrorNotAPdf"), Retry: true),
            _ => (L.Get("ErrorOther"), Retry: true),
        };
    }
}
