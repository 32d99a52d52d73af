// Stand-in for iText 7 (kernel: geometry, colours, fonts, images, PdfCanvas): own code on PDFsharp 6.2.4 and SkiaSharp, only the members 001_PridaRen calls.
#pragma warning disable CS1591
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        internal readonly float X, Y, W, H;
        public Rectangle(float x, float y, float width, float height) { X = x; Y = y; W = width; H = height; }
        public virtual float GetWidth() => W;
        public virtual float GetHeight() => H;
    }
    public class PageSize : Rectangle
    {
        public static readonly PageSize A4 = new(595, 842);
        public PageSize(float width, float height) : base(0, 0, width, height) { }
    }
}

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal readonly XColor X;
        private protected Color(XColor x) => X = x;
        internal string Pdf(bool fill) => FormattableString.Invariant($"{X.R / 255.0:0.###} {X.G / 255.0:0.###} {X.B / 255.0:0.###} {(fill ? "rg" : "RG")}");
    }
    public class DeviceRgb : Color
    {
        public DeviceRgb(int r, int g, int b) : base(XColor.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255))) { }
    }
}

namespace iText.IO.Font
{
    public class FontProgram
    {
        private readonly string postScriptName;
        internal FontProgram(string postScriptName) => this.postScriptName = postScriptName;
        /// <summary>The PostScript name (TrueType name ID 6, or the standard font name).</summary>
        public override string ToString() => postScriptName;
    }
}

namespace iText.Kernel.Font
{
    using iText.IO.Font;

    /// <summary>
    /// A face drawn through PDFsharp. The standard names are drawn with Liberation (DejaVu when absent) but keep
    /// the Helvetica/Times/Courier line metrics; a font file keeps its own.
    /// </summary>
    public class PdfFont
    {
        private static PdfFont? helvetica;
        /// <summary>iText's default: Helvetica (12 pt, see the layout).</summary>
        internal static PdfFont Default => helvetica ??= PdfFontFactory.CreateFont("Helvetica");
        static PdfFont() { GlobalFontSettings.FontResolver ??= new Resolver(); }
        private static readonly XGraphics Measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
        internal readonly string Face;
        /// <summary>A standard font draws only what WinAnsi encodes.</summary>
        private readonly bool standard;
        private const string WinAnsiExtra = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";
        /// <summary>Ascent and descent (positive) per unit of font size.</summary>
        internal readonly float Ascent, Descent;
        private readonly FontProgram program;
        private readonly Dictionary<float, XFont> fonts = [];
        private readonly Dictionary<string, double> widths = [];
        private readonly Dictionary<int, bool> glyphs = [];

        internal PdfFont(string face, string postScriptName, float ascent, float descent, bool standard)
        {
            Face = face;
            this.standard = standard;
            program = new FontProgram(postScriptName);
            Ascent = ascent;
            Descent = descent;
            Get(100);
        }
        public virtual FontProgram GetFontProgram() => program;
        internal XFont Get(float size)
        {
            lock (Measure)
            {
                if (!fonts.TryGetValue(size, out var f))
                    fonts[size] = f = new XFont(Face, size, XFontStyleEx.Regular, new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
                return f;
            }
        }
        /// <summary>Widths are linear in the size (no kerning): each text is measured once, at 100 pt.</summary>
        internal float Width(string s, float size)
        {
            double w;
            lock (Measure)
                if (!widths.TryGetValue(s, out w)) widths[s] = w = Measure.MeasureString(s, Get(100)).Width;
            return (float)(w * size / 100);
        }
        /// <summary>Drops the characters the face cannot draw (iText draws nothing for them).</summary>
        internal string Mappable(string s)
        {
            var sb = new StringBuilder(s.Length);
            lock (Measure)
                foreach (var r in s.EnumerateRunes())
                {
                    if (!glyphs.TryGetValue(r.Value, out var ok))
                        glyphs[r.Value] = ok = (!standard || r.Value is >= 0x20 and < 0x7F or >= 0xA0 and <= 0xFF || WinAnsiExtra.Contains((char)r.Value))
                            && GlyphHelper.GlyphIndexFromCodePoint(r.Value, Get(100)) != 0;
                    if (ok) sb.Append(r.ToString());
                }
            return sb.ToString();
        }

        private sealed class Resolver : IFontResolver
        {
            public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
                new(File.Exists(familyName) ? familyName : PdfFontFactory.StandardFile(familyName));
            public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
        }
    }

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy { FORCE_EMBEDDED }
        private const string Liberation = "/usr/share/fonts/truetype/liberation2/", DejaVu = "/usr/share/fonts/truetype/dejavu/";

