/*
 * Borderless dark-themed modal dialog with two modes: an alert with a single button, and a yes/no
 * confirmation. Each constructor measures the message at a 290px wrap width and derives the form
 * height from it. It then places the header, a drawn icon bitmap, the message label and the
 * buttons at offsets computed from that height. BuildHeader must run after the form size is set,
 * because it positions the close button from Width. The static Show and Confirm wrap construction,
 * ShowDialog and disposal, and return the DialogResult that a button handler set before closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace dravofen
{
    public class DarkMessageBox : Form
    {
        /// <summary>
        /// Win32 imports used only by DragForm.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Palette shared by both modes; C_ACCENT also marks the window border, the accent buttons
        /// and the question icon.
        /// </summary>
        private static readonly Color C_BG    = Color.FromArgb(13,  14, 26);
        private static readonly Color C_PANEL = Color.FromArgb(20,  22, 40);
        private static readonly Color C_ACCENT= Color.FromArgb(99, 102,241);
        private static readonly Color C_TEXT  = Color.FromArgb(226,232,240);
        private static readonly Color C_MUTED = Color.FromArgb(100,116,139);

        /// <summary>
        /// Static, so every dialog instance and its labels and buttons share these three Font
        /// objects.
        /// </summary>
        private static readonly Font F_TITLE = new Font("맑은 고딕", 10f, FontStyle.Bold);
        private static readonly Font F_TEXT  = new Font("맑은 고딕", 9.5f);
        private static readonly Font F_BTN   = new Font("맑은 고딕", 9.5f, FontStyle.Bold);

        private Panel  pnlHeader;
        private Label  lblTitle;
        private Button btnClose;
        private Label  lblMessage;
        private PictureBox picIcon;
        private Button btnOk;

        // ── 알림 모드 (확인 버튼만) ────────────────────────────
        public DarkMessageBox(string message, string title)
        {
            // Measured wrapped at the label's own 290px width; the 1000px height only caps the
            // measurement. The label gets 8px more than the text, and at least 62px.
            Size textMaxSize = new Size(290, 1000);
            Size textSize    = TextRenderer.MeasureText(message, F_TEXT, textMaxSize, TextFormatFlags.WordBreak);
            int  msgHeight   = Math.Max(62, textSize.Height + 8);
            // Header 35 + gap 19 + message + button 30 + margin 25. A short message gives 62, so
            // 171, raised to 175; text 100px tall gives msgHeight 108 and a height of 217.
            int  fixedHeight = 35 + 19 + msgHeight + 30 + 25;
            this.Size = new Size(400, Math.Max(175, fixedHeight));
            this.BackColor       = C_BG;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition   = FormStartPosition.CenterParent;
            this.ShowInTaskbar   = false;
            // DrawRectangle covers width + 1 pixels, so Width - 1 and Height - 1 keep the 1px
            // accent border inside the form.
            this.Paint += (s, e) =>
            {
                using var pen = new Pen(C_ACCENT, 1f);
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            // Called after Size is set, since BuildHeader reads Width to place the close button;
            // false selects the alert default title and a Cancel result for the close button.
            BuildHeader(title, false);

            // Centres the 40px icon on the message area: with msgHeight 62, 54 + 11 = 65.
            int iconY = 35 + 19 + (msgHeight - 40) / 2;
            picIcon = new PictureBox
            {
                Location  = new Point(22, iconY),
                Size      = new Size(40, 40),
                SizeMode  = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // The warning icon is drawn at runtime as an amber triangle. The mark is painted in
            // the background colour so it looks cut out, and its text box starts at y 11 to sit it
            // in the wider lower part of the triangle.
            var warnBmp = new Bitmap(40, 40);
            using (var gw = Graphics.FromImage(warnBmp))
            {
                gw.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var bW = new SolidBrush(Color.FromArgb(245, 158, 11));
                gw.FillPolygon(bW, new[] { new PointF(20, 4), new PointF(3, 36), new PointF(37, 36) });
                using var bBg = new SolidBrush(C_BG);
                using var fw  = new Font("맑은 고딕", 16f, FontStyle.Bold);
                var sfw = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                gw.DrawString("!", fw, bBg, new RectangleF(0, 11, 40, 25), sfw);
            }
            picIcon.Image = warnBmp;
            Controls.Add(picIcon);

            // Fixed size instead of AutoSize, so MiddleLeft centres short text vertically in the
            // minimum height while longer text fills the measured height.
            lblMessage = new Label
            {
                Text      = message,
                Font      = F_TEXT,
                ForeColor = C_TEXT,
                Location  = new Point(78, 35 + 19),
                Size      = new Size(290, msgHeight),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Controls.Add(lblMessage);

            // 47px from the bottom: at height 175 the 30px button spans 128 to 158, and its x of
            // Width - 105 = 295 leaves 20px to its right.
            int btnY = this.Height - 47;
            btnOk    = MakeButton("확인", new Point(Width - 105, btnY), new Size(85, 30), true);
            // DialogResult is set before Close so that ShowDialog returns OK.
            btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnOk);
        }

        // ── 확인 모드 (예 / 아니오) ────────────────────────────
        public DarkMessageBox(string message, string title, bool confirm)
        {
            Size textMaxSize = new Size(290, 1000);
            Size textSize    = TextRenderer.MeasureText(message, F_TEXT, textMaxSize, TextFormatFlags.WordBreak);
            int  msgHeight   = Math.Max(75, textSize.Height + 8);
            // Header 35 + gap 15 + message + button 32 + margin 30. A short message gives
            // msgHeight 75, so 187, raised to 190. The buttons then sit at 190 - 49 = 141.
            int  fixedHeight = 35 + 15 + msgHeight + 32 + 30;
            this.Size = new Size(400, Math.Max(190, fixedHeight));
            this.BackColor       = C_BG;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition   = FormStartPosition.CenterParent;
            this.ShowInTaskbar   = false;
            this.Paint += (s, e) =>
            {
                using var pen = new Pen(C_ACCENT, 1f);
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };

            BuildHeader(title, true);

            // Same centring for the 46px icon. With msgHeight 75: 50 + 14 = 64.
            int iconY = 35 + 15 + (msgHeight - 46) / 2;
            picIcon = new PictureBox
            {
                Location  = new Point(20, iconY),
                Size      = new Size(46, 46),
                SizeMode  = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // The circle is 44 wide, inset by 1 in the 46px bitmap, so the anti-aliased edge is
            // not cut off.
            var confirmBmp = new Bitmap(46, 46);
            using (var g = Graphics.FromImage(confirmBmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var bBlue = new SolidBrush(C_ACCENT);
                g.FillEllipse(bBlue, 1, 1, 44, 44);
                using var bW = new SolidBrush(Color.White);
                using var f = new Font("맑은 고딕", 22f, FontStyle.Bold);
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("?", f, bW, new RectangleF(0, 0, 46, 46), sf);
            }
            picIcon.Image = confirmBmp;
            Controls.Add(picIcon);

            lblMessage = new Label
            {
                Text      = message,
                Font      = F_TEXT,
                ForeColor = C_TEXT,
                Location  = new Point(78, 35 + 15),
                Size      = new Size(290, msgHeight),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Controls.Add(lblMessage);

            int btnY = this.Height - 49;

            // On the 400px form No spans 198 to 283 and Yes spans 293 to 378, a 10px gap; No uses
            // the plain MakeButton style.
            var btnNo = MakeButton("아니오", new Point(Width - 202, btnY), new Size(85, 32), false);
            btnNo.Click += (_, _) => { DialogResult = DialogResult.No; Close(); };
            Controls.Add(btnNo);

            // Yes is built inline rather than with MakeButton: a solid accent fill, no border, and
            // a lighter accent on hover.
            btnOk = new Button
            {
                Text      = "예",
                Size      = new Size(85, 32),
                Location  = new Point(Width - 107, btnY),
                FlatStyle = FlatStyle.Flat,
                BackColor = C_ACCENT,
                ForeColor = Color.White,
                Font      = F_BTN,
                Cursor    = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click      += (_, _) => { DialogResult = DialogResult.Yes; Close(); };
            btnOk.MouseEnter += (_, _) => btnOk.BackColor = Color.FromArgb(120, 123, 255);
            btnOk.MouseLeave += (_, _) => btnOk.BackColor = C_ACCENT;
            Controls.Add(btnOk);
        }

        // ── 공통 헤더 ──────────────────────────────────────────
        private void BuildHeader(string title, bool isConfirm)
        {
            // Docked to the top at 35px, the height both constructors add before the message gap.
            pnlHeader = new Panel { BackColor = C_PANEL, Dock = DockStyle.Top, Height = 35 };
            // Both the header and the title start DragForm on a left press; the close button has
            // no such handler, so pressing it only closes.
            pnlHeader.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };

            // A null or empty title falls back to the mode's default, so a caller that passes one
            // still gets a caption.
            lblTitle = new Label
            {
                Text      = string.IsNullOrEmpty(title) ? (isConfirm ? "확인" : "알림") : title,
                Font      = F_TITLE,
                ForeColor = C_TEXT,
                AutoSize  = true,
                Location  = new Point(12, 9),
                BackColor = Color.Transparent
            };
            lblTitle.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };

            // Width is already 400 here, so the button sits at x 370, 6px from the right edge.
            btnClose = new Button
            {
                Text      = "✕",
                Size      = new Size(24, 24),
                Location  = new Point(Width - 30, 5),
                FlatStyle = FlatStyle.Flat,
                ForeColor = C_MUTED,
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand,
                Font      = new Font("맑은 고딕", 8f, FontStyle.Bold)
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // In confirm mode the close button reports No, the same as the No button, so Confirm's
            // buttons yield only Yes or No. In alert mode it reports Cancel, unlike the OK button.
            var closeResult = isConfirm ? DialogResult.No : DialogResult.Cancel;
            btnClose.Click      += (_, _) => { DialogResult = closeResult; Close(); };
            btnClose.MouseEnter += (_, _) => { btnClose.BackColor = Color.FromArgb(220, 50, 47); btnClose.ForeColor = Color.White; };
            btnClose.MouseLeave += (_, _) => { btnClose.BackColor = Color.Transparent; btnClose.ForeColor = C_MUTED; };

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(btnClose);
            Controls.Add(pnlHeader);
        }

        /// <summary>
        /// Outlined button on the dark fill 38,42,68. With accent set it gets the accent border and
        /// a hover that fills with the accent; otherwise it gets a grey border and a slightly
        /// lighter hover. MouseLeave restores the same fill in both cases.
        /// </summary>
        private Button MakeButton(string text, Point loc, Size size, bool accent)
        {
            var btn = new Button
            {
                Text      = text,
                Size      = size,
                Location  = loc,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(38, 42, 68),
                ForeColor = accent ? C_TEXT : C_MUTED,
                Font      = F_BTN,
                Cursor    = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize  = 1;
            btn.FlatAppearance.BorderColor = accent ? C_ACCENT : Color.FromArgb(60, 65, 90);
            if (accent)
            {
                btn.MouseEnter += (_, _) => { btn.BackColor = C_ACCENT; btn.ForeColor = Color.White; };
                btn.MouseLeave += (_, _) => { btn.BackColor = Color.FromArgb(38, 42, 68); btn.ForeColor = C_TEXT; };
            }
            else
            {
                btn.MouseEnter += (_, _) => { btn.BackColor = Color.FromArgb(55, 60, 90); btn.ForeColor = C_TEXT; };
                btn.MouseLeave += (_, _) => { btn.BackColor = Color.FromArgb(38, 42, 68); btn.ForeColor = C_MUTED; };
            }
            return btn;
        }

        /// <summary>
        /// Releases the mouse capture that the pressed control took, then sends this form's handle
        /// the given message. It is reached only from left presses on the header panel and the
        /// title label.
        /// </summary>
        private void DragForm()
        {
            ReleaseCapture();
            SendMessage(this.Handle, 0xA1, 0x2, 0);
        }

        /// <summary>알림 모드 - 확인만</summary>
        public static DialogResult Show(IWin32Window owner, string message, string title = "알림")
        {
            // The using disposes the form once ShowDialog returns; the result is whatever a button
            // handler set before Close.
            using var dlg = new DarkMessageBox(message, title);
            return dlg.ShowDialog(owner);
        }

        /// <summary>확인 모드 - 예 / 아니오, DialogResult.Yes 또는 DialogResult.No 반환</summary>
        public static DialogResult Confirm(IWin32Window owner, string message, string title = "확인")
        {
            // The named argument selects the three-parameter yes/no constructor; the dialog is
            // then shown and disposed the same way as in Show.
            using var dlg = new DarkMessageBox(message, title, confirm: true);
            return dlg.ShowDialog(owner);
        }
    }
}
