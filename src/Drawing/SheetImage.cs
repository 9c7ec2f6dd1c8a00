namespace Calteto.Sheets.Drawing;

/// <summary>
/// An image's picture and its format. Two images are equal when their formats match and their
/// bytes are the same, byte for byte.
/// </summary>
/// <param name="Data"><c>Data</c>.</param>
/// <param name="Format"><c>Format</c>.</param>
public sealed record SheetImage(byte[] Data, PictureFormat Format)
{
    /// <summary>The encoded picture bytes.</summary>
    public byte[] Data { get; init; } = Data;

    /// <summary>Compares the format and the picture bytes.</summary>
    /// <param name="other">The image to compare with.</param>
    public bool Equals(SheetImage? other) =>
        other is not null && Format == other.Format && Data.AsSpan().SequenceEqual(other.Data);

    /// <summary>A hash of the format and the picture bytes.</summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Format);
        // Adds the bytes' contents rather than the array reference, so two images that Equals
        // calls equal, such as separate copies of one picture, also get equal hashes.
        hash.AddBytes(Data);
        return hash.ToHashCode();
    }
}
