// A stand-in for the native calteto engine: core ABI exports (version, buffers, last error, licence).
// The stand-in never has a licence in force.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

public static unsafe class CoreExports
{
    [UnmanagedCallersOnly(EntryPoint = "calteto_abi_version")]
    public static ulong AbiVersion() => 14909047774866787416UL;

    [UnmanagedCallersOnly(EntryPoint = "calteto_version")]
    public static int Version(CaltetoBuf* result) => Abi.Run(() => Abi.OutStr(result, "0.0.0-standin"));

    [UnmanagedCallersOnly(EntryPoint = "calteto_buf_free")]
    public static void BufFree(CaltetoBuf buf)
    {
        if (buf.Ptr != null) NativeMemory.Free(buf.Ptr);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_last_error_message")]
    public static int LastErrorMessage(CaltetoBuf* result)
    {
        Abi.OutStr(result, Abi.LastError);
        return 0;
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_license_status")]
    public static int LicenseStatus(CaltetoBuf* result)
        => Abi.Run(() => Abi.OutJson(result, new JsonObject { ["state"] = "UNLICENSED", ["features"] = new JsonArray() }));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_license")]
    public static int SetLicense(byte* token, nuint tokenLen, byte* platform, nuint platformLen, CaltetoBuf* result)
        => Abi.Run(() => Abi.OutJson(result, new JsonObject
        {
            ["state"] = "INVALID",
            ["reason"] = "the calteto stand-in engine has no licence server; no licence can be put in force",
            ["features"] = new JsonArray(),
        }));

    [UnmanagedCallersOnly(EntryPoint = "calteto_feature_allowed")]
    public static int FeatureAllowed(byte* feature, nuint featureLen, byte* result) => Abi.Run(() => Abi.OutFlag(result, false));

    [UnmanagedCallersOnly(EntryPoint = "calteto_set_enforce_query")]
    public static int SetEnforceQuery(delegate* unmanaged[Cdecl]<byte> query) => Abi.Run(() => Abi.EnforceQuery = query);
}
