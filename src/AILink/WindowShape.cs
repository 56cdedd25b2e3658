/*
 * Builds the window outline: a rounded rectangle whose top edge steps down 36 units to the right
 * of a tab. It also makes scaled copies of that shape, one inset by a small gap for clipping and
 * one drawn as a soft white rim bitmap. Shapes are laid out in logical units and multiplied by
 * scale.
 */
namespace AILink;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal static class WindowShape {
  internal static GraphicsPath CreateInset(int width, int height, float scale) {
    var path = Create(width / scale, height / scale);
    using var matrix = new Matrix();
    var gap = 2.5F * scale;
    // With width 400 and scale 2, the 200-unit shape is stretched to 390 pixels and shifted by 5,
    // leaving a 5-pixel gap on each side.
    matrix.Scale((width - gap * 2) / (width / scale), (height - gap * 2) / (height / scale));
    matrix.Translate(gap, gap, MatrixOrder.Append);
    path.Transform(matrix);
    return path;
  }
  internal static Bitmap CreateRim(int width, int height, float scale) {
    // The rim is stroked at four times the size and then scaled down bicubically for smoother
    // antialiasing.
    using var high = new Bitmap(width * 4, height * 4, PixelFormat.Format32bppPArgb); using (var graphics = Graphics.FromImage(high)) using (var source = Create(width / scale, height / scale)) using (var pen = new Pen(Color.FromArgb(120, 255, 255, 255), 1.8F * scale * 4)) using (var matrix = new Matrix()) { matrix.Scale(scale * 4, scale * 4); source.Transform(matrix); graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.DrawPath(pen, source); }
    var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
    using (var graphics = Graphics.FromImage(bitmap)) { graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; graphics.CompositingMode = CompositingMode.SourceCopy; graphics.DrawImage(high, new Rectangle(0, 0, width, height), new Rectangle(0, 0, high.Width, high.Height), GraphicsUnit.Pixel); }
    return bitmap;
  }
  internal static GraphicsPath Create(float width, float height) {
    const float radius = 26;
    // 0.5522848 is the standard constant for approximating a quarter circle with one cubic Bézier
    // curve.
    const float control = radius * 0.5522848F;
    // The step starts at 42% of the width, but not before 182 and not past the width minus 104;
    // width 300 gives 182 and width 250 gives 146.
    var cut = Math.Min(Math.Max(width * 0.42F, 182), width - 104);
    var path = new GraphicsPath();path.StartFigure();
    path.AddLine(radius, 0, cut, 0);
    path.AddBezier(cut, 0, cut + 14, 0, cut + 25, 8, cut + 30, 18);
    path.AddBezier(cut + 30, 18, cut + 35, 28, cut + 46, 36, cut + 60, 36);
    path.AddLine(cut + 60, 36, width - radius, 36);
    path.AddBezier(width - radius, 36, width - radius + control, 36, width, 36 + radius - control, width, 36 + radius);
    path.AddLine(width, 36 + radius, width, height - radius);
    path.AddBezier(width, height - radius, width, height - radius + control, width - radius + control, height, width - radius, height);
    path.AddLine(width - radius, height, radius, height);
    path.AddBezier(radius, height, radius - control, height, 0, height - radius + control, 0, height - radius);
    path.AddLine(0, height - radius, 0, radius);
    path.AddBezier(0, radius, 0, radius - control, radius - control, 0, radius, 0);
    path.CloseFigure();
    return path;
  }
}
