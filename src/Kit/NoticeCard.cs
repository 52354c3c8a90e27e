/*
 * Shows a tinted notice card. Set stores the tone, text and action, shows the button only when an
 * action and a label are both given, then lays it out again and repaints. MeasureHeight,
 * LayoutChildren and PaintContent all ask Beside whether the button sits right of the text or
 * under it. That keeps the measured height, the button's position and the wrapped text box in
 * agreement.
 */
using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>One tinted line of text in a tone, with one button on the right.</summary>
    public sealed class NoticeCard : CardBase
    {
        private readonly FlatButton button;
        private Tone tone = Tone.Info;
        private string text;
        private Action action;
        private bool hasButton;

        public NoticeCard(Theme t) : base(t)
        {
            button = new FlatButton(t, " ", ButtonKind.Primary);
            button.Visible = false;
            // The handler reads the field, so Set can change the action without rewiring.
            button.Click += delegate { if (action != null) action(); };
            AddButton(button);
        }

        internal override Color Face
        {
            get { return Palette.Mix(Palette.Card, Palette.Of(tone), 0.10); }
        }

        internal override Color Edge
        {
            get { return Palette.Mix(Palette.Card, Palette.Of(tone), 0.30); }
        }

        public void Set(Tone tone, string text, string actionLabel, Action action)
        {
            this.tone = tone;
            this.text = text;
            this.action = action;
            // A label without an action, or an action without a label, leaves the button hidden
            // and the text on the full row.
            hasButton = action != null && !string.IsNullOrEmpty(actionLabel);
            if (hasButton)
                button.SetText(actionLabel);
            button.Visible = hasButton;
            LayoutChildren();
            Invalidate();
        }

        private int VPad
        {
            get { return T.S(14); }
        }

        private int MarkWidth
        {
            get { return T.S(24); }
        }

        // A narrow card puts the button under the text instead of beside it.
        private bool Beside(int width)
        {
            // Beside when the text still gets at least 240 units after the padding, the dot's
            // column, the button and a 16-unit gap; without a button the answer is always true.
            return !hasButton || width - Pad * 2 - MarkWidth - button.Width - T.S(16) >= T.S(240);
        }

        private int TextWidth(int width)
        {
            int w = width - Pad * 2 - MarkWidth;
            if (hasButton && Beside(width))
                w -= button.Width + T.S(16);
            // Never narrower than 40 units, so wrapping keeps a usable width on a tiny card.
            return Math.Max(T.S(40), w);
        }

        private int TextHeight(int width)
        {
            // At least one line high, so empty or null text still reserves a row for the dot.
            return Math.Max(Ui.Measure("Ag", T.Body).Height, Ui.WrappedHeight(text, T.Body, TextWidth(width)));
        }

        public override int MeasureHeight(int width)
        {
            int th = TextHeight(width);
            if (!hasButton)
                return VPad * 2 + th;
            if (Beside(width))
                return VPad * 2 + Math.Max(th, button.Height);
            // Stacked layout: the text, a 10-unit gap, then the button, matching where
            // LayoutChildren puts it.
            return VPad * 2 + th + T.S(10) + button.Height;
        }

        protected override void LayoutChildren()
        {
            // Returns if reached before the constructor has assigned button.
            if (button == null)
                return;
            if (Beside(Width))
                button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
            else
                button.Location = new Point(Pad + MarkWidth, VPad + TextHeight(Width) + T.S(10));
        }

        protected override void PaintContent(Graphics g)
        {
            int th = TextHeight(Width);
            // Beside the button the text is centred on it; under it, it starts at the top.
            int y = hasButton && Beside(Width) ? (Height - th) / 2 : VPad;
            int lineH = Ui.Measure("Ag", T.Body).Height;
            float d = T.F(10);
            using (var brush = new SolidBrush(Palette.Of(tone)))
                g.FillEllipse(brush, Pad + T.F(2), y + (lineH - d) / 2f, d, d);
            // Neutral uses the plain text colour instead of a tone's ink.
            Color ink = tone == Tone.Neutral ? Palette.Text : Palette.Ink(tone);
            Ui.Wrapped(g, text, T.Body, ink, new Rectangle(Pad + MarkWidth, y, TextWidth(Width), th));
        }
    }
}
