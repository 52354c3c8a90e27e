using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Sizes and fonts for one screen scale. Every measure in the kit is written in 96-dpi
    /// pixels and goes through S or F, so the window looks the same at any DPI.
    /// </summary>
    public sealed class Theme
    {
        private const string TextFamily = "Segoe UI";
        private const string HeavyFamily = "Segoe UI Semibold";
        private const string GlyphFamily = "Segoe MDL2 Assets";

        // Read once: the installed fonts do not change while the program runs.
        private static readonly Lazy<HashSet<string>> installed = new Lazy<HashSet<string>>(ReadInstalled);

        private readonly float scale;
        private readonly Dictionary<float, Font> glyphFonts = new Dictionary<float, Font>();

        /// <param name="scale">The screen's DPI / 96 (1 at 100 %).</param>
        public Theme(float scale)
        {
            this.scale = scale;
            Body = Make(14.5f, false);
            BodyBold = Make(14.5f, true);
            Small = Make(12.5f, false);
            SmallBold = Make(12.5f, true);
            Label = Make(11.5f, true);
            Big = MakeHeavy(22f);
            Huge = MakeHeavy(38f);
            CardTitle = MakeHeavy(16f);
        }

        public Font Body { get; private set; }
        public Font BodyBold { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }

        /// <summary>Small bold text for column heads and captions; callers write it in capitals.</summary>
        public Font Label { get; private set; }

        public Font Big { get; private set; }
        public Font Huge { get; private set; }
        public Font CardTitle { get; private set; }

        /// <summary>True when Segoe MDL2 Assets is installed; without it no glyph is drawn.</summary>
        public bool HasGlyphFont
        {
            get { return installed.Value.Contains(GlyphFamily); }
        }

        /// <summary>96-dpi pixels to screen pixels, rounded.</summary>
        public int S(int px)
        {
            return (int)Math.Round(px * scale);
        }

        /// <summary>96-dpi pixels to screen pixels, unrounded, for drawing.</summary>
        public float F(double px)
        {
            return (float)(px * scale);
        }

        /// <summary>
        /// The Segoe MDL2 Assets icon font at px 96-dpi pixels, or null when that font is not
        /// installed (check HasGlyphFont). Kept for the theme's life, so it is not disposed by
        /// callers.
        /// </summary>
        public Font Glyph(float px)
        {
            if (!HasGlyphFont)
                return null;
            Font f;
            lock (glyphFonts)
            {
                if (!glyphFonts.TryGetValue(px, out f))
                {
                    f = new Font(GlyphFamily, F(px), FontStyle.Regular, GraphicsUnit.Pixel);
                    glyphFonts.Add(px, f);
                }
            }
            return f;
        }

        private Font Make(float px, bool bold)
        {
            FontStyle style = bold ? FontStyle.Bold : FontStyle.Regular;
            if (installed.Value.Contains(TextFamily))
                return new Font(TextFamily, F(px), style, GraphicsUnit.Pixel);
            return new Font(FontFamily.GenericSansSerif, F(px), style, GraphicsUnit.Pixel);
        }

        // Semibold where Windows has it; bold elsewhere.
        private Font MakeHeavy(float px)
        {
            if (installed.Value.Contains(HeavyFamily))
                return new Font(HeavyFamily, F(px), FontStyle.Regular, GraphicsUnit.Pixel);
            return Make(px, true);
        }

        private static HashSet<string> ReadInstalled()
        {
            try
            {
                using (var fonts = new InstalledFontCollection())
                {
                    return new HashSet<string>(fonts.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                // No font list: fall back to the default sans-serif and no glyphs.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