        /// <summary>One of the 12 standard names (Helvetica, Times, Courier and their styles), or a font file.</summary>
        public static PdfFont CreateFont(string fontProgram)
        {
            if (File.Exists(fontProgram)) return CreateFont(fontProgram, EmbeddingStrategy.FORCE_EMBEDDED);
            // Only the Helvetica, Times and Courier families are accepted. Symbol and
            // ZapfDingbats, which iText also treats as standard fonts, throw IOException here.
            var (asc, desc) = fontProgram.Split('-')[0] switch
            {
                "Helvetica" => (718, 207),
                "Times" => (683, 217),
                "Courier" => (629, 157),
                _ => throw new IOException("Unknown standard font: " + fontProgram)
            };
            return new PdfFont(fontProgram, fontProgram, asc * 1.2f / 1000, desc * 1.2f / 1000, true);
        }

        /// <summary>A TrueType/OpenType file, embedded as a subset; throws when it cannot be read.</summary>
        public static PdfFont CreateFont(string fontProgram, EmbeddingStrategy embeddingStrategy)
        {
            var b = File.ReadAllBytes(fontProgram);
            int U16(int o) => b[o] << 8 | b[o + 1];
            int S16(int o) => (short)U16(o);
            int Table(string tag)
            {
                for (var i = 0; i < U16(4); i++)
                    if (Encoding.ASCII.GetString(b, 12 + 16 * i, 4) == tag) return (int)((uint)U16(20 + 16 * i) << 16 | (uint)U16(22 + 16 * i));
                throw new InvalidDataException($"{fontProgram}: no '{tag}' table");
            }
            float upm = U16(Table("head") + 18);
            var os2 = Table("OS/2");
            int typoAsc = S16(os2 + 68), typoDesc = S16(os2 + 70), winAsc = U16(os2 + 74), winDesc = U16(os2 + 76);
            var (asc, desc) = winAsc == 0 && winDesc == 0 || winAsc == typoAsc && winDesc == -typoDesc
                ? (typoAsc * 1.2f / upm, -typoDesc * 1.2f / upm)
                : (winAsc / upm, winDesc / upm);
            var name = Table("name");
            var ps = Path.GetFileNameWithoutExtension(fontProgram);
            for (var i = 0; i < U16(name + 2); i++)
            {
                var r = name + 6 + 12 * i;
                if (U16(r + 6) != 6) continue;
                var at = name + U16(name + 4) + U16(r + 10);
                ps = U16(r) == 1 ? Encoding.Latin1.GetString(b, at, U16(r + 8)) : Encoding.BigEndianUnicode.GetString(b, at, U16(r + 8));
                break;
            }
            return new PdfFont(fontProgram, ps, asc, desc, false);
        }

