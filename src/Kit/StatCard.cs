using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>A small tile: one big value with its unit, an optional bar and chip, a line of detail.</summary>
    public sealed class StatCard : CardBase
    {
        private string value = string.Empty;
        private string unit;
        private string detail;
        private Tone tone = Tone.Neutral;
        private string chipText;
        private double? fraction;

        public StatCard(Theme t, string title) : base(t)
        {
            Title = title;
        }

        /// <summary>Shown as a chip in the tone at the top right; null for none.</summary>
        public string ChipText
        {
            get { return chipText; }
            set
            {
                chipText = value;
                TitleReserve = string.IsNullOrEmpty(value) ? 0 : Ui.ChipWidth(T, value) + T.S(8);
                Invalidate();
            }
        }

        /// <summary>0..1 for a bar under the value; null for none.</summary>
        public double? Fraction
        {
            get { return fraction; }
            set { fraction = value; Invalidate(); }
        }

        public void Set(string value, string unit, string detail, Tone tone)
        {
            this.value = value ?? string.Empty;
            this.unit = unit;
            this.detail = detail;
            this.tone = tone;
            Invalidate();
        }

        private int BarGap
        {
            get { return fraction.HasValue ? T.S(10) + T.S(6) : 0; }
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int h = Pad + TitleHeight + Ui.Measure("Ag", T.Big).Height + BarGap;
            if (!string.IsNullOrEmpty(detail))
                h += T.S(8) + Ui.WrappedHeight(detail, T.Body, inner);
            return h + Pad;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle c = ContentRect;
            if (!string.IsNullOrEmpty(chipText))
            {
                int cw = Ui.ChipWidth(T, chipText);
                int titleH = string.IsNullOrEmpty(Title) ? 0 : Ui.Measure(Title, T.CardTitle).Height;
                Ui.Chip(g, T, chipText, tone, Width - Pad - cw, Pad + (titleH - Ui.ChipHeight(T)) / 2);
            }

            // A neutral value stays in plain text colour; toned values take the tone's ink.
            Color ink = tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone);
            int vh = Ui.Measure("Ag", T.Big).Height;
            int vw = Math.Min(Ui.Measure(value, T.Big).Width, c.Width);
            Ui.TextFit(g, value, T.Big, ink, c.Left, c.Top, vw);
            if (!string.IsNullOrEmpty(unit))
            {
                int x = c.Left + vw + T.S(6);
                Size us = Ui.Measure(unit, T.Body);
                // Bottoms line up, nudged up a little for the big font's descent.
                int y = c.Top + vh - us.Height - T.S(3);
                if (c.Right - x > T.S(20))
                    Ui.TextFit(g, unit, T.Body, Palette.Muted, x, y, c.Right - x);
            }
            int top = c.Top + vh;
            if (fraction.HasValue)
            {
                double f = Math.Max(0, Math.Min(1, fraction.Value));
                Ui.Bar(g, new RectangleF(c.Left, top + T.S(10), c.Width, T.F(6)), f, Palette.Of(tone), Palette.Track);
                top += BarGap;
            }
            if (!string.IsNullOrEmpty(detail))
            {
                top += T.S(8);
                int h = Ui.WrappedHeight(detail, T.Body, c.Width);
                Ui.Wrapped(g, detail, T.Body, Palette.Muted, new Rectangle(c.Left, top, c.Width, h));
            }
        }
    }
}
