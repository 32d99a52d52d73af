namespace PridaRen
{
    /// <summary>
    /// PDF helpers imported by XmlUtilities (using static). No member is called yet.
    /// </summary>
    public static class PdfUtilities
    {
    }
}
