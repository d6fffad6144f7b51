namespace Beldefen.Core;

/// <summary>A failure reported by the core library.</summary>
public enum CoreFailure
{
    /// <summary>Something went wrong that has no name of its own here.</summary>
    Failed = 1,

    /// <summary>The document is encrypted.</summary>
    EncryptedDocument,

    /// <summary>The document allows no changes.</summary>
    NoChangesAllowed,

    /// <summary>The document has no pages.</summary>
    NoPages,

    /// <summary>The certificate has expired.</summary>
    CertificateExpired,

    /// <summary>The certificate is not meant for signing documents.</summary>
    NotForDocumentSigning,

    /// <summary>The field is already signed.</summary>
    FieldAlreadySigned,

    /// <summary>The certificate is revoked.</summary>
    CertificateRevoked,

    /// <summary>The operation was cancelled.</summary>
    Cancelled,

    /// <summary>Use of the key was denied.</summary>
    KeyDenied,

    /// <summary>The certificate has no private key to sign with.</summary>
    NoPrivateKey,

    /// <summary>The call needs a user.</summary>
    NeedsUser,

    /// <summary>The network could not be reached.</summary>
    Network,

    /// <summary>The timestamp server refused.</summary>
    TimestampRefused,

    /// <summary>The document is not a PDF.</summary>
    NotAPdf,

    /// <summary>No account is signed in.</summary>
    NotSignedIn,

    /// <summary>The signature has no ink in it.</summary>
    NoInk
}
