namespace Beldefen.Core;

/// <summary>
/// All of the optional settings a caller can pass when applying a stamp.
/// The only required field is <see cref="SignerName"/>.
/// </summary>
public sealed record StampOptions
{
    /// <summary>Name shown next to the signature, e.g. "Jane Doe".</summary>
    public required string SignerName { get; init; }

    /// <summary>Time shown next to the signature.</summary>
    public DateTimeOffset? Date { get; init; }

    /// <summary>Optional reason line, e.g. "Approved".</summary>
    public string? Reason { get; init; }

    /// <summary>Optional location line.</summary>
    public string? Location { get; init; }

    /// <summary>Date/time language.</summary>
    public string? Language { get; init; }

    /// <summary>Time zone id shown in the stamp.</summary>
    public string? TimeZone { get; init; }

    /// <summary>Width of the stamp box in PDF points.</summary>
    public double? Width { get; init; }

    /// <summary>Height of the stamp box in PDF points.</summary>
    public double? Height { get; init; }

    /// <summary>Draw a "DEMO" watermark over the stamp preview.</summary>
    public bool? Demo { get; init; }
}
