using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>
/// The licence state as reported by the native module, parsed from its JSON
/// description.
/// </summary>
/// <param name="State">Validity of the licence.</param>
/// <param name="Edition">Licensed edition, for instance Professional.</param>
/// <param name="Licensee">The party the licence is issued to.</param>
/// <param name="ExpiresAt">Absolute expiry instant; absent for a licence without one.</param>
/// <param name="Reason">Diagnostic reason; present when the licence is not usable.</param>
public sealed record LicenseInfo(
    LicenseStatus State,
    string? Edition,
    string? Licensee,
    IReadOnlyList<string> Features,
    DateTimeOffset? ExpiresAt,
    string? Reason = null)
{
    /// <summary>
    /// Captures the Features constructor argument into the field. The Features property below hides
    /// the parameter, so reads return this wrapper. A null list throws at construction.
    /// </summary>
    private readonly ValueList<string> _features = ValueList<string>.FromNonNull(
        Features ?? throw new ArgumentNullException(nameof(Features)), nameof(Features));

    /// <summary>Capabilities the licence grants.</summary>
    public IReadOnlyList<string> Features { get => _features; init => _features = ValueList<string>.FromNonNull(value ?? throw new ArgumentNullException(nameof(value)), nameof(value)); }

    /// <summary>Whether a given capability is present. <c>*</c> opens everything.</summary>
    public bool HasFeature(string feature) => Features.Contains("*") || Features.Contains(feature);

    /// <summary>
    /// <c>true</c> for <c>Licensed</c> and <c>Grace</c>, the two states in which
    /// the licence is usable.
    /// </summary>
    public bool IsLicensed => State is LicenseStatus.Licensed or LicenseStatus.Grace;

    /// <summary>Product the licence belongs to; pins a licence to one SDK.</summary>
    public string? Product { get; init; }

    /// <summary>Target platform or architecture, e.g. <c>linux-x64</c>; pins a licence to one build target.</summary>
    public string? Platform { get; init; }

    /// <summary>Licence type, <c>full</c> or <c>runtime</c>.</summary>
    public string? LicenseType { get; init; }

    /// <summary>10-digit decimal count code, or <c>U</c> for an unlimited (site) licence.</summary>
    public string? LicenseCount { get; init; }

    /// <summary>License issuance / subscription reference number.</summary>
    public string? CustomerId { get; init; }

    /// <summary>Certificate (Lizenzurkunde) number.</summary>
    public string? CertificateNo { get; init; }

    /// <summary>Key-usage path: <c>COMM</c>, <c>PRIV</c>, <c>EDUC</c> or <c>GOVT</c>.</summary>
    public string? KeyUsage { get; init; }

    /// <summary>The licence record's unique identifier.</summary>
    public string? LicenseId { get; init; }

    /// <summary>Instant the configured maintenance runs out; absent for a licence without one.</summary>
    public DateTimeOffset? MaintenanceUntil { get; init; }

    /// <summary>Valid-from instant; absent when the licence carries no start.</summary>
    public DateTimeOffset? ValidFrom { get; init; }

    /// <summary>
    /// <c>true</c> for a usable licence that is valid without an absolute expiry.
    /// </summary>
    public bool IsPerpetual => IsLicensed && ExpiresAt is null;

    /// <summary>Value equality over all fields, comparing the features element by element.</summary>
    public bool Equals(LicenseInfo? other) =>
        other is not null
        && State == other.State
        && Edition == other.Edition
        && Licensee == other.Licensee
        && ExpiresAt == other.ExpiresAt
        && Reason == other.Reason
        && Product == other.Product
        && Platform == other.Platform
        && LicenseType == other.LicenseType
        && LicenseCount == other.LicenseCount
        && CustomerId == other.CustomerId
        && CertificateNo == other.CertificateNo
        && KeyUsage == other.KeyUsage
        && LicenseId == other.LicenseId
        && ValidFrom == other.ValidFrom
        && MaintenanceUntil == other.MaintenanceUntil
        && Features.SequenceEqual(other.Features);

    /// <inheritdoc />
    public override int GetHashCode() => (State, Edition, Licensee, ExpiresAt, LicenseId, Features.Count).GetHashCode();

    /// <summary>Parses the SDK's licence-state JSON (<c>state</c>, <c>edition</c>, <c>licensee</c>, <c>expiresAt</c>, <c>reason</c>, <c>features</c>).</summary>
    internal static LicenseInfo FromJson(string json)
    {
        // The document is disposed on return. S and E read root only inside the object-creation
        // expression, which runs before disposal. Malformed JSON throws JsonException.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var features = new List<string>();
        // A missing or non-array "features" gives an empty list. Non-string elements are dropped,
        // so ["a", 1, null] reads as ["a"].
        if (root.TryGetProperty("features", out var fe) && fe.ValueKind == JsonValueKind.Array)
            features.AddRange(fe.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
        // A missing or blank "state" reaches FromLabel as null and reads as Unlicensed.
        return new LicenseInfo(
            LicenseStatusExtensions.FromLabel(S("state")),
            S("edition"),
            S("licensee"),
            features,
            E("expiresAt"),
            S("reason"))
        {
            // The optional fields are set through init accessors after the positional constructor
            // has run.
            Product = S("product"),
            Platform = S("platform"),
            LicenseType = S("licenseType"),
            LicenseCount = S("licenseCount"),
            CustomerId = S("customerId"),
            CertificateNo = S("certificateNo"),
            KeyUsage = S("keyUsage"),
            LicenseId = S("licenseId"),
            ValidFrom = E("validFrom"),
            MaintenanceUntil = E("maintenanceUntil"),
        };

        // Non-string, empty or whitespace-only values read as absent, e.g. "  " becomes null. Any
        // other string is returned untrimmed.
        string? S(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;
        // Values are Unix seconds. Integers are taken exactly, and fractions are truncated toward
        // zero, so 90.7 becomes 90. Strings read as absent. Seconds outside DateTimeOffset's range
        // make FromUnixTimeSeconds throw.
        DateTimeOffset? E(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(v.TryGetInt64(out var epoch) ? epoch : (long)v.GetDouble()) : null;
    }
}
