using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>The kit's colours: a light theme of slate greys with an indigo accent.</summary>
    public static class Palette
    {
        public static readonly Color Text = Color.FromArgb(15, 23, 42);
        public static readonly Color Muted = Color.FromArgb(100, 116, 139);
        public static readonly Color Faint = Color.FromArgb(148, 163, 184);
        public static readonly Color Border = Color.FromArgb(226, 232, 240);
        public static readonly Color Track = Color.FromArgb(237, 241, 246);
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color IndigoSoft = Color.FromArgb(238, 240, 255);
        public static readonly Color Green = Color.FromArgb(22, 163, 74);
        public static readonly Color GreenDark = Color.FromArgb(21, 128, 61);
        public static readonly Color Amber = Color.FromArgb(245, 158, 11);

        /// <summary>Behind the cards.</summary>
        public static readonly Color Window = Color.FromArgb(243, 245, 249);

        /// <summary>The cards' and secondary buttons' face.</summary>
        public static readonly Color Card = Color.White;

        private static readonly Color Red = Color.FromArgb(220, 38, 38);
        private static readonly Color Slate = Color.FromArgb(100, 116, 139);

        /// <summary>The fill for a tone: bars, rings, marks, chip tints.</summary>
        public static Color Of(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return Green;
                case Tone.Info: return Indigo;
                case Tone.Warn: return Amber;
                case Tone.Bad: return Red;
                default: return Slate;
            }
        }

        /// <summary>Text in a tone: darker than Of, so it stays readable on white and on tints.</summary>
        public static Color Ink(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return GreenDark;
                case Tone.Info: return Color.FromArgb(67, 56, 202);
                case Tone.Warn: return Color.FromArgb(180, 83, 9);
                case Tone.Bad: return Color.FromArgb(185, 28, 28);
                default: return Color.FromArgb(71, 85, 105);
            }
        }

        /// <summary>The colour a share of the way from a to b, opaque.</summary>
        public static Color Mix(Color a, Color b, double share)
        {
            share = share < 0 ? 0 : share > 1 ? 1 : share;
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * share),
                (int)Math.Round(a.G + (b.G - a.G) * share),
                (int)Math.Round(a.B + (b.B - a.B) * share));
        }
    }
}
