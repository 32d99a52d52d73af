// Stand-in for iText 7 (kernel: documents, objects, merge, attachments, XMP): own code on PDFsharp 6.2.4, only the members 001_PridaRen calls.
#pragma warning disable CS1591
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PS = PdfSharp.Pdf;

namespace iText.Kernel.XMP
{
    /// <summary>
    /// Imitates iText 7 kernel types on top of PDFsharp. Wrapper objects collect their entries, and
    /// ToSharp turns them into PDFsharp items when they are handed over. PdfDocument wraps a
    /// PDFsharp document that is either created new or opened from a PdfReader's bytes. Each page
    /// draws through a lazily created XGraphics, which Close disposes before saving to the
    /// PdfWriter's stream. A packet given to SetXmpMetadata is added after that save as an
    /// incremental update.
    /// </summary>
    public interface XMPMeta { }
    internal sealed class XmpPacket(byte[] bytes) : XMPMeta { public readonly byte[] Bytes = bytes; }
    public static class XMPMetaFactory
    {
        /// <summary>Throws on malformed XML; the packet is kept as given.</summary>
        public static XMPMeta ParseFromBuffer(byte[] buffer)
        {
            // A malformed packet throws XmlException here, whereas iText's parser throws
            // XMPException.
            new System.Xml.XmlDocument().Load(new MemoryStream(buffer));
            return new XmpPacket(buffer);
        }
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Geom;
    using iText.Kernel.XMP;
    using iText.Kernel.Pdf.Annot;
    using iText.Kernel.Pdf.Filespec;

    public abstract class PdfObject
    {
        /// <summary>The PDFsharp object this one stands for once it lives in a document.</summary>
        internal PS.PdfObject? Sharp;
        public PdfIndirectReference GetIndirectReference() => new() { Sharp = Sharp };
        internal abstract PS.PdfItem ToSharp();
    }
    public class PdfIndirectReference : PdfObject
    {
        internal PdfIndirectReference() { }
        internal override PS.PdfItem ToSharp() => Sharp!.Reference!;
    }
    internal sealed class PdfNumber(double value) : PdfObject
    {
        public readonly double Value = value;
        internal override PS.PdfItem ToSharp() => new PS.PdfReal(Value);
    }
    public class PdfName : PdfObject
    {
        public static readonly PdfName ModDate = new("ModDate");
        public static readonly PdfName Data = new("Data");
        internal readonly string Value;
        public PdfName(string value) => Value = value;
        internal override PS.PdfItem ToSharp() => new PS.PdfName("/" + Value);
    }
    public class PdfString : PdfObject
    {
        internal readonly string Value;
        public PdfString(string value) => Value = value;
        internal override PS.PdfItem ToSharp() => new PS.PdfString(Value, Value.All(c => c < 128) ? PS.PdfStringEncoding.RawEncoding : PS.PdfStringEncoding.Unicode);
    }
    public class PdfArray : PdfObject
    {
        internal readonly List<PdfObject> Items = [];
        public PdfArray() { }
        public PdfArray(float[] numbers) => Items.AddRange(numbers.Select(n => new PdfNumber(n)));
        public virtual void Add(PdfObject pdfObject) => Items.Add(pdfObject);
        internal override PS.PdfItem ToSharp() => new PS.PdfArray(null!, Items.Select(i => i.ToSharp()).ToArray());
    }
    public class PdfDictionary : PdfObject
    {
        internal readonly List<(PdfName Key, PdfObject Value)> Items = [];
        public PdfDictionary() { }
        /// <summary>
        /// Returns the value just put, whereas iText's Put returns the value it replaced, or null.
        /// </summary>
        public virtual PdfObject Put(PdfName key, PdfObject value)
        {
            Items.RemoveAll(i => i.Key.Value == key.Value);
            Items.Add((key, value));
            return value;
        }
        internal override PS.PdfItem ToSharp()
        {
            var d = new PS.PdfDictionary();
            foreach (var (k, v) in Items) d.Elements["/" + k.Value] = v.ToSharp();
            return d;
        }
    }
    public abstract class PdfObjectWrapper<T> where T : PdfObject
    {
        private protected T obj = null!;
        public virtual T GetPdfObject() => obj;
    }
    public class PdfDate : PdfObjectWrapper<PdfString>
    {
        /// <summary>Now, as D:YYYYMMDDHHmmSS+HH'mm'.</summary>
        public PdfDate()
        {
            var now = DateTimeOffset.Now;
            var o = now.Offset;
            obj = new PdfString($"D:{now:yyyyMMddHHmmss}{(o < TimeSpan.Zero ? '-' : '+')}{Math.Abs(o.Hours):00}'{Math.Abs(o.Minutes):00}'");
        }
    }

