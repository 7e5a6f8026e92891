/*
 * An on-screen keyboard drawn over a Terminal control. It lays out key rectangles in one of three
 * layouts (compact, shifted and unshifted), paints them onto a shadow bitmap, and composites that
 * bitmap, with one color made transparent, over the slice of the terminal's bitmap it covers.
 * Pressing a key sends bytes through the VT100 that owns the Terminal, or toggles control, shift,
 * compact layout or outline drawing. Pressing elsewhere drags the control within its parent. Any
 * layout or font change runs InitButtons, CorrectLocation and PrepareShadowBitmap in turn, so
 * size, position and picture stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace zaTelnet
{
    public class Kbrd : UserControl
    {
        private IContainer components;
        private Font fnt;

        private int fontSize;
        /// <summary>
        /// Row height and key width, measured from the letter M in the current font. The key width
        /// adds 8 pixels of padding.
        /// </summary>
        private int fntHeight;
        private int fntWidth;
        /// <summary>
        /// Right and bottom extent of the current layout in pixels, set by InitButtons.
        /// CorrectLocation sizes the control one pixel larger in each direction.
        /// </summary>
        public int maxX;
        public int maxY;
        private bool isShift;
        public bool isSmall;
        public bool isCtrl;

        /// <summary>
        /// Key rectangles in layout order. Hit testing acts on the first rectangle that contains
        /// the point.
        /// </summary>
        private List<KeyBtn> btnList = new List<KeyBtn>();
        /// <summary>
        /// Both work bitmaps have a fixed size of 400 by 300 pixels, so drawing only covers that
        /// area.
        /// </summary>
        private Bitmap bmp = new Bitmap(400, 300);
        private Bitmap bmpShadow = new Bitmap(400, 300);
        private Brush brsh = new SolidBrush(Color.Black);
        private Brush brshWhite = new SolidBrush(Color.White);
        private Brush brshRed = new SolidBrush(Color.Red);
        public bool isClear = true;
        /// <summary>
        /// The constructor sets a color key that makes LightGray pixels of the shadow bitmap
        /// transparent, so the terminal shows through between keys.
        /// </summary>
        private ImageAttributes ima = new ImageAttributes();
        private Point ptMouseOld = new Point(0, 0);
        public DrawDelegate OnDraw;

        /// <summary>
        /// The font must exist before InitButtons measures it. While Parent is still null,
        /// CorrectLocation leaves the size and position unchanged.
        /// </summary>
        public Kbrd()
        {
            fontSize = 8;
            fnt = new Font(System.Drawing.FontFamily.GenericMonospace, fontSize, FontStyle.Regular);
            InitializeComponent();
            ima.SetColorKey(Color.LightGray, Color.LightGray);
            OnDraw = new DrawDelegate(this.Redraw);
            InitButtons();
            CorrectLocation();
            PrepareShadowBitmap();
        }

        /// <summary>
        /// Only a changed value rebuilds anything. The old font is disposed, then the layout,
        /// position and shadow bitmap are regenerated before the repaint.
        /// </summary>
        public int FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                if (fontSize != value)
                {
                    fontSize = value;
                    fnt.Dispose();
                    fnt = new Font(System.Drawing.FontFamily.GenericMonospace, fontSize, FontStyle.Regular);
                    InitButtons();
                    CorrectLocation();
                    PrepareShadowBitmap();
                    Redraw();
                }
            }
        }

        public delegate void DrawDelegate();

        /// <summary>
        /// Sizes the control to the layout and keeps it inside the parent Terminal. A negative
        /// coordinate is first moved to 0, then any overhang past the parent's right or bottom edge
        /// is subtracted. For example, a 200-wide keyboard at X 100 in a 240-wide parent overhangs
        /// by 60 and moves to X 40. Does nothing without a parent.
        /// </summary>
        public void CorrectLocation()
        {
            if (this.Parent != null)
            {
                Size = new Size(maxX + 1, maxY + 1);
                Size size = ((Terminal)Parent).Size;

                int x = Location.X;
                int y = Location.Y;
                if (x > 0) x = 0;
                if (y > 0) y = 0;
                Location = new Point(Location.X - x, Location.Y - y);

                x = Location.X + Size.Width - size.Width;
                y = Location.Y + Size.Height - size.Height;
                if (x < 0) x = 0;
                if (y < 0) y = 0;
                if (x > 0 || y > 0)
                {
                    Location = new Point(Location.X - x, Location.Y - y);
                }
            }
        }

        /// <summary>
        /// Draws every key onto a LightGray background that the color key later makes transparent.
        /// Outline mode uses white ellipse outlines and white captions; filled mode uses white
        /// ellipses and black captions. Each caption sits 4 pixels right of its key's left edge,
        /// and a white border frames the layout bounds.
        /// </summary>
        private void PrepareShadowBitmap()
        {
            Graphics g = Graphics.FromImage(bmpShadow);
            g.Clear(Color.LightGray);
            foreach (KeyBtn kb in btnList)
            {
                if (isClear)
                {
                    g.DrawEllipse(Pens.White, kb.rect);
                    g.DrawString(kb.caption, fnt, brshWhite, kb.rect.X + 4, kb.rect.Y);
                }
                else
                {
                    g.FillEllipse(brshWhite, kb.rect);
                    g.DrawString(kb.caption, fnt, brsh, kb.rect.X + 4, kb.rect.Y);
                }
                g.DrawRectangle(Pens.White, 0, 0, maxX, maxY);
            }
            g.Dispose();
        }

        /// <summary>
        /// Rebuilds btnList for the current mode, and compact mode takes precedence over shift.
        /// Each row starts at x 0 and advances x by each key's width; y moves down one row height
        /// per row. maxX keeps the widest row and maxY the bottom of the last row. Widths are
        /// multiples of the key width truncated to int, so with a key width of 14 a 1.5 key is 21
        /// pixels wide. The compact layout leaves one empty key width at the start of its first
        /// row.
        /// </summary>
        private void InitButtons()
        {
            Int32 x = 0;
            Int32 y = 0;
            maxX = 0;
            maxY = 0;
            if (isSmall)
            {
                y = 0;
                btnList.Clear();
                Graphics g = this.CreateGraphics();
                SizeF szf = g.MeasureString("M", fnt);
                g.Dispose();
                fntHeight = (Int32)szf.Height;
                fntWidth = (Int32)szf.Width + 8;
                x = fntWidth;
                AddStatKey(ref x, y, 1, "↕");
                AddSpecKey(ref x, y, 1, new byte[] { 22 }, "▼");
                AddSpecKey(ref x, y, 1, new byte[] { 27, 118 }, "▲");
                AddSpecKey(ref x, y, 1, new byte[] { 9 }, "↔");
                maxX = Math.Max(maxX, x);

                x = 0;
                y += fntHeight;
                AddSpecKey(ref x, y, 1, new byte[] { 27, 0x4F, 0x41 }, "↑");
                AddSpecKey(ref x, y, 1, new byte[] { 27, 0x4F, 0x42 }, "↓");
                AddSpecKey(ref x, y, 1, new byte[] { 27, 0x4F, 0x44 }, "←");
                AddSpecKey(ref x, y, 1, new byte[] { 27, 0x4F, 0x43 }, "→");
                AddSpecKey(ref x, y, 1, new byte[] { 13 }, "┘");
                maxX = Math.Max(maxX, x);
                maxY = y + fntHeight;
                CorrectLocation();
                return;
            }
            if (isShift)
            {
                btnList.Clear();
                Graphics g = this.CreateGraphics();
                SizeF szf = g.MeasureString("M", fnt);
                g.Dispose();
                fntHeight = (Int32)szf.Height;
                fntWidth = (Int32)szf.Width + 8;
                AddRegKeys(ref x, y, "~!@#$%^&*()_+");
                AddSpecKey(ref x, y, 1, new byte[] { 8 }, "◄");
                maxX = Math.Max(maxX, x);

                x = 0;
                y += fntHeight;
                AddSpecKey(ref x, y, 1.5f, new byte[] { 9 }, "tb");
                AddRegKeys(ref x, y, "QWERTYUIOP{}");
                maxX = Math.Max(maxX, x);

                x = 0;
                y += fntHeight;
                AddSpecKey(ref x, y, 2, new byte[] { 0x1b }, "eSc");
                AddRegKeys(ref x, y, "ASDFGHJKL:\"|");
                maxX = Math.Max(maxX, x);

                x = 0;
                y += fntHeight;
                AddStatKey(ref x, y, 2.5f, "shf");
                AddRegKeys(ref x, y, "ZXCVBNM<>?");
                AddSpecKey(ref x, y, 1.5f, new byte[] { 13 }, "CR");
                maxX = Math.Max(maxX, x);

                x = 0;
                y += fntHeight;
                AddStatKey(ref x, y, 1.5f, "ct");
                AddSpecKey(ref x, y, 2.5f, new byte[] { 32 }, " ");
                AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x41 }, "↑");
                AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x42 }, "↓");
                AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x44 }, "←");
                AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x43 }, "→");
                AddSpecKey(ref x, y, 1, new byte[] { 27, 118 }, "▲");
                AddSpecKey(ref x, y, 1, new byte[] { 22 }, "▼");
                AddStatKey(ref x, y, 1, "◊");
                AddStatKey(ref x, y, 1, "↕");
                AddStatKey(ref x, y, 1, "⌂");
                maxX = Math.Max(maxX, x);
                maxY = y + fntHeight;
                CorrectLocation();
                return;
            }

            btnList.Clear();
            Graphics gg = this.CreateGraphics();
            SizeF sz = gg.MeasureString("M", fnt);
            gg.Dispose();
            fntHeight = (Int32)sz.Height;
            fntWidth = (Int32)sz.Width + 8;
            AddRegKeys(ref x, y, "`1234567890-=");
            AddSpecKey(ref x, y, 1, new byte[] { 8 }, "◄");
            maxX = Math.Max(maxX, x);

            x = 0;
            y += fntHeight;
            AddSpecKey(ref x, y, 1.5f, new byte[] { 9 }, "tb");
            AddRegKeys(ref x, y, "qwertyuiop[]");
            maxX = Math.Max(maxX, x);

            x = 0;
            y += fntHeight;
            AddSpecKey(ref x, y, 2, new byte[] { 0x1b }, "eSc");
            AddRegKeys(ref x, y, "asdfghjkl;'\\");
            maxX = Math.Max(maxX, x);

            x = 0;
            y += fntHeight;
            AddStatKey(ref x, y, 2.5f, "shf");
            AddRegKeys(ref x, y, "zxcvbnm,./");
            AddSpecKey(ref x, y, 1.5f, new byte[] { 13 }, "CR");
            maxX = Math.Max(maxX, x);

            x = 0;
            y += fntHeight;
            AddStatKey(ref x, y, 1.5f, "ct");
            AddSpecKey(ref x, y, 2.5f, new byte[] { 32 }, " ");
            AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x41 }, "↑");
            AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x42 }, "↓");
            AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x44 }, "←");
            AddSpecKey(ref x, y, 1, new byte[] { 0x1b, 0x4F, 0x43 }, "→");
            AddSpecKey(ref x, y, 1, new byte[] { 27, 118 }, "▲");
            AddSpecKey(ref x, y, 1, new byte[] { 22 }, "▼");
            AddStatKey(ref x, y, 1, "◊");
            AddStatKey(ref x, y, 1, "↕");
            AddStatKey(ref x, y, 1, "⌂");
            maxX = Math.Max(maxX, x);
            maxY = y + fntHeight;
            CorrectLocation();
        }

        /// <summary>
        /// Special keys carry a fixed byte sequence to send. Through the ref x, each Add method
        /// places the next key directly to the right of the last one.
        /// </summary>
        private void AddSpecKey(ref Int32 x, Int32 y, float width, Byte[] msg, String caption)
        {
            KeyBtn kb = new KeyBtn(x, y, (int)(fntWidth * width), fntHeight, msg, caption);
            btnList.Add(kb);
            x += (int)(fntWidth * width);
        }

        /// <summary>
        /// State keys are built without a byte sequence. MyKeyPress recognises them by caption, so
        /// captions here must match the comparisons there.
        /// </summary>
        private void AddStatKey(ref Int32 x, Int32 y, float width, String caption)
        {
            KeyBtn kb = new KeyBtn(x, y, (int)(fntWidth * width), fntHeight, caption);
            btnList.Add(kb);
            x += (int)(fntWidth * width);
        }

        private void AddRegKeys(ref Int32 x, Int32 y, String keysName)
        {
            foreach (char c in keysName)
            {
                AddRegularKey(ref x, y, c.ToString());
            }
        }

        /// <summary>
        /// A regular key uses its character as both value and caption and is one key width wide.
        /// </summary>
        private void AddRegularKey(ref Int32 x, Int32 y, String val)
        {
            KeyBtn kb = new KeyBtn(x, y, fntWidth, fntHeight, val, val);
            btnList.Add(kb);
            x += fntWidth;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics);
        }

        /// <summary>
        /// Copies the part of the terminal bitmap under the keyboard into the work bitmap, found
        /// from Location minus the terminal's OffsetX and OffsetY. It then overlays the shadow
        /// bitmap with LightGray transparent and draws the result. If Parent is missing or is not a
        /// Terminal, the catch just clears the control to black.
        /// </summary>
        private void Draw(Graphics g)
        {
            Bitmap tbmp;
            int tox = 0;
            int toy = 0;
            try
            {
                Terminal t = (Terminal)Parent;
                tbmp = t.bmp;
                tox = t.OffsetX;
                toy = t.OffsetY;
            }
            catch
            {
                g.Clear(Color.Black);
                return;
            }
            Graphics gi = Graphics.FromImage(bmp);
            gi.Clear(Color.Black);
            gi.DrawImage(tbmp,
                0, 0,
                new Rectangle(Location.X - tox, Location.Y - toy, Width, Height),
                GraphicsUnit.Pixel);

            gi.DrawImage(bmpShadow,
                new Rectangle(0, 0, bmpShadow.Width, bmpShadow.Height),
                0, 0,
                bmp.Width, bmp.Height,
                GraphicsUnit.Pixel,
                ima);
            gi.Dispose();

            g.DrawImage(bmp, 0, 0);
        }

        public void Redraw()
        {
            // Paints at once, outside the normal paint cycle; FontSize calls it after rebuilding.
            using (Graphics g = this.CreateGraphics()) Draw(g);
        }

        /// <summary>
        /// A press on a key acts at once and never starts a drag. A press on empty space records
        /// the screen point and captures the mouse so that MouseMove can drag the keyboard.
        /// </summary>
        private void Kbrd_MouseDown(object sender, MouseEventArgs e)
        {
            foreach (KeyBtn kb in btnList)
            {
                if (kb.rect.Contains(e.X, e.Y))
                {
                    Capture = false;
                    MyKeyPress(kb);
                    return;
                }
            }
            ptMouseOld = this.PointToScreen(new Point(e.X, e.Y));
            Capture = true;
        }

        /// <summary>
        /// Left empty so the background is not erased; Draw covers the whole control itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        private void Kbrd_MouseUp(object sender, MouseEventArgs e)
        {
            Capture = false;
        }

        /// <summary>
        /// Moves by the screen distance since the last move event and clamps the new Location to
        /// the parent's bounds. Screen coordinates are used because the control itself moves under
        /// the pointer, which would shift client coordinates.
        /// </summary>
        private void Kbrd_MouseMove(object sender, MouseEventArgs e)
        {
            if (Capture)
            {
                Point pt = new Point(e.X, e.Y);
                pt = this.PointToScreen(pt);
                Point ptOffs = new Point(pt.X - ptMouseOld.X, pt.Y - ptMouseOld.Y);
                ptOffs.X = Location.X + ptOffs.X;
                ptOffs.Y = Location.Y + ptOffs.Y;
                ptOffs.X = Math.Max(ptOffs.X, 0);
                ptOffs.Y = Math.Max(ptOffs.Y, 0);
                ptOffs.X = Math.Min(ptOffs.X, Parent.Width - Width);
                ptOffs.Y = Math.Min(ptOffs.Y, Parent.Height - Height);
                this.Location = ptOffs;
                ptMouseOld = pt;
            }
        }

        /// <summary>
        /// Turns a letter or one of [ ] @ \ ^ _ into a control code by subtracting 64 from its
        /// upper-case ASCII value. For example, c becomes C (67) and is sent as 3, and @ is sent as
        /// 0. Any other character sends nothing. The VT100 is reached as the parent of the parent
        /// Terminal.
        /// </summary>
        private void CtlProcess(string s)
        {
            if (s.Length == 1)
            {
                char c = s[0];
                c = Char.ToUpper(c);
                if (Char.IsLetter(c) || c == '[' || c == ']' || c == '@' || c == '\\' || c == '^' || c == '_')
                {
                    byte b = Encoding.ASCII.GetBytes(s.ToUpper())[0];
                    b -= 64;
                    VT100 vt = ((VT100)((Terminal)Parent).Parent);
                    vt.SocketSend(new byte[] { b });
                }
            }
        }

        /// <summary>
        /// Draws the key in red directly on screen, holds it for 200 ms on the calling thread, then
        /// draws it again in its normal colors. This bypasses the shadow bitmap.
        /// </summary>
        private void ShowPress(KeyBtn kb)
        {
            Graphics g = this.CreateGraphics();
            if (isClear)
            {
                g.DrawEllipse(Pens.Red, kb.rect);
                g.DrawString(kb.caption, fnt, brshRed, kb.rect.X + 4, kb.rect.Y);
            }
            else
            {
                g.FillEllipse(brshRed, kb.rect);
                g.DrawString(kb.caption, fnt, brshWhite, kb.rect.X + 4, kb.rect.Y);
            }
            Thread.Sleep(200);
            if (isClear)
            {
                g.DrawEllipse(Pens.White, kb.rect);
                g.DrawString(kb.caption, fnt, brshWhite, kb.rect.X + 4, kb.rect.Y);
            }
            else
            {
                g.FillEllipse(brshWhite, kb.rect);
                g.DrawString(kb.caption, fnt, brsh, kb.rect.X + 4, kb.rect.Y);
            }
            g.Dispose();
        }

        /// <summary>
        /// With control armed, a regular key sends one control code and disarms it; otherwise it
        /// sends its character bytes. Special keys send their stored bytes and also disarm control.
        /// Among state keys, ct toggles control and every other state key clears it before acting.
        /// </summary>
        private void MyKeyPress(KeyBtn kb)
        {
            ShowPress(kb);
            if (kb.state == KeyKind.REGULAR)
            {
                if (isCtrl)
                {
                    CtlProcess(kb.val);
                    isCtrl = false;
                    return;
                }
                Byte[] buff = new Byte[kb.val.Length];
                // Each character is turned into a byte by TConverter.CharToByte before sending.
                for (int i = 0; i < kb.val.Length; i++) buff[i] = TConverter.CharToByte(kb.val[i]);
                VT100 vt = ((VT100)((Terminal)Parent).Parent);
                vt.SocketSend(buff);
                return;
            }
            if (kb.state == KeyKind.SPECIAL)
            {
                isCtrl = false;
                VT100 vt = ((VT100)((Terminal)Parent).Parent);
                vt.SocketSend(kb.msg);
                return;
            }
            if (kb.caption == "ct")
            {
                isCtrl = !isCtrl;
                return;
            }
            isCtrl = false;
            if (kb.caption == "⌂")
            {
                VT100 vt = ((VT100)((Terminal)Parent).Parent);
                vt.Hide();
                return;
            }
            if (kb.caption == "◊")
            {
                isClear = !isClear;
                PrepareShadowBitmap();
                Refresh();
                return;
            }
            if (kb.caption == "↕")
            {
                // Toggling compact or shift changes the layout, so the buttons and shadow bitmap
                // are rebuilt before Refresh repaints.
                isSmall = !isSmall;
                InitButtons();
                PrepareShadowBitmap();
                Refresh();
                return;
            }
            if (kb.caption == "shf")
            {
                isShift = !isShift;
                InitButtons();
                PrepareShadowBitmap();
                Refresh();
                return;
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            //
            // Kbrd
            //
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            this.MouseDown += new MouseEventHandler(this.Kbrd_MouseDown);
            this.MouseMove += new MouseEventHandler(this.Kbrd_MouseMove);
            this.MouseUp += new MouseEventHandler(this.Kbrd_MouseUp);
            this.Name = "Kbrd";
            this.Size = new System.Drawing.Size(188, 33);
            this.ResumeLayout(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
