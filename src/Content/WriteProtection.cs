using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>
/// The recommendation recorded in a workbook, which a reader may honour or ignore.
/// </summary>
public sealed record WriteProtection(bool ReadOnlyRecommended, string UserName, bool HasPassword);