    /// <summary>Creates (or empties) the file at once, so a bad path throws here.</summary>
    public class PdfWriter
    {
        internal readonly FileStream Stream;
        public PdfWriter(string filename) => Stream = new FileStream(filename, FileMode.Create, FileAccess.Write);
    }
    /// <summary>Reads the whole file at once; a missing or broken file throws here.</summary>
    public class PdfReader
    {
        internal readonly byte[] Bytes;
        internal readonly PS.PdfDocument Import;
        public PdfReader(string filename)
        {
            Bytes = File.ReadAllBytes(filename);
            Import = PS.IO.PdfReader.Open(new MemoryStream(Bytes), PS.IO.PdfDocumentOpenMode.Import);
        }
    }
    public class PdfViewerPreferences
    {
        internal bool DisplayDocTitle;
        public virtual PdfViewerPreferences SetDisplayDocTitle(bool displayDocTitle) { DisplayDocTitle = displayDocTitle; return this; }
    }
    public class PdfCatalog
    {
        private readonly PS.PdfDocument doc;
        internal PdfCatalog(PS.PdfDocument doc) => this.doc = doc;
        public virtual PdfCatalog SetLang(PdfString lang) { doc.Language = lang.Value; return this; }
        public virtual PdfCatalog SetViewerPreferences(PdfViewerPreferences preferences) { doc.ViewerPreferences.DisplayDocTitle = preferences.DisplayDocTitle; return this; }
        public virtual PdfCatalog Put(PdfName key, PdfObject value) { doc.Internals.Catalog.Elements["/" + key.Value] = value.ToSharp(); return this; }
    }
    public class PdfDocumentInfo
    {
        private readonly PS.PdfDocumentInformation info;
        internal PdfDocumentInfo(PS.PdfDocumentInformation info) => this.info = info;
        public virtual PdfDocumentInfo SetTitle(string title) { info.Title = title; return this; }
        public virtual PdfDocumentInfo SetAuthor(string author) { info.Author = author; return this; }
        public virtual PdfDocumentInfo SetSubject(string subject) { info.Subject = subject; return this; }
        public virtual PdfDocumentInfo SetKeywords(string keywords) { info.Keywords = keywords; return this; }
        public virtual PdfDocumentInfo SetCreator(string creator) { info.Creator = creator; return this; }
        /// <summary>Kept in the Producer entry; on save PDFsharp puts its own name before it ("PDFsharp … (Original: producer)").</summary>
        public virtual PdfDocumentInfo SetProducer(string producer) { info.Elements.SetString("/Producer", producer); return this; }
    }
    public class PdfPage
    {
        internal readonly PS.PdfPage Page;
        private XGraphics? gfx;
        internal PdfPage(PS.PdfPage page) => Page = page;
        /// <summary>The page's one drawing stream: paragraphs and canvas shapes are appended in call order.</summary>
        internal XGraphics Gfx => gfx ??= XGraphics.FromPdfPage(Page, XGraphicsPdfPageOptions.Append);
        internal float Height => (float)Page.Height.Point;
        internal void EndDrawing() { gfx?.Dispose(); gfx = null; }
        public virtual Rectangle GetPageSize()
        {
            var b = Page.MediaBox;
            return new((float)b.X1, (float)b.Y1, (float)b.Width, (float)b.Height);
        }
        public virtual Rectangle GetPageSizeWithRotation()
        {
            var r = GetPageSize();
            return Page.Rotate % 180 == 0 ? r : new(r.Y, r.X, r.H, r.W);
        }
        public virtual PdfPage AddAnnotation(PdfAnnotation annotation) { annotation.AddTo(Page); return this; }
    }

    /// <summary>
    /// Write mode (writer): a new document saved on Close. Read mode (reader): pages and merge source.
    /// Both: the reader's file is opened for change and saved to the writer's file on Close.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        internal readonly PS.PdfDocument Doc;
        private readonly PdfWriter? writer;
        private readonly List<PdfPage> pages = [];
        private PageSize size = PageSize.A4;
        private byte[]? xmp;

