using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>Points to the maker's other free tools: one line of text and one button.</summary>
    public sealed class ToolsCard : CardBase
    {
        private const string Line = "Other free tools for your PC and home network are on our website.";

        private readonly FlatButton button;

        public ToolsCard(Theme t, AppWindow owner) : base(t)
        {
            Title = "More free tools";
            button = new FlatButton(t, "See all tools", ButtonKind.Secondary);
            button.Glyph = "\uE774";
            button.Click += delegate { Links.Open(owner, SiteLinks.Page("/apps")); };
            AddButton(button);
        }

        // The button goes under the text when the card is too narrow for both on one line.
        private bool Beside(int width)
        {
            return width - Pad * 2 - button.Width - T.S(16) >= T.S(240);
        }

        private int TextWidth(int width)
        {
            int w = width - Pad * 2 - (Beside(width) ? button.Width + T.S(16) : 0);
            return Math.Max(T.S(40), w);
        }

        public override int MeasureHeight(int width)
        {
            int th = Ui.WrappedHeight(Line, T.Body, TextWidth(width));
            if (Beside(width))
                return Pad + TitleHeight + Math.Max(th, button.Height) + Pad;
            return Pad + TitleHeight + th + T.S(12) + button.Height + Pad;
        }

        protected override void LayoutChildren()
        {
            if (button == null)
                return;
            int th = Ui.WrappedHeight(Line, T.Body, TextWidth(Width));
            // Beside the text, the button's middle lines up with the title and text block.
            if (Beside(Width))
                button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
            else
                button.Location = new Point(Pad, Pad + TitleHeight + th + T.S(12));
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle c = ContentRect;
            int w = TextWidth(Width);
            Ui.Wrapped(g, Line, T.Body, Palette.Muted, new Rectangle(c.Left, c.Top, w, Ui.WrappedHeight(Line, T.Body, w)));
        }
    }
}
