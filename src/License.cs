using System.Runtime.CompilerServices;
using System.Text;
using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>The commercial licence.</summary>
public static class License
{
    internal const string Platform = "dotnet";

    /// <summary>
    /// Loads the native library before any member here calls into it.
    /// </summary>
    static License()
    {
        CaltetoNative.Load();
    }

    /// <summary>
    /// Installs a commercial licence key and returns what the engine made of it. When it could
    /// not be applied, <c>LicenseInfo.Reason</c> says why.
    /// </summary>
    /// <exception cref="CaltetoException">only under <see cref="LicenseMode.Required"/></exception>
    public static LicenseInfo Apply(byte[] token, LicenseMode mode = LicenseMode.FallbackToEvaluation)
    {
        ArgumentNullException.ThrowIfNull(token);
        var info = LicenseInfo.FromJson(CaltetoNative.SetLicense(token, Platform));
        // When no licence is in force, Required mode throws. Otherwise a warning goes to standard
        // error and the info is returned with IsLicensed false.
        if (!info.IsLicensed)
        {
            // Falls back to a generic reason when the engine supplies none.
            var reason = info.Reason ?? "no license is in force";
            if (mode == LicenseMode.Required) throw new CaltetoException("the license was not applied: " + reason);
            Console.Error.WriteLine("calteto: the license was not applied (" + reason + "); running as an evaluation copy");
        }
        return info;
    }

    /// <summary>The same, for a key given as a <b>string</b>.</summary>
    public static LicenseInfo Apply(string token, LicenseMode mode = LicenseMode.FallbackToEvaluation)
    {
        ArgumentNullException.ThrowIfNull(token);
        // The string is encoded as UTF-8 and then takes the same path as a byte key.
        return Apply(Encoding.UTF8.GetBytes(token), mode);
    }

    /// <summary>The same, for a key <b>file</b> read from a stream.</summary>
    public static LicenseInfo Apply(Stream stream, LicenseMode mode = LicenseMode.FallbackToEvaluation)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Reads from the stream's current position to its end. The stream is left open for the
        // caller to dispose.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Apply(buffer.ToArray(), mode);
    }

    /// <summary>What the licence in force entitles, and whether it is in force at all.</summary>
    public static LicenseInfo Status => LicenseInfo.FromJson(CaltetoNative.LicenseStatus());

    /// <summary>Whether a named feature is unlocked.</summary>
    public static bool IsFeatureEnabled(string feature) => CaltetoNative.FeatureAllowed(feature);
}
