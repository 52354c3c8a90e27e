using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A white rounded card in the window's column: background, title and title note are
    /// painted here, the rest by the derived card in PaintContent.
    /// </summary>
    public abstract class CardBase : Control
    {
        private string title;
        private string titleNote;

        protected CardBase(Theme t)
        {
            T = t;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            // The corners outside the rounded rectangle show the window's background.
            BackColor = Palette.Window;
            ForeColor = Palette.Text;
            Font = t.Body;
        }

        public Theme T { get; private set; }

        public string Title
        {
            get { return title; }
            set { title = value; Invalidate(); }
        }

        /// <summary>Small text after the title, e.g. live figures; null for none.</summary>
        public string TitleNote
        {
            get { return titleNote; }
            set
            {
                if (titleNote == value)
                    return;
                titleNote = value;
                Invalidate();
            }
        }

        protected int Pad
        {
            get { return T.S(20); }
        }

        /// <summary>The title line and the space under it; 0 without a title.</summary>
        protected int TitleHeight
        {
            get { return string.IsNullOrEmpty(title) ? 0 : Ui.Measure(title, T.CardTitle).Height + T.S(14); }
        }

        /// <summary>Inside the padding and below the title.</summary>
        protected Rectangle ContentRect
        {
            get
            {
                int top = Pad + TitleHeight;
                return new Rectangle(Pad, top, Math.Max(0, Width - Pad * 2), Math.Max(0, Height - Pad - top));
            }
        }

        /// <summary>Room at the title line's right end that the title must leave free (a chip).</summary>
        internal int TitleReserve { get; set; }

        /// <summary>The card's face; a notice card is tinted.</summary>
        internal virtual Color Face
        {
            get { return Palette.Card; }
        }

        internal virtual Color Edge
        {
            get { return Palette.Border; }
        }

        /// <summary>The height this card needs at the given width.</summary>
        public abstract int MeasureHeight(int width);

        protected abstract void PaintContent(Graphics g);

        /// <summary>Places child controls; runs on every resize.</summary>
        protected virtual void LayoutChildren()
        {
        }

        protected void AddButton(FlatButton b)
        {
            Controls.Add(b);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Width < 2 || Height < 2)
                return;

            var box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float radius = T.F(12);
            Ui.Fill(g, Face, box, radius);
            using (GraphicsPath path = Ui.Rounded(box, radius))
            using (var pen = new Pen(Edge, 1f))
                g.DrawPath(pen, path);

            if (!string.IsNullOrEmpty(title))
            {
                int room = Width - Pad * 2 - TitleReserve;
                int titleWidth = Math.Min(Ui.Measure(title, T.CardTitle).Width, room);
                Ui.TextFit(g, title, T.CardTitle, Palette.Text, Pad, Pad, Math.Max(0, titleWidth));
                if (!string.IsNullOrEmpty(titleNote))
                {
                    int x = Pad + titleWidth + T.S(12);
                    int titleH = Ui.Measure(title, T.CardTitle).Height;
                    int noteH = Ui.Measure(titleNote, T.Small).Height;
                    int free = Width - Pad - TitleReserve - x;
                    // Too little room for a readable note: leave it out rather than show "…".
                    if (free > T.S(40))
                        Ui.TextFit(g, titleNote, T.Small, Palette.Faint, x, Pad + (titleH - noteH) / 2 + T.S(1), free);
                }
            }

            PaintContent(g);
        }
    }
}
