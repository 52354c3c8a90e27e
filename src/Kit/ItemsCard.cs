using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>One row of an ItemsCard: a tone, a bold title, a detail and maybe a button.</summary>
    public sealed class Item
    {
        public Item(Tone tone, string title, string detail)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
        }

        public Tone Tone { get; private set; }

        /// <summary>A Segoe MDL2 Assets character drawn instead of the tone's dot.</summary>
        public string Glyph { internal get; set; }

        internal string Title { get; private set; }
        internal string Detail { get; private set; }
        internal string ActionLabel { get; private set; }
        internal string ActionGlyph { get; private set; }
        internal Action Action { get; private set; }

        /// <summary>Gives the item a button; returns the same item, for chaining.</summary>
        public Item WithAction(string label, string glyph, Action action)
        {
            ActionLabel = label;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }
    }

    /// <summary>A list of items, each a row with a mark, a title, a wrapped detail and an action.</summary>
    public sealed class ItemsCard : CardBase
    {
        private List<Item> items = new List<Item>();

        // One per item, null where the item has no action; same order as items.
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t)
        {
            Title = title;
        }

        public void SetItems(List<Item> list)
        {
            SuspendLayout();
            foreach (FlatButton b in buttons)
            {
                if (b == null)
                    continue;
                Controls.Remove(b);
                b.Dispose();
            }
            buttons.Clear();
            items = list == null ? new List<Item>() : new List<Item>(list);
            foreach (Item it in items)
            {
                if (it.Action == null || string.IsNullOrEmpty(it.ActionLabel))
                {
                    buttons.Add(null);
                    continue;
                }
                var b = new FlatButton(T, it.ActionLabel, ButtonKind.Secondary);
                b.Glyph = it.ActionGlyph;
                Action act = it.Action;
                b.Click += delegate { act(); };
                AddButton(b);
                buttons.Add(b);
            }
            ResumeLayout(false);
            LayoutChildren();
            Invalidate();
        }

        // Room on the left for the mark, and the gap between rows.
        private int MarkWidth
        {
            get { return T.S(34); }
        }

        private int RowGap
        {
            get { return T.S(14); }
        }

        // Wide cards put the button beside the text; narrow ones put it under.
        private bool ButtonBeside(int inner)
        {
            return inner >= T.S(560);
        }

        private sealed class Row
        {
            public int Top;
            public int Height;
            public Rectangle Text;
            public int TitleHeight;
            public int DetailTop;
            public Point Button;
        }

        // The single layout used by measuring, painting and placing the buttons.
        private List<Row> Rows(int width)
        {
            var rows = new List<Row>();
            int inner = Math.Max(10, width - Pad * 2);
            bool beside = ButtonBeside(inner);
            int maxButton = 0;
            foreach (FlatButton b in buttons)
            {
                if (b != null)
                    maxButton = Math.Max(maxButton, b.Width);
            }
            int y = Pad + TitleHeight;
            for (int i = 0; i < items.Count; i++)
            {
                Item it = items[i];
                FlatButton b = i < buttons.Count ? buttons[i] : null;
                int textX = Pad + MarkWidth;
                // Beside: every row keeps the same text width, so the buttons form one column.
                int textW = inner - MarkWidth - (beside && maxButton > 0 ? maxButton + T.S(20) : 0);
                textW = Math.Max(T.S(40), textW);
                // Titles wrap too: some advice titles are long for a narrow card.
                int titleH = Ui.WrappedHeight(it.Title, T.BodyBold, textW);
                int detailH = Ui.WrappedHeight(it.Detail, T.Body, textW);
                int textH = titleH + (detailH > 0 ? T.S(3) + detailH : 0);
                var row = new Row { Top = y, Text = new Rectangle(textX, y, textW, textH), TitleHeight = titleH, DetailTop = y + titleH + T.S(3) };
                int h = textH;
                if (b != null)
                {
                    if (beside)
                    {
                        row.Button = new Point(Pad + inner - b.Width, y + Math.Max(0, (textH - b.Height) / 2));
                        h = Math.Max(textH, b.Height);
                    }
                    else
                    {
                        row.Button = new Point(textX, y + textH + T.S(10));
                        h = textH + T.S(10) + b.Height;
                    }
                }
                row.Height = h;
                rows.Add(row);
                y += h + RowGap * 2;
            }
            return rows;
        }

        public override int MeasureHeight(int width)
        {
            List<Row> rows = Rows(width);
            if (rows.Count == 0)
                return Pad + TitleHeight + Pad;
            Row last = rows[rows.Count - 1];
            return last.Top + last.Height + Pad;
        }

        protected override void LayoutChildren()
        {
            List<Row> rows = Rows(Width);
            for (int i = 0; i < rows.Count && i < buttons.Count; i++)
            {
                if (buttons[i] != null)
                    buttons[i].Location = rows[i].Button;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            List<Row> rows = Rows(Width);
            // The mark sits on the middle of the title's first line.
            int lineH = Ui.Measure("Ag", T.BodyBold).Height;
            Font glyphFont = T.Glyph(18);
            for (int i = 0; i < rows.Count; i++)
            {
                Item it = items[i];
                Row r = rows[i];
                if (i > 0)
                {
                    int ly = r.Top - RowGap;
                    using (var pen = new Pen(Palette.Track, 1))
                        g.DrawLine(pen, Pad, ly, Width - Pad, ly);
                }
                if (glyphFont != null && !string.IsNullOrEmpty(it.Glyph))
                {
                    Ui.TextAt(g, it.Glyph, glyphFont, Palette.Ink(it.Tone), Pad + T.S(2), r.Top + (lineH - Ui.Measure(it.Glyph, glyphFont).Height) / 2);
                }
                else
                {
                    float d = T.F(10);
                    var dot = new RectangleF(Pad + T.F(5), r.Top + (lineH - d) / 2f, d, d);
                    using (var brush = new SolidBrush(Palette.Of(it.Tone)))
                        g.FillEllipse(brush, dot);
                }
                Ui.Wrapped(g, it.Title, T.BodyBold, Palette.Text, new Rectangle(r.Text.X, r.Top, r.Text.Width, r.TitleHeight));
                int detailH = Ui.WrappedHeight(it.Detail, T.Body, r.Text.Width);
                if (detailH > 0)
                    Ui.Wrapped(g, it.Detail, T.Body, Palette.Muted, new Rectangle(r.Text.X, r.DetailTop, r.Text.Width, detailH));
            }
        }
    }
}