        /// <summary>The Liberation file for a standard name (DejaVu when Liberation is absent).</summary>
        internal static string StandardFile(string name)
        {
            bool bold = name.Contains("Bold"), italic = name.Contains("Italic") || name.Contains("Oblique");
            var style = bold && italic ? "BoldItalic" : bold ? "Bold" : italic ? "Italic" : "Regular";
            var (lib, dv) = name.StartsWith("Times") ? ("Serif", "Serif") : name.StartsWith("Courier") ? ("Mono", "SansMono") : ("Sans", "Sans");
            var file = $"{Liberation}Liberation{lib}-{style}.ttf";
            if (File.Exists(file)) return file;
            var slant = dv == "Serif" ? "Italic" : "Oblique";
            return $"{DejaVu}DejaVu{dv}{(bold && italic ? "-Bold" + slant : bold ? "-Bold" : italic ? "-" + slant : "")}.ttf";
        }
    }
}

namespace iText.IO.Image
{
    using SkiaSharp;
    public class ImageData
    {
        internal readonly XImage Image;
        internal ImageData(XImage image) => Image = image;
    }
    public static class ImageDataFactory
    {
        /// <summary>JPEG and PNG go to PDFsharp as they are; other formats (GIF, BMP, WebP…) are converted to PNG first. Throws on bytes that are no image.</summary>
        public static ImageData Create(byte[] bytes)
        {
            if (bytes.Length > 8 && (bytes[0] == 0xFF && bytes[1] == 0xD8 || bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G'))
                try
                {
                    var x = XImage.FromStream(new MemoryStream(bytes));
                    if (x.PixelWidth > 0) return new ImageData(x);
                }
                catch (Exception) { }
            using var bmp = SKBitmap.Decode(bytes) ?? throw new ArgumentException("The data is not a readable image.");
            using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
            return new ImageData(XImage.FromStream(new MemoryStream(png.ToArray())));
        }
    }
}

namespace iText.IO.Source { internal static class NamespacePlaceholder { } }
namespace iText.Kernel.Pdf.Canvas.Parser { internal static class NamespacePlaceholder { } }

namespace iText.Kernel.Pdf.Xobject
{
    using iText.IO.Image;
    public abstract class PdfXObject
    {
        internal XImage Image = null!;
    }
    /// <summary>Needs no document; PDFsharp embeds it once per document that draws it.</summary>
    public class PdfImageXObject : PdfXObject
    {
        public PdfImageXObject(ImageData image) => Image = image.Image;
        /// <summary>Pixels.</summary>
        public virtual float GetWidth() => Image.PixelWidth;
        public virtual float GetHeight() => Image.PixelHeight;
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.Kernel.Colors;
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf.Xobject;

    /// <summary>
    /// Shapes in PDF space (origin bottom left). The graphics state is kept here, and each painted path goes into
    /// the page's drawing stream as one self-contained q…Q block with that state, between the paragraphs drawn there.
    /// </summary>
    public class PdfCanvas
    {
        private sealed class State
        {
            public string Fill = "0 g", Stroke = "0 G", Dash = "[] 0 d";
            public double Width = 1;
            public double[] Ctm = [1, 0, 0, 1, 0, 0];
            public State Copy() => (State)MemberwiseClone();
        }
        private readonly PdfPage page;
        private readonly StringBuilder path = new();
        private readonly Stack<State> saved = new();
        private State st = new();

        public PdfCanvas(PdfPage page) => this.page = page;
        private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        private PdfCanvas Path(string op, params double[] v) { path.Append(string.Join(' ', v.Select(N))).Append(' ').Append(op).Append('\n'); return this; }
        private PdfCanvas Paint(string op)
        {
            var g = page.Gfx;
            g.Save();
            g.Internals.ContentStringBuilder!.Append($"{string.Join(' ', st.Ctm.Select(N))} cm {st.Fill} {st.Stroke} {N(st.Width)} w {st.Dash}\n{path}{op}\n");
            g.Restore();
            path.Clear();
            return this;
        }