        public PdfDocument(PdfWriter writer) { this.writer = writer; Doc = new PS.PdfDocument(); }
        public PdfDocument(PdfReader reader) { Doc = reader.Import; Wrap(); }
        public PdfDocument(PdfReader reader, PdfWriter writer)
        {
            this.writer = writer;
            Doc = PS.IO.PdfReader.Open(new MemoryStream(reader.Bytes), PS.IO.PdfDocumentOpenMode.Modify);
            Wrap();
        }
        private void Wrap() { for (var i = 0; i < Doc.PageCount; i++) pages.Add(new PdfPage(Doc.Pages[i])); }
        /// <summary>No structure tree is written: the file stays untagged.</summary>
        public virtual PdfDocument SetTagged() => this;
        public virtual PdfCatalog GetCatalog() => new(Doc);
        public virtual PdfDocumentInfo GetDocumentInfo() => new(Doc.Info);
        /// <summary>The packet replaces PDFsharp's own one on Close (see AppendXmp).</summary>
        public virtual void SetXmpMetadata(XMPMeta xmpMeta) => xmp = ((XmpPacket)xmpMeta).Bytes;
        public virtual void SetDefaultPageSize(PageSize pageSize) => size = pageSize;
        public virtual PdfPage AddNewPage()
        {
            var p = Doc.AddPage();
            p.Width = XUnit.FromPoint(size.W);
            p.Height = XUnit.FromPoint(size.H);
            pages.Add(new PdfPage(p));
            return pages[^1];
        }
        internal void Import(PS.PdfPage page) => pages.Add(new PdfPage(Doc.AddPage(page)));
        public virtual int GetNumberOfPages() => pages.Count;
        public virtual PdfPage GetPage(int pageNum) => pages[pageNum - 1];
        public virtual void RemovePage(int pageNum)
        {
            pages[pageNum - 1].EndDrawing();
            Doc.Pages.RemoveAt(pageNum - 1);
            pages.RemoveAt(pageNum - 1);
        }
        /// <summary>Adds the file spec under the key to /Names/EmbeddedFiles, kept in key order.</summary>
        public virtual void AddFileAttachment(string key, PdfFileSpec fs)
        {
            var names = Child(Doc.Internals.Catalog, "/Names");
            var arr = Child(names, "/EmbeddedFiles").Elements.GetArray("/Names");
            if (arr == null) Child(names, "/EmbeddedFiles").Elements["/Names"] = arr = new PS.PdfArray();
            var i = 0;
            while (i < arr.Elements.Count && string.CompareOrdinal(arr.Elements.GetString(i), key) <= 0) i += 2;
            arr.Elements.Insert(i, new PS.PdfString(key));
            arr.Elements.Insert(i + 1, fs.GetPdfObject().Sharp!.Reference!);
        }
        private static PS.PdfDictionary Child(PS.PdfDictionary d, string key)
        {
            var c = d.Elements.GetDictionary(key);
            if (c == null) d.Elements[key] = c = new PS.PdfDictionary();
            return c;
        }
        public void Dispose() => Close();
        /// <summary>Writes the file (write and change modes) and releases it, once; a document left with no page gets a blank one.</summary>
        public virtual void Close()
        {
            if (writer == null || !writer.Stream.CanWrite) return;
            if (pages.Count == 0) AddNewPage();
            foreach (var p in pages) p.EndDrawing();
            using var ms = new MemoryStream();
            Doc.Save(ms, false);
            writer.Stream.Write(xmp == null ? ms.ToArray() : AppendXmp(ms.ToArray(), xmp));
            writer.Stream.Dispose();
        }

        /// <summary>
        /// PDFsharp always writes its own XMP packet, so the custom one goes in an incremental update:
        /// a new metadata stream and the catalog pointing to it, with an xref section chained by /Prev.
        /// </summary>
        private static byte[] AppendXmp(byte[] pdf, byte[] packet)
        {
            var text = Encoding.Latin1.GetString(pdf);
            var sx = text.LastIndexOf("startxref", StringComparison.Ordinal);
            var prev = Regex.Match(text[(sx + 9)..], @"\d+").Value;
            var trailer = Regex.Match(text[text.LastIndexOf("trailer", sx, StringComparison.Ordinal)..sx], "<<.*>>", RegexOptions.Singleline).Value;
            var size = int.Parse(Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value);
            var root = Regex.Match(trailer, @"/Root\s+(\d+)\s+(\d+)\s+R");
            var catalog = Regex.Match(text, $@"(?<=\n){root.Groups[1]}\s+{root.Groups[2]}\s+obj\s*(<<.*?>>)\s*endobj", RegexOptions.Singleline).Groups[1].Value;
            catalog = Regex.IsMatch(catalog, @"/Metadata\s*\d+\s+\d+\s+R")
                ? Regex.Replace(catalog, @"/Metadata\s*\d+\s+\d+\s+R", $"/Metadata {size} 0 R")
                : "<</Metadata " + size + " 0 R" + catalog[2..];
            var o = new MemoryStream();
            o.Write(pdf);
            void W(string s) => o.Write(Encoding.Latin1.GetBytes(s));
            W("\n");
            var meta = o.Position;
            W($"{size} 0 obj\n<</Type/Metadata/Subtype/XML/Length {packet.Length}>>\nstream\n");
            o.Write(packet);
            W("\nendstream\nendobj\n");
            var cat = o.Position;
            W($"{root.Groups[1]} {root.Groups[2]} obj\n{catalog}\nendobj\n");
            var xref = o.Position;
            W($"xref\n{root.Groups[1]} 1\n{cat:D10} {int.Parse(root.Groups[2].Value):D5} n \n{size} 1\n{meta:D10} 00000 n \n");
            W($"trailer\n{Regex.Replace(trailer, @"/Size\s+\d+", $"/Size {size + 1}/Prev {prev}")}\nstartxref\n{xref}\n%%EOF\n");
            return o.ToArray();
        }
    }
}

