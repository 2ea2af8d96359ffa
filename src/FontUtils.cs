using System.Linq;
using System.Windows.Media;

namespace StyleViewKeypad
{
    public static class FontUtils
    {
        // True when one typeface of the font family has a glyph for every character of the text
        public static bool CanDisplayString(string fontFamilyName, string text)
        {
            foreach (Typeface typeface in new FontFamily(fontFamilyName).GetTypefaces())
            {
                GlyphTypeface glyphTypeface;

                if (typeface.TryGetGlyphTypeface(out glyphTypeface) &&
                    text.All(c => glyphTypeface.CharacterToGlyphMap.ContainsKey(c)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
