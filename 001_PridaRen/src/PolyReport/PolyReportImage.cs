/*
 * Decodes the image bytes once into a PDF image object and keeps the raw bytes alongside it.
 */
using iText.Kernel.Pdf.Xobject;

namespace PridaRen.PolyReport
{
    internal class PolyReportImage(byte[] b)
    {
        public readonly PdfImageXObject PDFImage = new (iText.IO.Image.ImageDataFactory.Create(b));
        public readonly byte[] ImageBytes = b;
    }
}
