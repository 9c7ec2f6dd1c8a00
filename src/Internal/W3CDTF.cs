/*
 * Reads and writes document-metadata timestamps with the invariant culture.
 */
using System.Globalization;

namespace Calteto.Sheets.Internal;

/// <summary>The document-metadata timestamp form.</summary>
internal static class W3cdtf
{
    internal static DateTimeOffset? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Offset-less text counts as UTC; blank or unparsable text gives null.
        return DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d)
            ? d
            : null;
    }

    /// <summary>
    /// Output is always UTC with a Z suffix; fractional seconds are dropped.
    /// </summary>
    internal static string? Format(DateTimeOffset? value) =>
        value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
