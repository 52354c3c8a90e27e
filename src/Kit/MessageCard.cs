using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A state shown instead of results: a big title, a wrapped text, a moving bar while work
    /// goes on, and a row of action buttons.
    /// </summary>
    public sealed class MessageCard : CardBase
    {
        private readonly List<FlatButton> actions = new List<FlatButton>();
        // Made here, not in the constructor: the base constructor may already raise the events
        // that look at it.
        private readonly Timer timer = new Timer();
        private Tone tone = Tone.Info;
        private string heading;
        private string text;
        private bool busy;
        private int phase;

        public MessageCard(Theme t) : base(t)
        {
            timer.Interval = 30;
            timer.Tick += delegate
            {
                phase = (phase + 2) % 100;
                Invalidate(BusyRect(Width));
            };
        }

        /// <summary>Replaces everything on the card; earlier action buttons are removed.</summary>
        public void Set(Tone tone, string title, string text, bool busy)
        {
            this.tone = tone;
            heading = title;
            this.text = text;
            this.busy = busy;
            SuspendLayout();
            foreach (FlatButton b in actions)
            {
                Controls.Remove(b);
                b.Dispose();
            }
            actions.Clear();
            ResumeLayout(false);
            UpdateTimer();
            Invalidate();
        }

        public void AddAction(string label, ButtonKind kind, string glyph, Action action)
        {
            var b = new FlatButton(T, label, kind);
            b.Glyph = glyph;
            b.Click += delegate { if (action != null) action(); };
            AddButton(b);
            actions.Add(b);
            LayoutChildren();
            Invalidate();
        }

        // The title wraps on a narrow card rather than losing its end.
        private int HeadingHeight(int width)
        {
            int line = Ui.Measure("Ag", T.Big).Height;
            return Math.Max(line, Ui.WrappedHeight(heading, T.Big, Math.Max(10, width - Pad * 2 - MarkWidth)));
        }

        private int MarkWidth
        {
            get { return T.S(24); }
        }

        private int TextTop(int width)
        {
            return Pad + HeadingHeight(width) + T.S(8);
        }

        private int TextHeight(int width)
        {
            return Ui.WrappedHeight(text, T.Body, Math.Max(10, width - Pad * 2));
        }

        // The moving bar's track, under the text; empty when not busy.
        private Rectangle BusyRect(int width)
        {
            if (!busy)
                return Rectangle.Empty;
            int w = Math.Min(T.S(360), Math.Max(10, width - Pad * 2));
            return new Rectangle(Pad, TextTop(width) + TextHeight(width) + T.S(18), w, T.S(6));
        }

        // Where the buttons go: a row under the text (or the bar), wrapping when narrow.
        private List<Point> ButtonPlaces(int width, out int bottom)
        {
            var places = new List<Point>();
            int top = busy ? BusyRect(width).Bottom : TextTop(width) + TextHeight(width);
            bottom = top;
            if (actions.Count == 0)
                return places;
            int x = Pad, y = top + T.S(18), rowH = 0, gap = T.S(10);
            foreach (FlatButton b in actions)
            {
                if (x > Pad && x + b.Width > width - Pad)
                {
                    x = Pad;
                    y += rowH + gap;
                    rowH = 0;
                }
                places.Add(new Point(x, y));
                x += b.Width + gap;
                rowH = Math.Max(rowH, b.Height);
            }
            bottom = y + rowH;
            return places;
        }

        public override int MeasureHeight(int width)
        {
            int bottom;
            ButtonPlaces(width, out bottom);
            return bottom + Pad;
        }

        protected override void LayoutChildren()
        {
            int bottom;
            List<Point> places = ButtonPlaces(Width, out bottom);
            for (int i = 0; i < places.Count; i++)
                actions[i].Location = places[i];
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(10, Width - Pad * 2);
            float d = T.F(12);
            int line = Ui.Measure("Ag", T.Big).Height;
            using (var brush = new SolidBrush(Palette.Of(tone)))
                g.FillEllipse(brush, Pad, Pad + (line - d) / 2f, d, d);
            Ui.Wrapped(g, heading, T.Big, Palette.Text, new Rectangle(Pad + MarkWidth, Pad, inner - MarkWidth, HeadingHeight(Width)));
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(Pad, TextTop(Width), inner, TextHeight(Width)));
            if (busy)
            {
                Rectangle r = BusyRect(Width);
                Ui.Fill(g, Palette.Track, r, r.Height / 2f);
                // A third of the track slides across and starts again, clipped to the rounded track.
                float seg = r.Width / 3f;
                float x = r.Left - seg + (r.Width + seg) * phase / 100f;
                GraphicsState saved = g.Save();
                using (GraphicsPath track = Ui.Rounded(r, r.Height / 2f))
                {
                    g.SetClip(track, CombineMode.Intersect);
                    Ui.Fill(g, Palette.Of(tone), new RectangleF(x, r.Top, seg, r.Height), r.Height / 2f);
                }
                g.Restore(saved);
            }
        }

        // The animation runs only while the card is busy and on screen.
        private void UpdateTimer()
        {
            timer.Enabled = busy && Parent != null && Visible && IsHandleCreated;
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            UpdateTimer();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateTimer();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateTimer();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            timer.Enabled = false;
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
