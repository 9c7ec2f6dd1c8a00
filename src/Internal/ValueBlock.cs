namespace Calteto.Sheets.Internal;

/// <summary>Packed <c>(tag, num, str)</c> detail beside the dense row-major <c>int</c> kinds.
/// Invariants: <c>Tags[i] = 0 =&gt; Nums[i] = 0.0 and Strs[i] = ""</c> (empty);
/// <c>Tags[i] = 1 =&gt; Nums[i]</c> is a finite boolean and <c>Strs[i] = ""</c>;
/// <c>Tags[i] = 2 =&gt; Nums[i]</c> is the finite worksheet number and <c>Strs[i] = ""</c>
/// (normalized Excel display); <c>Tags[i] = 3 =&gt; Nums[i] = 0.0</c> and
/// <c>Strs[i]</c> is the local error label; <c>Tags[i] = 4 =&gt; Nums[i] = 0.0</c> and
/// <c>Strs[i]</c> is the synthetic UTF-16 text.</summary>
internal sealed record ValueBlock(byte[] Tags, double[] Nums, string[] Strs);
