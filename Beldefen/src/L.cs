/*
 * Looks up the app's display strings through a ResourceLoader and builds the keys for verdicts,
 * reasons, notes and banners by joining a fixed prefix to an enum name or a chosen suffix.
 */
using Beldefen.Core;
using Microsoft.Windows.ApplicationModel.Resources;

namespace Beldefen;

/// <summary>The app's own strings, looked up by the language Windows asked for.</summary>
internal static class L
{
    private static readonly ResourceLoader Loader = new();

    public static string Get(string key)
    {
        string? text = Loader.GetString(key);
        // A missing or empty resource gives back the key itself, so an untranslated string shows
        // its key rather than a blank.
        return text is { Length: > 0 } ? text : key;
    }

    /// <summary>Picks the One, Few or Other form of a message for a count.</summary>
    public static string Count(string key, int count) =>
        string.Format(Get(key + (count == 1 ? "One" : count is >= 2 and <= 4 ? "Few" : "Other")), count);

    /// <summary>
    /// Valid and Unknown have their own keys; every other verdict falls to StatusInvalid.
    /// </summary>
    public static string Title(SignatureSummary.Verdict verdict) =>
        Get(verdict == SignatureSummary.Verdict.Valid ? "StatusValid"
            : verdict == SignatureSummary.Verdict.Unknown ? "StatusUnknown"
            : "StatusInvalid");

    /// <summary>
    /// The key is "Why" plus the enum member's name, so each member needs a matching resource or
    /// its key shows.
    /// </summary>
    public static string Text(SignatureSummary.Why why) =>
        Get("Why" + why);

    public static string Text(SignatureSummary.Note note) =>
        Get("Note" + note);

    /// <summary>
    /// The banner follows the verdict SignatureSummary.Worst gives for the whole collection; an
    /// all-valid set picks BannerValidOne for exactly one summary and BannerValidAll otherwise.
    /// </summary>
    public static string Banner(IReadOnlyCollection<SignatureSummary> summaries) =>
        Get(SignatureSummary.Worst(summaries) switch
        {
            SignatureSummary.Verdict.Valid => summaries.Count == 1 ? "BannerValidOne" : "BannerValidAll",
            SignatureSummary.Verdict.Unknown => "BannerUnknown",
            _ => "BannerInvalid"
        });
}
