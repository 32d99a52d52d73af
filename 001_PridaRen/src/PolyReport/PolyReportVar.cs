/*
 * Holds one process-wide flag for the report code, and defines TRACE so that calls conditional on
 * TRACE stay compiled in this file.
 */
#define TRACE
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Xobject;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using PridaRen;
using System.Security.Cryptography;

namespace PridaRen.PolyReport
{
    internal static class PolyReportVar
    {
        /// <summary>
        /// Static and never initialized here, so it reads false until some code sets it, and every
        /// caller shares it.
        /// </summary>
        internal static bool BottomOrigin;
    }
}
