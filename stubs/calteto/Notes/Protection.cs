// A stand-in for the native calteto engine: sheet, range, workbook and write protection. Passwords are kept
// only as a salted PBKDF2 hash and checked against it.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

/// <summary>Salted password hashes: "salt:hash" in base64, PBKDF2-SHA256.</summary>
public static class PasswordHash
{
    private static byte[] Derive(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 20_000, HashAlgorithmName.SHA256, 32);

    /// <summary>The hash of a password; null for no password (null or empty).</summary>
    public static string? Make(string? password)
    {
        if (string.IsNullOrEmpty(password)) return null;
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Derive(password, salt));
    }

    /// <summary>Whether a hash is recorded and the candidate gives it.</summary>
    public static bool Matches(string? stored, string? candidate)
    {
        if (stored is null || candidate is null) return false;
        var parts = stored.Split(':');
        return CryptographicOperations.FixedTimeEquals(Derive(candidate, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
    }
}

public sealed class SheetProtectionState
{
    /// <summary>The permission flags as given (SheetProtection JSON).</summary>
    public JsonNode? Options { get; set; }
    public string? PasswordHash { get; set; }
}

public sealed class ProtectedRangeEntry
{
    public string Name { get; set; } = "";
    public string Sqref { get; set; } = "";
    public string? PasswordHash { get; set; }
}

public sealed class WriteProtectionState
{
    public string? PasswordHash { get; set; }
    public string? UserName { get; set; }
    public bool ReadOnlyRecommended { get; set; }
}

public sealed partial class Sheet
{
    /// <summary>Null when the sheet is not protected.</summary>
    public SheetProtectionState? Protection { get; set; }
    public List<ProtectedRangeEntry> ProtectedRanges { get; set; } = [];
}

public sealed partial class Book
{
    public bool LockStructure { get; set; }
    public bool LockWindows { get; set; }
    public string? WorkbookPasswordHash { get; set; }
    public WriteProtectionState? WriteProtection { get; set; }
}

public static unsafe class ProtectionExports
{
    private const string DefaultOptions = """{"selectLockedCells":true,"selectUnlockedCells":true}""";

    [UnmanagedCallersOnly(EntryPoint = "calteto_protect_sheet")]
    public static int ProtectSheet(long handle, int sheet)
        => Abi.Run(handle, sheet, (_, s) => s.Protection = new SheetProtectionState { Options = JsonNode.Parse(DefaultOptions) });

    [UnmanagedCallersOnly(EntryPoint = "calteto_protect_sheet_options")]
    public static int ProtectSheetOptions(long handle, int sheet, byte* password, nuint passwordLen, byte* options, nuint optionsLen)
        => Abi.Run(handle, sheet, (_, s) => s.Protection = new SheetProtectionState
        {
            Options = Abi.InJson(options, optionsLen) ?? JsonNode.Parse(DefaultOptions),
            PasswordHash = PasswordHash.Make(Abi.InStr(password, passwordLen)),
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_sheet_protected")]
    public static int IsSheetProtected(long handle, int sheet, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.Protection is not null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_protection")]
    public static int SheetProtection(long handle, int sheet, CaltetoBuf* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutJson(result, s.Protection?.Options));

    [UnmanagedCallersOnly(EntryPoint = "calteto_sheet_protection_has_password")]
    public static int SheetProtectionHasPassword(long handle, int sheet, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.Protection?.PasswordHash is not null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_unprotect_sheet")]
    public static int UnprotectSheet(long handle, int sheet) => Abi.Run(handle, sheet, (_, s) => s.Protection = null);

    /// <summary>1 when protection is off afterwards; a wrong password keeps it and answers 0.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_unprotect_sheet_verify")]
    public static int UnprotectSheetVerify(long handle, int sheet, byte* password, nuint passwordLen, byte* result) => Abi.Run(handle, sheet, (_, s) =>
    {
        var off = s.Protection?.PasswordHash is not { } hash || PasswordHash.Matches(hash, Abi.InStr(password, passwordLen));
        if (off) s.Protection = null;
        Abi.OutFlag(result, off);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_verify_sheet_protection_password")]
    public static int VerifySheetProtectionPassword(long handle, int sheet, byte* password, nuint passwordLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, PasswordHash.Matches(s.Protection?.PasswordHash, Abi.InStr(password, passwordLen))));

    private static bool IsSqref(string sqref)
    {
        try { Ref.CheckSqref(sqref); return true; }
        catch (Fail) { return false; }
    }

    /// <summary>0 for an empty or duplicate name or a selection that does not parse.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_add_protected_range")]
    public static int AddProtectedRange(long handle, int sheet, byte* name, nuint nameLen, byte* sqref, nuint sqrefLen, byte* password, nuint passwordLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) =>
        {
            var entry = new ProtectedRangeEntry { Name = Abi.InStr(name, nameLen) ?? "", Sqref = Abi.InStr(sqref, sqrefLen) ?? "" };
            var ok = entry.Name.Length > 0 && s.ProtectedRanges.All(r => r.Name != entry.Name) && IsSqref(entry.Sqref);
            if (ok)
            {
                entry.PasswordHash = PasswordHash.Make(Abi.InStr(password, passwordLen));
                s.ProtectedRanges.Add(entry);
            }
            Abi.OutFlag(result, ok);
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_protected_range")]
    public static int RemoveProtectedRange(long handle, int sheet, byte* name, nuint nameLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, s.ProtectedRanges.RemoveAll(r => r.Name == Abi.InStr(name, nameLen)) > 0));

    [UnmanagedCallersOnly(EntryPoint = "calteto_protected_ranges")]
    public static int ProtectedRanges(long handle, int sheet, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) =>
        Abi.OutJson(result, new JsonArray(s.ProtectedRanges.Select(r => (JsonNode)new JsonObject
        {
            ["name"] = r.Name, ["sqref"] = r.Sqref, ["hasPassword"] = r.PasswordHash is not null,
        }).ToArray())));

    [UnmanagedCallersOnly(EntryPoint = "calteto_verify_protected_range_password")]
    public static int VerifyProtectedRangePassword(long handle, int sheet, byte* name, nuint nameLen, byte* password, nuint passwordLen, byte* result)
        => Abi.Run(handle, sheet, (_, s) => Abi.OutFlag(result, PasswordHash.Matches(
            s.ProtectedRanges.Find(r => r.Name == Abi.InStr(name, nameLen))?.PasswordHash, Abi.InStr(password, passwordLen))));

    [UnmanagedCallersOnly(EntryPoint = "calteto_protect_workbook")]
    public static int ProtectWorkbook(long handle, byte* password, nuint passwordLen, byte lockStructure, byte lockWindows) => Abi.Run(handle, book =>
    {
        (book.LockStructure, book.LockWindows) = (lockStructure != 0, lockWindows != 0);
        book.WorkbookPasswordHash = PasswordHash.Make(Abi.InStr(password, passwordLen));
    });

    /// <summary>Flags without a password: any recorded password goes.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_workbook_protection")]
    public static int SetWorkbookProtection(long handle, byte lockStructure, byte lockWindows) => Abi.Run(handle, book =>
        (book.LockStructure, book.LockWindows, book.WorkbookPasswordHash) = (lockStructure != 0, lockWindows != 0, null));

    [UnmanagedCallersOnly(EntryPoint = "calteto_unprotect_workbook")]
    public static int UnprotectWorkbook(long handle, byte* password, nuint passwordLen, byte* result) => Abi.Run(handle, book =>
    {
        var ok = book.WorkbookPasswordHash is null || PasswordHash.Matches(book.WorkbookPasswordHash, Abi.InStr(password, passwordLen));
        if (ok) (book.LockStructure, book.LockWindows, book.WorkbookPasswordHash) = (false, false, null);
        Abi.OutFlag(result, ok);
    });

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_workbook_structure_locked")]
    public static int IsWorkbookStructureLocked(long handle, byte* result) => Abi.Run(handle, book => Abi.OutFlag(result, book.LockStructure));

    [UnmanagedCallersOnly(EntryPoint = "calteto_is_workbook_windows_locked")]
    public static int IsWorkbookWindowsLocked(long handle, byte* result) => Abi.Run(handle, book => Abi.OutFlag(result, book.LockWindows));

    /// <summary>(NULL, NULL, 0) removes write protection.</summary>
    [UnmanagedCallersOnly(EntryPoint = "calteto_set_write_protection")]
    public static int SetWriteProtection(long handle, byte* password, nuint passwordLen, byte* userName, nuint userNameLen, byte readOnlyRecommended)
        => Abi.Run(handle, book => book.WriteProtection = password == null && userName == null && readOnlyRecommended == 0 ? null : new WriteProtectionState
        {
            PasswordHash = PasswordHash.Make(Abi.InStr(password, passwordLen)),
            UserName = Abi.InStr(userName, userNameLen),
            ReadOnlyRecommended = readOnlyRecommended != 0,
        });

    [UnmanagedCallersOnly(EntryPoint = "calteto_write_protection")]
    public static int WriteProtection(long handle, CaltetoBuf* result) => Abi.Run(handle, book =>
        Abi.OutJson(result, book.WriteProtection is not { } w ? null : new JsonObject
        {
            ["readOnlyRecommended"] = w.ReadOnlyRecommended, ["userName"] = w.UserName ?? "", ["hasPassword"] = w.PasswordHash is not null,
        }));

    [UnmanagedCallersOnly(EntryPoint = "calteto_verify_write_password")]
    public static int VerifyWritePassword(long handle, byte* password, nuint passwordLen, byte* result)
        => Abi.Run(handle, book => Abi.OutFlag(result, PasswordHash.Matches(book.WriteProtection?.PasswordHash, Abi.InStr(password, passwordLen))));
}
