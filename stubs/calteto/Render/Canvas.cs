// A stand-in for the native calteto engine: a plain drawing surface that records filled rectangles,
// polylines and pie slices and emits them as a PNG (rasterised) or as SVG. No text layout.
using System.Globalization;
using System.Text;

namespace Calteto.Engine;

/// <summary>
/// Coordinates are pixels from the top-left corner; colours are 0xRRGGBB; angles are degrees
/// clockwise from 12 o'clock. The background is white.
/// </summary>
public sealed class Canvas(int width, int height)
{
    private abstract record Shape(uint Colour);
    private sealed record Rect(double X, double Y, double W, double H, uint Colour) : Shape(Colour);
    private sealed record Poly((double X, double Y)[] Points, double Thickness, uint Colour) : Shape(Colour);
    private sealed record Slice(double Cx, double Cy, double R, double Start, double Sweep, uint Colour) : Shape(Colour);

    private readonly List<Shape> _shapes = [];

    public void FillRect(double x, double y, double w, double h, uint colour) => _shapes.Add(new Rect(x, y, w, h, colour));

    public void Polyline(IEnumerable<(double X, double Y)> points, uint colour, double thickness = 1) =>
        _shapes.Add(new Poly([.. points], thickness, colour));

    /// <summary>A filled pie slice of <paramref name="sweep"/> degrees starting at <paramref name="start"/>.</summary>
    public void Pie(double cx, double cy, double r, double start, double sweep, uint colour) =>
        _shapes.Add(new Slice(cx, cy, r, start, sweep, colour));

    /// <summary>The shapes rasterised in order (a pixel takes the colour of the last shape covering its centre).</summary>
    public byte[] ToPng()
    {
        var rgb = new byte[width * height * 3];
        Array.Fill(rgb, (byte)255);
        foreach (var shape in _shapes)
        {
            var (left, top, right, bottom) = Bounds(shape);
            int x0 = Math.Max(0, (int)Math.Floor(left)), x1 = Math.Min(width - 1, (int)Math.Ceiling(right));
            int y0 = Math.Max(0, (int)Math.Floor(top)), y1 = Math.Min(height - 1, (int)Math.Ceiling(bottom));
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                    if (Covers(shape, x + 0.5, y + 0.5))
                    {
                        var at = (y * width + x) * 3;
                        rgb[at] = (byte)(shape.Colour >> 16);
                        rgb[at + 1] = (byte)(shape.Colour >> 8);
                        rgb[at + 2] = (byte)shape.Colour;
                    }
        }
        return Images.Png(width, height, rgb);
    }

    public string ToSvg()
    {
        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        svg.Append($"<rect width=\"{width}\" height=\"{height}\" fill=\"#ffffff\"/>");
        foreach (var shape in _shapes)
        {
            var fill = $"#{shape.Colour & 0xFFFFFF:x6}";
            switch (shape)
            {
                case Rect r:
                    svg.Append($"<rect x=\"{N(r.X)}\" y=\"{N(r.Y)}\" width=\"{N(r.W)}\" height=\"{N(r.H)}\" fill=\"{fill}\"/>");
                    break;
                case Poly p:
                    svg.Append($"<polyline points=\"{string.Join(' ', p.Points.Select(q => N(q.X) + "," + N(q.Y)))}\" fill=\"none\" stroke=\"{fill}\" stroke-width=\"{N(p.Thickness)}\"/>");
                    break;
                case Slice s when s.Sweep >= 360:
                    svg.Append($"<circle cx=\"{N(s.Cx)}\" cy=\"{N(s.Cy)}\" r=\"{N(s.R)}\" fill=\"{fill}\"/>");
                    break;
                case Slice s:
                    var (ax, ay) = Point(s, s.Start);
                    var (bx, by) = Point(s, s.Start + s.Sweep);
                    svg.Append($"<path d=\"M{N(s.Cx)},{N(s.Cy)} L{N(ax)},{N(ay)} A{N(s.R)},{N(s.R)} 0 {(s.Sweep > 180 ? 1 : 0)},1 {N(bx)},{N(by)} Z\" fill=\"{fill}\"/>");
                    break;
            }
        }
        return svg.Append("</svg>").ToString();
    }

    private static string N(double value) => Math.Round(value, 2).ToString(CultureInfo.InvariantCulture);

    private static (double X, double Y) Point(Slice s, double degrees)
    {
        var a = degrees * Math.PI / 180;
        return (s.Cx + s.R * Math.Sin(a), s.Cy - s.R * Math.Cos(a));
    }

    private static (double Left, double Top, double Right, double Bottom) Bounds(Shape shape) => shape switch
    {
        Rect r => (r.X, r.Y, r.X + r.W, r.Y + r.H),
        Poly p => (p.Points.Min(q => q.X) - p.Thickness, p.Points.Min(q => q.Y) - p.Thickness,
            p.Points.Max(q => q.X) + p.Thickness, p.Points.Max(q => q.Y) + p.Thickness),
        Slice s => (s.Cx - s.R, s.Cy - s.R, s.Cx + s.R, s.Cy + s.R),
        _ => default,
    };

    private static bool Covers(Shape shape, double x, double y)
    {
        switch (shape)
        {
            case Rect r:
                return x >= r.X && x < r.X + r.W && y >= r.Y && y < r.Y + r.H;
            case Poly p:
                var reach = Math.Max(p.Thickness, 1) / 2;
                for (var i = 0; i + 1 < p.Points.Length; i++)
                    if (Distance(p.Points[i], p.Points[i + 1], x, y) <= reach) return true;
                return p.Points.Length == 1 && Distance(p.Points[0], p.Points[0], x, y) <= reach;
            case Slice s:
                double dx = x - s.Cx, dy = y - s.Cy;
                if (dx * dx + dy * dy > s.R * s.R) return false;
                if (s.Sweep >= 360) return true;
                var angle = Math.Atan2(dx, -dy) * 180 / Math.PI;
                var from = ((angle - s.Start) % 360 + 360) % 360;
                return from <= s.Sweep;
            default:
                return false;
        }
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b, double x, double y)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, length = vx * vx + vy * vy;
        var t = length == 0 ? 0 : Math.Clamp(((x - a.X) * vx + (y - a.Y) * vy) / length, 0, 1);
        double px = a.X + t * vx - x, py = a.Y + t * vy - y;
        return Math.Sqrt(px * px + py * py);
    }
}