namespace iText.Kernel.Pdf.Action
{
    public class PdfAction
    {
        internal string Uri = "";
        private PdfAction() { }
        public static PdfAction CreateURI(string uri) => new() { Uri = uri };
    }
}

namespace iText.Kernel.Pdf.Annot
{
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf.Action;
    public class PdfAnnotationBorder
    {
        internal readonly float[] Values;
        public PdfAnnotationBorder(float hRadius, float vRadius, float width) => Values = [hRadius, vRadius, width];
    }
    public abstract class PdfAnnotation
    {
        /// <summary>
        /// If SetBorder is never called, the stub still writes /Border [0 0 0], which shows no
        /// border. iText writes no /Border entry, so viewers use the PDF default width of 1.
        /// </summary>
        private protected float[] border = [0, 0, 0];
        public virtual PdfAnnotation SetBorder(PdfAnnotationBorder border) { this.border = border.Values; return this; }
        internal abstract void AddTo(PdfSharp.Pdf.PdfPage page);
    }
    /// <summary>A URI link over a rectangle in PDF space.</summary>
    public class PdfLinkAnnotation : PdfAnnotation
    {
        private readonly Rectangle rect;
        private PdfAction? action;
        public PdfLinkAnnotation(Rectangle rect) => this.rect = rect;
        public virtual PdfLinkAnnotation SetAction(PdfAction action) { this.action = action; return this; }
        internal override void AddTo(PdfSharp.Pdf.PdfPage page)
        {
            var a = page.AddWebLink(new PdfSharp.Pdf.PdfRectangle(new XPoint(rect.X, rect.Y), new XPoint(rect.X + rect.W, rect.Y + rect.H)), action?.Uri ?? "");
            a.Elements["/Border"] = new PdfSharp.Pdf.PdfArray(null!, border.Select(v => (PdfSharp.Pdf.PdfItem)new PdfSharp.Pdf.PdfReal(v)).ToArray());
        }
    }
}

namespace iText.Kernel.Pdf.Filespec
{
    public class PdfFileSpec : PdfObjectWrapper<PdfObject>
    {
        private PdfFileSpec() { }
        /// <summary>
        /// /F and /UF = fileDisplay, /Desc, /AFRelationship, and /EF pointing to an embedded file stream
        /// with the MIME type as /Subtype and /Params (the given entries plus /Size).
        /// </summary>
        public static PdfFileSpec CreateEmbeddedFileSpec(PdfDocument doc, byte[] fileStore, string description, string fileDisplay,
            PdfName mimeType, PdfDictionary fileParameter, PdfName afRelationshipValue)
        {
            var ef = new PS.PdfDictionary(doc.Doc);
            doc.Doc.Internals.AddObject(ef);
            ef.Elements["/Type"] = new PS.PdfName("/EmbeddedFile");
            ef.Elements["/Subtype"] = mimeType.ToSharp();
            var prm = (PS.PdfDictionary)fileParameter.ToSharp();
            prm.Elements["/Size"] = new PS.PdfInteger(fileStore.Length);
            ef.Elements["/Params"] = prm;
            ef.CreateStream(fileStore);
            var fs = new PS.PdfDictionary(doc.Doc);
            doc.Doc.Internals.AddObject(fs);
            fs.Elements["/Type"] = new PS.PdfName("/Filespec");
            fs.Elements["/F"] = new PdfString(fileDisplay).ToSharp();
            fs.Elements["/UF"] = new PS.PdfString(fileDisplay, PS.PdfStringEncoding.Unicode);
            fs.Elements["/Desc"] = new PdfString(description).ToSharp();
            fs.Elements["/AFRelationship"] = afRelationshipValue.ToSharp();
            var efd = new PS.PdfDictionary();
            efd.Elements["/F"] = ef.Reference;
            efd.Elements["/UF"] = ef.Reference;
            fs.Elements["/EF"] = efd;
            return new PdfFileSpec { obj = new PdfDictionary { Sharp = fs } };
        }
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;
    public class PdfMerger
    {
        private readonly PdfDocument target;
        public PdfMerger(PdfDocument pdfDocument) => target = pdfDocument;
        /// <summary>Appends the pages (with their annotations) of a document opened with a reader alone.</summary>
        public virtual PdfMerger Merge(PdfDocument from, int fromPage, int toPage)
        {
            for (var i = fromPage; i <= toPage; i++) target.Import(from.Doc.Pages[i - 1]);
            return this;
        }
    }
}
