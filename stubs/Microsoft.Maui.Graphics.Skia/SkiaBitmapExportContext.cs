// Stand-in for Microsoft.Maui.Graphics.Skia (SkiaBitmapExportContext): draws for real on a SkiaSharp bitmap and writes it as PNG.
using System.Reflection;
using SkiaSharp;

namespace Microsoft.Maui.Graphics.Skia
{
    public class SkiaBitmapExportContext : BitmapExportContext
    {
        readonly SKBitmap bitmap;
        readonly SKCanvas sk;

        public SkiaBitmapExportContext(int width, int height, float displayScale, int dpi = 72, bool disposeBitmap = true, bool transparent = true)
            : base(width, height, dpi)
        {
            bitmap = new SKBitmap(Math.Max(1, (int)(width * displayScale)), Math.Max(1, (int)(height * displayScale)));
            sk = new SKCanvas(bitmap);
            sk.Clear(transparent ? SKColors.Transparent : SKColors.White);
            sk.Scale(displayScale);
            Canvas = SkiaCanvas.Over(sk);
        }

        public override ICanvas Canvas { get; }
        /// <summary>
        /// Image throws NotSupportedException here, unlike Microsoft.Maui.Graphics.Skia, where it
        /// returns the drawn bitmap as an IImage.
        /// </summary>
        public override IImage Image => throw new NotSupportedException("Image: not used by the app");
        public override void WriteToStream(Stream stream)
        {
            sk.Flush();
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        }
    }

    /// <summary>An ICanvas over an SKCanvas: colours, stroke size, a filled rectangle and paths (what the app draws); other members are not supported.</summary>
    internal class SkiaCanvas : DispatchProxy
    {
        SKCanvas sk = null!;
        readonly SKPaint fill = new() { IsAntialias = true, Color = SKColors.White };
        readonly SKPaint stroke = new() { Style = SKPaintStyle.Stroke, IsAntialias = true, Color = SKColors.Black, StrokeWidth = 1 };

        public static ICanvas Over(SKCanvas sk)
        {
            var canvas = Create<ICanvas, SkiaCanvas>();
            ((SkiaCanvas)(object)canvas).sk = sk;
            return canvas;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? a)
        {
            float F(int i) => (float)a![i]!;
            switch (method!.Name)
            {
                case "set_FillColor": fill.Color = Sk((Color)a![0]!); break;
                case "set_StrokeColor": stroke.Color = Sk((Color)a![0]!); break;
                case "set_StrokeSize": stroke.StrokeWidth = F(0); break;
                case "FillRectangle": sk.DrawRect(F(0), F(1), F(2), F(3), fill); break;
                case "DrawPath": using (var p = Path((PathF)a![0]!)) sk.DrawPath(p, stroke); break;
                // Only these five ICanvas members work here. Any other call throws, whereas the
                // library's SkiaCanvas implements the whole interface.
                default: throw new NotSupportedException("SkiaCanvas." + method.Name + ": not used by the app");
            }
            return null;
        }

        static SKColor Sk(Color c) => new((byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255), (byte)(c.Alpha * 255));

        static SKPath Path(PathF path)
        {
            var p = new SKPath();
            var flat = path.GetFlattenedPath();
            for (int i = 0; i < flat.OperationCount; i++)
            {
                var pts = flat.GetPointsForSegment(i);
                switch (flat.GetSegmentType(i))
                {
                    case PathOperation.Move: p.MoveTo(pts[0].X, pts[0].Y); break;
                    case PathOperation.Line: p.LineTo(pts[0].X, pts[0].Y); break;
                }
            }
            return p;
        }
    }
}
