using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The kit's main window: a header (mark, product name, subtitle, buttons) over a
    /// scrolling column of cards.
    /// </summary>
    public abstract class AppWindow : Form
    {
        private readonly HeaderBar header;
        private readonly Panel column;
        private readonly ToolTip tips = new ToolTip();
        private CardBase[] shown = new CardBase[0];

        // Every card ever shown: the ones taken out of the column are still disposed with the
        // window.
        private readonly HashSet<CardBase> known = new HashSet<CardBase>();
        private int busy;
        private bool screenshotTaken;

        protected AppWindow(MarkStyle mark)
        {
            float dpi;
            // Graphics.DpiX rather than DeviceDpi, which Mono lacks.
            using (Graphics g = CreateGraphics())
                dpi = g.DpiX;
            T = new Theme(dpi > 0 ? dpi / 96f : 1f);

            Text = AppInfo.ProductName;
            // The kit scales everything itself through the theme.
            AutoScaleMode = AutoScaleMode.None;
            Font = T.Body;
            BackColor = Palette.Window;
            DoubleBuffered = true;
            // Keys reach OnKeyDown whichever control has the focus (F5 to refresh).
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            InitialSize = new Size(1100, 800);

            column = new Panel();
            column.Dock = DockStyle.Fill;
            column.AutoScroll = true;
            column.BackColor = Palette.Window;
            column.Resize += delegate { Relayout(); };

            header = new HeaderBar(T);
            header.Dock = DockStyle.Top;

            // Docking goes from the last control added to the first: the header takes the top,
            // the column the rest.
            Controls.Add(column);
            Controls.Add(header);
        }

        public Theme T { get; private set; }

        /// <summary>The client size at first show, in 96-dpi pixels; kept inside the screen.</summary>
        public Size InitialSize { get; set; }

        /// <summary>What the Privacy button shows.</summary>
        public string PrivacyText { get; set; }

        public HeaderBar Header
        {
            get { return header; }
        }

        public void SetSubtitle(string text)
        {
            header.Subtitle = text;
        }

        /// <summary>A button in the header, right-aligned after the ones added before it.</summary>
        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action click)
        {
            var b = new FlatButton(T, text, kind);
            b.Glyph = glyph;
            tips.SetToolTip(b, tooltip);
            b.Click += delegate { click(); };
            header.AddButton(b);
            return b;
        }

        /// <summary>The kit's two standard header buttons: the app's web page, and privacy.</summary>
        public void AddStandardButtons(string sitePage)
        {
            AddHeaderButton("Website", "\uE774", ButtonKind.Secondary, "Open this app's page on the web",
                delegate { Links.Open(this, SiteLinks.Page(sitePage)); });
            AddHeaderButton("Privacy", "\uE72E", ButtonKind.Secondary, "What this app does with your data",
                delegate
                {
                    MessageBox.Show(this, PrivacyText ?? string.Empty, AppInfo.ProductName,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
        }

        protected override void OnLoad(EventArgs e)
        {
            // Applied here rather than in the constructor, so a derived constructor's
            // InitialSize counts; never larger than the screen's working area.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Size frame = Size - ClientSize;
            int w = Math.Min(T.S(InitialSize.Width), area.Width - frame.Width);
            int h = Math.Min(T.S(InitialSize.Height), area.Height - frame.Height);
            ClientSize = new Size(w, h);
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            MinimumSize = new Size(Math.Min(area.Width, header.MinimumWidth + frame.Width), Math.Min(area.Height, T.S(360)));
            base.OnLoad(e);
        }

        /// <summary>Shows exactly these cards, in order, and scrolls to the top.</summary>
        public void ShowCards(params CardBase[] cards)
        {
            ShowCards(true, cards);
        }

        /// <summary>Shows exactly these cards, in order; resetScroll false keeps the scroll position.</summary>
        public void ShowCards(bool resetScroll, params CardBase[] cards)
        {
            shown = cards ?? new CardBase[0];
            column.SuspendLayout();
            // Cards no longer shown are only taken out: the window reuses them later.
            var keep = new HashSet<Control>(shown);
            for (int i = column.Controls.Count - 1; i >= 0; i--)
            {
                if (!keep.Contains(column.Controls[i]))
                    column.Controls.RemoveAt(i);
            }
            if (resetScroll)
                column.AutoScrollPosition = Point.Empty;
            for (int i = 0; i < shown.Length; i++)
            {
                CardBase card = shown[i];
                known.Add(card);
                if (card.Parent != column)
                    column.Controls.Add(card);
                // Tab goes through the cards' buttons in the order they are shown.
                card.TabIndex = i;
            }
            PlaceCards();
            column.ResumeLayout(true);
        }

        /// <summary>Measures and places the shown cards again, keeping the scroll position.</summary>
        public void Relayout()
        {
            column.SuspendLayout();
            PlaceCards();
            column.ResumeLayout(true);
        }

        private int ColumnMargin
        {
            get { return T.S(20); }
        }

        private int CardGap
        {
            get { return T.S(16); }
        }

        // Lays the cards out at this column width; with place false it only measures. Returns
        // the height of the whole column, margins included.
        private int Flow(int width, int left, int top, bool place)
        {
            int y = top;
            int i = 0;
            int minTile = T.S(230);
            while (i < shown.Length)
            {
                if (i > 0)
                    y += CardGap;
                if (!(shown[i] is StatCard))
                {
                    int h = shown[i].MeasureHeight(width);
                    if (place)
                        shown[i].Bounds = new Rectangle(left, y, width, h);
                    y += h;
                    i++;
                    continue;
                }
                // A run of stat tiles shares rows of equal widths, as few rows as the minimum
                // tile width allows, with the tiles spread evenly over them.
                int end = i;
                while (end < shown.Length && shown[end] is StatCard)
                    end++;
                int n = end - i;
                int fit = Math.Max(1, Math.Min(n, (width + CardGap) / (minTile + CardGap)));
                int rows = (n + fit - 1) / fit;
                int perRow = (n + rows - 1) / rows;
                int tileW = (width - CardGap * (perRow - 1)) / perRow;
                for (int r = 0; r < rows; r++)
                {
                    if (r > 0)
                        y += CardGap;
                    int from = i + r * perRow, to = Math.Min(end, from + perRow);
                    int rowH = 0;
                    for (int k = from; k < to; k++)
                        rowH = Math.Max(rowH, shown[k].MeasureHeight(tileW));
                    if (place)
                    {
                        for (int k = from; k < to; k++)
                        {
                            // The last tile takes the pixels left over by the division.
                            int x = left + (k - from) * (tileW + CardGap);
                            int w = k == from + perRow - 1 ? left + width - x : tileW;
                            shown[k].Bounds = new Rectangle(x, y, w, rowH);
                        }
                    }
                    y += rowH;
                }
                i = end;
            }
            return y - top + ColumnMargin * 2;
        }

        private void PlaceCards()
        {
            if (shown.Length == 0)
            {
                column.AutoScrollMinSize = Size.Empty;
                return;
            }
            // The scroll bar's width is taken off up front when the cards will not fit, so no
            // card goes under it.
            int full = column.Width;
            int width = full - ColumnMargin * 2;
            if (Flow(Math.Max(10, width), 0, 0, false) > column.Height)
                width -= SystemInformation.VerticalScrollBarWidth;
            width = Math.Max(10, width);
            // Very wide windows keep a readable column, centred.
            int max = T.S(1400);
            int left = ColumnMargin;
            if (width > max)
            {
                left += (width - max) / 2;
                width = max;
            }
            Point scroll = column.AutoScrollPosition;
            // Positions inside a scrolled panel are relative to what is shown, hence the offset.
            int total = Flow(width, left + scroll.X, ColumnMargin + scroll.Y, true);
            column.AutoScrollMinSize = new Size(0, total);
        }

        /// <summary>
        /// Runs work on a worker thread, then done (or failed) on the UI thread; nothing runs
        /// after the window is gone. Without quiet the window shows the busy cursor meanwhile.
        /// </summary>
        public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed, bool quiet = false)
        {
            if (!quiet)
            {
                busy++;
                UseWaitCursor = true;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                TResult result = default(TResult);
                Exception error = null;
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                Post(delegate
                {
                    if (!quiet && --busy == 0)
                        UseWaitCursor = false;
                    if (error != null)
                    {
                        if (failed != null)
                            failed(error);
                    }
                    else if (done != null)
                    {
                        done(result);
                    }
                });
            });
        }

        // Runs the action on the UI thread, unless the window is closed by then.
        private void Post(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed)
                        action();
                });
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
                // The handle went away between the check and the call.
            }
        }

        /// <summary>
        /// Tells the kit the window shows its real content. With "--screenshot FILE" the first
        /// call saves the window as a PNG and closes it; otherwise nothing happens.
        /// </summary>
        public void ContentReady()
        {
            if (screenshotTaken || KitProgram.ScreenshotFile == null)
                return;
            screenshotTaken = true;
            // Posted, so the layout and state changes of the current call are done first.
            Post(SaveScreenshot);
        }

        private void SaveScreenshot()
        {
            using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(BackColor);
                Render(this, bitmap, Point.Empty, new Rectangle(Point.Empty, ClientSize));
                bitmap.Save(KitProgram.ScreenshotFile, ImageFormat.Png);
            }
            Close();
        }

        // Draws each visible child into the bitmap at its place in the window, children after
        // their parent and clipped to it. Mono's DrawToBitmap draws one control without its
        // children, so the tree is walked here (on .NET a child is simply drawn twice).
        private static void Render(Control parent, Bitmap target, Point origin, Rectangle clip)
        {
            for (int i = parent.Controls.Count - 1; i >= 0; i--)
            {
                Control c = parent.Controls[i];
                if (!c.Visible || c.Width <= 0 || c.Height <= 0)
                    continue;
                var at = new Rectangle(origin.X + c.Left, origin.Y + c.Top, c.Width, c.Height);
                Rectangle visible = Rectangle.Intersect(at, clip);
                if (visible.IsEmpty)
                    continue;
                using (var part = new Bitmap(c.Width, c.Height, PixelFormat.Format32bppArgb))
                {
                    c.DrawToBitmap(part, new Rectangle(0, 0, c.Width, c.Height));
                    using (Graphics g = Graphics.FromImage(target))
                    {
                        g.SetClip(visible);
                        g.DrawImageUnscaled(part, at.Location);
                    }
                }
                Rectangle inner = c.ClientRectangle;
                inner.Offset(at.Location);
                Render(c, target, at.Location, Rectangle.Intersect(visible, inner));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tips.Dispose();
                foreach (CardBase card in known)
                {
                    if (card.Parent == null)
                        card.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>The window's header: the mark, the product name, a subtitle and the buttons.</summary>
    public sealed class HeaderBar : Control
    {
        private readonly Theme t;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private string subtitle;

        internal HeaderBar(Theme theme)
        {
            t = theme;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Palette.Card;
            Height = t.S(72);
        }

        internal string Subtitle
        {
            get { return subtitle; }
            set
            {
                subtitle = value;
                Invalidate();
            }
        }

        /// <summary>Gives a header button new text and lays the buttons out again.</summary>
        public void Relabel(FlatButton button, string text)
        {
            button.SetText(text);
            LayoutButtons();
            Invalidate();
        }

        internal void AddButton(FlatButton b)
        {
            buttons.Add(b);
            Controls.Add(b);
            LayoutButtons();
        }

        private int MarkSize
        {
            get { return t.S(40); }
        }

        private int TextLeft
        {
            get { return t.S(20) + MarkSize + t.S(14); }
        }

        private int ButtonsWidth
        {
            get
            {
                int w = 0;
                foreach (FlatButton b in buttons)
                    w += b.Width + t.S(8);
                return Math.Max(0, w - t.S(8));
            }
        }

        /// <summary>Room for the mark, a bit of the name and every button.</summary>
        internal int MinimumWidth
        {
            get { return TextLeft + t.S(140) + t.S(20) + ButtonsWidth + t.S(20); }
        }

        // Buttons keep the order they were added, as a group against the right edge.
        private void LayoutButtons()
        {
            int x = Width - t.S(20) - ButtonsWidth;
            foreach (FlatButton b in buttons)
            {
                b.Location = new Point(x, (Height - b.Height) / 2);
                x += b.Width + t.S(8);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutButtons();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Palette.Border, 1))
                g.DrawLine(pen, 0, Height - 1, Width, Height - 1);

            var box = new RectangleF(t.S(20), (Height - MarkSize) / 2f, MarkSize, MarkSize);
            PaintMark(g, box);

            int room = Width - TextLeft - t.S(20) - (buttons.Count > 0 ? ButtonsWidth + t.S(20) : 0);
            string name = AppInfo.ProductName;
            int nameH = Ui.Measure("Ag", t.BodyBold).Height;
            int subH = string.IsNullOrEmpty(subtitle) ? 0 : Ui.Measure("Ag", t.Small).Height + t.S(2);
            int y = (Height - nameH - subH) / 2;
            Ui.TextFit(g, name, t.BodyBold, Palette.Text, TextLeft, y, room);
            if (subH > 0)
                Ui.TextFit(g, subtitle, t.Small, Palette.Muted, TextLeft, y + nameH + t.S(2), room);
        }

        private void PaintMark(Graphics g, RectangleF box)
        {
            Ui.Fill(g, Palette.Indigo, box, t.F(10));
            // Three arcs over a dot, all from one centre near the bottom of the square.
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height * 0.72f;
            using (var pen = new Pen(Color.White, t.F(3)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                foreach (float r in new[] { box.Width * 0.46f, box.Width * 0.31f, box.Width * 0.16f })
                    g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, 225, 90);
            }
            float d = t.F(5);
            using (var brush = new SolidBrush(Color.White))
                g.FillEllipse(brush, cx - d / 2f, cy - d / 2f, d, d);
        }
    }
}
