using Calteto.Sheets.Style;

namespace Calteto.Sheets.Content;

/// <summary>One point on a colour scale: where the interpolation stands, and the colour there.</summary>
public sealed record ColorScalePoint(ConditionalThreshold Threshold, Color Color);
