namespace Calteto.Sheets.Content;

/// <summary>A range that may be edited on a protected sheet; a password, if any, is never shown.</summary>
public sealed record ProtectedRange(string Name, string Sqref, bool HasPassword);
