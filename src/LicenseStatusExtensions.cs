using System;

namespace Calteto.Sheets;

/// <summary>
/// Built-in ergonomics for <see cref="LicenseStatus"/> — conversion and
/// formatting. Product-specific logic stays in the integrator.
/// </summary>
public static class LicenseStatusExtensions
{
    /// <summary>Parses the native status label (<c>"UNLICENSED"</c>, <c>"LICENSED"</c>,
    /// <c>"EVALUATION"</c>, <c>"EXPIRED"</c>, <c>"GRACE"</c>, <c>"INVALID"</c>) into the
    /// enum; unknown labels read as <see cref="LicenseStatus.Unlicensed"/>.</summary>
    public static LicenseStatus FromLabel(string? label) => label?.Trim().ToUpperInvariant() switch
    {
        "UNLICENSED" => LicenseStatus.Unlicensed,
        "EXPIRED" => LicenseStatus.Expired,
        "INVALID" or "EVALUATION" => LicenseStatus.Invalid,
        "LICENSED" => LicenseStatus.Licensed,
        "GRACE" => LicenseStatus.Grace,
        _ => LicenseStatus.Unlicensed,
    };
}
