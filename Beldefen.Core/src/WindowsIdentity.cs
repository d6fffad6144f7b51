namespace Beldefen.Core;

/// <summary>
/// One certificate from the Windows certificate store, with enough metadata
/// to show in a picker and to pick the certificate again later.
/// </summary>
public sealed record WindowsIdentity(
    string Thumbprint,
    string Name,
    string Issuer,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool Valid,
    bool Qualified,
    bool KeyOnQSCD,
    bool ForDocumentSigning);
