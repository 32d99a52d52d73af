namespace PridaRen
{
    /// <summary>
    /// Holds one formatted-text fragment: the formatting prefix in Config and the plain text it
    /// applies to.
    /// </summary>
    public class RtfElement
    {
        public string Config = ""; // Correspond aux balises rtf {\*}\f...\fs...\cf...\pard\qj
        public string Text = "";   // texte
        public bool IsPard = false; // indique si le paragraphe doit être affiché.

        public RtfElement() { }

        public RtfElement(string config = "", string text = "")
        {
            Config = config;
            Text = text;
        }
    }
}
