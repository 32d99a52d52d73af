using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace PridaRen
{
    /// <summary>Settings read from the computer the application runs on.</summary>
    public static class ConfigApplication
    {
        static readonly string[] FontExtensions = [".ttf", ".otf", ".ttc"];

        /// <summary>
        /// The installed fonts: lower-cased family name → file path (its regular face, else the first
        /// file found), case-insensitive. Linux: fontconfig's folders /usr/share/fonts,
        /// /usr/local/share/fonts, ~/.fonts and ~/.local/share/fonts; Windows: the Windows fonts folder.
        /// </summary>
        public static Dictionary<string, string> GetComputerFont()
        {
            Dictionary<string, string> fonts = new(StringComparer.OrdinalIgnoreCase);
            List<string> folders = [];
            if (OperatingSystem.IsWindows()) folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
            else
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                folders.Add("/usr/share/fonts");
                folders.Add("/usr/local/share/fonts");
                if (home != "")
                {
                    folders.Add(Path.Combine(home, ".fonts"));
                    folders.Add(Path.Combine(home, ".local", "share", "fonts"));
                }
            }
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(folder, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }); }
                catch { continue; }
                foreach (string f in files)
                {
                    if (Array.IndexOf(FontExtensions, Path.GetExtension(f).ToLowerInvariant()) < 0) continue;
                    try
                    {
                        using SKTypeface? tf = SKTypeface.FromFile(f);
                        string? family = tf?.FamilyName;
                        if (string.IsNullOrWhiteSpace(family)) continue;
                        // The regular face stands for the family; another face only while none is found.
                        if (tf!.FontStyle.Weight == (int)SKFontStyleWeight.Normal && tf.FontStyle.Width == (int)SKFontStyleWidth.Normal && tf.FontStyle.Slant == SKFontStyleSlant.Upright)
                            fonts[family.ToLowerInvariant()] = f;
                        else fonts.TryAdd(family.ToLowerInvariant(), f);
                    }
                    catch { }
                }
            }
            return fonts;
        }
    }
}