        public virtual PdfCanvas SaveState() { saved.Push(st.Copy()); return this; }
        public virtual PdfCanvas RestoreState() { st = saved.Pop(); return this; }
        public virtual PdfCanvas ConcatMatrix(PdfArray array)
        {
            var m = array.Items.Select(i => ((PdfNumber)i).Value).ToArray();
            var c = st.Ctm;
            st.Ctm = [m[0] * c[0] + m[1] * c[2], m[0] * c[1] + m[1] * c[3], m[2] * c[0] + m[3] * c[2], m[2] * c[1] + m[3] * c[3],
                m[4] * c[0] + m[5] * c[2] + c[4], m[4] * c[1] + m[5] * c[3] + c[5]];
            return this;
        }
        /// <summary>Stretches the image over the rectangle, under the current matrix.</summary>
        public virtual PdfXObject AddXObjectFittedIntoRectangle(PdfXObject xObject, Rectangle rect)
        {
            var (c, h) = (st.Ctm, page.Height);
            var g = page.Gfx;
            g.Save();
            // Maps the image's unit square (y down) to the page's top-left space through rect and the CTM.
            g.MultiplyTransform(new XMatrix(c[0] * rect.W, -c[1] * rect.W, -c[2] * rect.H, c[3] * rect.H,
                c[0] * rect.X + c[2] * (rect.Y + rect.H) + c[4], h - (c[1] * rect.X + c[3] * (rect.Y + rect.H) + c[5])));
            g.DrawImage(xObject.Image, 0, 0, 1, 1);
            g.Restore();
            return xObject;
        }
        /// <summary>A null colour ("transparent") changes nothing.</summary>
        public virtual PdfCanvas SetFillColor(Color color) { if (color != null) st.Fill = color.Pdf(true); return this; }
        public virtual PdfCanvas SetStrokeColor(Color color) { if (color != null) st.Stroke = color.Pdf(false); return this; }
        public virtual PdfCanvas SetColor(Color color, bool fill) => fill ? SetFillColor(color) : SetStrokeColor(color);
        public virtual PdfCanvas SetLineWidth(float lineWidth) { st.Width = lineWidth; return this; }
        public virtual PdfCanvas SetLineDash(float phase) { st.Dash = $"[] {N(phase)} d"; return this; }
        public virtual PdfCanvas SetLineDash(float unitsOn, float unitsOff, float phase) { st.Dash = $"[{N(unitsOn)} {N(unitsOff)}] {N(phase)} d"; return this; }
        public virtual PdfCanvas MoveTo(double x, double y) => Path("m", x, y);
        public virtual PdfCanvas LineTo(double x, double y) => Path("l", x, y);
        public virtual PdfCanvas CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) => Path("c", x1, y1, x2, y2, x3, y3);
        /// <summary>An arc of the ellipse inscribed in the box, counter-clockwise from startAng over extent degrees: a new subpath of Béziers.</summary>
        public virtual PdfCanvas Arc(double x1, double y1, double x2, double y2, double startAng, double extent)
        {
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2, rx = Math.Abs(x2 - x1) / 2, ry = Math.Abs(y2 - y1) / 2;
            var n = Math.Max(1, (int)Math.Ceiling(Math.Abs(extent) / 90));
            var step = extent / n * Math.PI / 180;
            var a = startAng * Math.PI / 180;
            var k = 4.0 / 3 * Math.Tan(step / 4);
            Path("m", cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
            for (var i = 0; i < n; i++, a += step)
            {
                double c1 = Math.Cos(a), s1 = Math.Sin(a), c2 = Math.Cos(a + step), s2 = Math.Sin(a + step);
                Path("c", cx + rx * (c1 - k * s1), cy + ry * (s1 + k * c1), cx + rx * (c2 + k * s2), cy + ry * (s2 - k * c2), cx + rx * c2, cy + ry * s2);
            }
            return this;
        }
        public virtual PdfCanvas Stroke() => Paint("S");
        public virtual PdfCanvas Fill() => Paint("f");
        public virtual PdfCanvas FillStroke() => Paint("B");
        public virtual PdfCanvas ClosePathFillStroke() => Paint("b");
    }
}
