// A stand-in for the native calteto engine: data validation rules and conditional formats of a sheet.
// Each rule keeps its JSON as the library gave it (without extraRanges) and the ranges it covers as
// plain [r1, c1, r2, c2] bounds, anchor first, so structural moves (insert/delete) can shift them.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Calteto.Engine;

/// <summary>A validation rule or conditional format over one or more ranges.</summary>
public sealed class RangeRule
{
    /// <summary>The covered ranges, each [r1, c1, r2, c2]; the first is the anchor.</summary>
    public List<int[]> Ranges { get; set; } = [];

    /// <summary>The rule JSON as given, without "extraRanges".</summary>
    public JsonObject Rule { get; set; } = new();
}

public sealed partial class Sheet
{
    public List<RangeRule> Validations { get; set; } = [];
    public List<RangeRule> ConditionalFormats { get; set; } = [];
}

public static unsafe class RuleExports
{
    private static int[] Bounds(int r1, int c1, int r2, int c2) =>
        r1 < 0 || c1 < 0 || r2 < r1 || c2 < c1 || r2 > 1048575 || c2 > 16383
            ? throw Fail.Api($"bad range rows {r1}-{r2}, columns {c1}-{c2}") : [r1, c1, r2, c2];

    private static void Add(List<RangeRule> rules, int r1, int c1, int r2, int c2, byte* json, nuint jsonLen)
    {
        var rule = Abi.InJson(json, jsonLen) as JsonObject ?? throw Fail.Api("a rule needs a JSON object");
        List<int[]> ranges = [Bounds(r1, c1, r2, c2)];
        if (rule["extraRanges"] is JsonArray extra)
            foreach (var node in extra)
            {
                var b = node is JsonArray { Count: 4 } a ? a.Select(n => n!.GetValue<int>()).ToArray() : throw Fail.Api("an extra range is [r1, c1, r2, c2]");
                ranges.Add(Bounds(b[0], b[1], b[2], b[3]));
            }
        rule.Remove("extraRanges");
        rules.Add(new RangeRule { Ranges = ranges, Rule = rule });
    }

    /// <summary>The stored rule plus r1, c1, r2, c2 of its anchor and "ranges" (all of them); NULL for a bad index.</summary>
    private static void At(List<RangeRule> rules, int index, CaltetoBuf* result)
    {
        if (index < 0 || index >= rules.Count) { Abi.OutNull(result); return; }
        var rule = rules[index];
        var json = rule.Rule.DeepClone().AsObject();
        int[] anchor = rule.Ranges[0];
        (json["r1"], json["c1"], json["r2"], json["c2"]) = (anchor[0], anchor[1], anchor[2], anchor[3]);
        json["ranges"] = new JsonArray([.. rule.Ranges.Select(r => (JsonNode)new JsonArray([.. r.Select(n => (JsonNode)n)]))]);
        Abi.OutJson(result, json);
    }

    private static void Remove(List<RangeRule> rules, int index, byte* result)
    {
        bool known = index >= 0 && index < rules.Count;
        if (known) rules.RemoveAt(index);
        Abi.OutFlag(result, known);
    }

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_validation")]
    public static int AddValidation(long handle, int sheet, int r1, int c1, int r2, int c2, byte* json, nuint jsonLen)
        => Abi.Run(handle, sheet, (_, s) => Add(s.Validations, r1, c1, r2, c2, json, jsonLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_validation_count")]
    public static int ValidationCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.Validations.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_validation_at")]
    public static int ValidationAt(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => At(s.Validations, index, result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_validation")]
    public static int RemoveValidation(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) => Remove(s.Validations, index, result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_validations")]
    public static int ClearValidations(long handle, int sheet) => Abi.Run(handle, sheet, (_, s) => s.Validations.Clear());

    [UnmanagedCallersOnly(EntryPoint = "calteto_add_conditional_format")]
    public static int AddConditionalFormat(long handle, int sheet, int r1, int c1, int r2, int c2, byte* json, nuint jsonLen)
        => Abi.Run(handle, sheet, (_, s) => Add(s.ConditionalFormats, r1, c1, r2, c2, json, jsonLen));

    [UnmanagedCallersOnly(EntryPoint = "calteto_cf_count")]
    public static int CfCount(long handle, int sheet, int* result) => Abi.Run(handle, sheet, (_, s) => *result = s.ConditionalFormats.Count);

    [UnmanagedCallersOnly(EntryPoint = "calteto_cf_at")]
    public static int CfAt(long handle, int sheet, int index, CaltetoBuf* result) => Abi.Run(handle, sheet, (_, s) => At(s.ConditionalFormats, index, result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_remove_conditional_format")]
    public static int RemoveConditionalFormat(long handle, int sheet, int index, byte* result) => Abi.Run(handle, sheet, (_, s) => Remove(s.ConditionalFormats, index, result));

    [UnmanagedCallersOnly(EntryPoint = "calteto_clear_conditional_formats")]
    public static int ClearConditionalFormats(long handle, int sheet) => Abi.Run(handle, sheet, (_, s) => s.ConditionalFormats.Clear());
}
