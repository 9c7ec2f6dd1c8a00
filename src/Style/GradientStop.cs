namespace Calteto.Sheets.Style;

/// <summary>One colour along a gradient track.</summary>
/// <param name="Position">Position along the gradient, <c>0</c> to <c>1</c>.</param>
/// <param name="Color">Colour at that position.</param>
public sealed record GradientStop(double Position, Color Color);
