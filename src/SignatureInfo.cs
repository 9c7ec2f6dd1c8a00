namespace Calteto.Sheets;

/// <summary>Verification status of a digital signature.</summary>
public enum SignatureStatus
{
    /// <summary>The signature is cryptographically valid.</summary>
    Valid,

    /// <summary>The signature is present but does not verify.</summary>
    Invalid,

    /// <summary>The signature uses an algorithm the library cannot verify.</summary>
    Unsupported,
}

/// <summary>Metadata exposed after inspecting a worksheet-style digital signature.</summary>
/// <param name="SignerName">The signer's distinguished name.</param>
/// <param name="Algorithm">The signature algorithm identifier.</param>
/// <param name="SignedAt">When the signature was produced, as reported by the package.</param>
/// <param name="Status">The verification outcome.</param>
/// <param name="Detail">A human-readable explanation of the status.</param>
public sealed record SignatureInfo(
    string SignerName,
    string Algorithm,
    string SignedAt,
    SignatureStatus Status,
    string Detail);

/// <summary>Name tokens for <see cref="SignatureStatus"/>.</summary>
internal static class SignatureStatusExtensions
{
    /// <summary>
    /// Names are matched case-sensitively in upper case. The null arm must precede the discard arm,
    /// so null gets ArgumentNullException while any other unknown name gets ArgumentException.
    /// </summary>
    internal static SignatureStatus FromName(string name) => name switch
    {
        "VALID" => SignatureStatus.Valid,
        "INVALID" => SignatureStatus.Invalid,
        "UNSUPPORTED" => SignatureStatus.Unsupported,
        null => throw new ArgumentNullException(nameof(name), "Name is null"),
        _ => throw new ArgumentException("No enum constant SignatureInfo.Status." + name),
    };
}
