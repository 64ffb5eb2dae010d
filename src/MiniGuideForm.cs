/*
 * Shows a small borderless dialog with a fixed list of setup steps and a tip, in a dark theme with
 * an accent frame. The constructor sets up the window and calls BuildUI. BuildUI builds a
 * draggable header with a close button over a content area that holds one card. Step labels are
 * stacked top to bottom, each sized by measuring its wrapped text, and the tip panel follows the
 * last step. A left press on the header or title hands the window move to Windows through
 * DragForm.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace dravofen
{
    public class MiniGuideForm : Form
    {
        /// <summary>
        /// Theme colors and fonts are static, so every instance shares them and the form never
        /// disposes them.
        /// </summary>
        static readonly Color C_BG = Color.FromArgb(13, 14, 26);
        static readonly Color C_PANEL = Color.FromArgb(20, 22, 40);
        static readonly Color C_CARD = Color.FromArgb(28, 30, 54);
        static readonly Color C_ACCENT = Color.FromArgb(99, 102, 241);
        static readonly Color C_TEXT = Color.FromArgb(226, 232, 240);
        static readonly Color C_MUTED = Color.FromArgb(100, 116, 139);
        static readonly Font F_TITLE = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        static readonly Font F_BODY = new Font("맑은 고딕", 9.0f);
        static readonly Font F_TIP = new Font("맑은 고딕", 8.5f);

        /// <summary>
        /// Each string becomes one label, in this order; the leading digit is part of the text.
        /// </summary>
        static readonly string[] _steps = {
            "1  [버프 영역], [디버프 영역] 버튼 클릭",
            "2  [버프 영역] : 캐릭터 상태 목록 창 전체 영역 드래그 하여 캡처",
            "3  [디버프 영역] : 보스 체력 게이지바 전체 영역 드래그 하여 캡처",
            "4  [실시간 스캔] 버튼 클릭 시 스캔 시작."
        };

        const string TIP_TEXT = "처음 사용 시 캡처 영역 설정이 가장 중요합니다. 버프 아이콘 영역을 정확히 드래그 해주세요!";

        public MiniGuideForm()
        {
            this.Size = new Size(500, 360);
            BackColor = C_BG;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            this.DoubleBuffered = true;
            // With no system border, this 1-px accent frame marks the window edge. The 1-px padding
            // keeps the docked panels from covering it.
            Padding = new Padding(1);
            Paint += (s, e) => { using (var pen = new Pen(C_ACCENT, 1)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };
            BuildUI();
        }

        void BuildUI()
        {
            var pnlHeader = new Panel { BackColor = C_PANEL, Dock = DockStyle.Top, Height = 44 };
            // Both the header and the title label start a drag, since the label covers part of the
            // header and would otherwise take those presses.
            pnlHeader.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };
            pnlHeader.Paint += (s, e) =>
            {
                // A 1 px line on the header's bottom edge, fading from a translucent accent at the
                // left to transparent at the right.
                using (var b = new LinearGradientBrush(new Point(0, pnlHeader.Height - 1), new Point(pnlHeader.Width, pnlHeader.Height - 1), Color.FromArgb(80, C_ACCENT), Color.Transparent))
                    e.Graphics.FillRectangle(b, 0, pnlHeader.Height - 1, pnlHeader.Width, 1);
            };

            var lblTitle = new Label { Text = "미니 가이드  —  전빠 사용 설명서", Font = F_TITLE, ForeColor = C_TEXT, AutoSize = true, Location = new Point(14, 11), BackColor = Color.Transparent };
            lblTitle.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };

            var btnClose = new Button
            {
                Text = "✕",
                Size = new Size(28, 28),
                FlatStyle = FlatStyle.Flat,
                ForeColor = C_MUTED,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (_, _) => Close();
            // On hover the button turns red with white text; leaving restores the transparent,
            // muted look.
            btnClose.MouseEnter += (_, _) => { btnClose.BackColor = Color.FromArgb(220, 50, 47); btnClose.ForeColor = Color.White; };
            btnClose.MouseLeave += (_, _) => { btnClose.BackColor = Color.Transparent; btnClose.ForeColor = C_MUTED; };

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(btnClose);
            // The button starts at (0,0); each header layout puts it 8 px from the right and top
            // edges, so it follows width changes.
            pnlHeader.Layout += (_, _) => btnClose.Location = new Point(pnlHeader.Width - btnClose.Width - 8, 8);

            var pnlContent = new Panel { BackColor = C_BG, Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12) };
            // Dock.Fill must be added first so it's behind the Top-docked header
            Controls.Add(pnlContent);
            Controls.Add(pnlHeader);

            var pnlSteps = new Panel { BackColor = C_CARD, Dock = DockStyle.Fill };
            pnlSteps.Paint += (s, e) =>
            {
                // A faint 1 px border around the card and a 4 px accent bar down its left edge.
                using (var pen = new Pen(Color.FromArgb(30, C_MUTED), 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, pnlSteps.Width - 1, pnlSteps.Height - 1);
                using (var bar = new SolidBrush(C_ACCENT))
                    e.Graphics.FillRectangle(bar, 0, 0, 4, pnlSteps.Height);
            };

            pnlContent.Controls.Add(pnlSteps);

            // Running top of the next control inside the card.
            int y = 18;
            foreach (var step in _steps)
            {
                // The width leaves 18 px on each side. The height comes from the text wrapped at
                // that width: if it measures 32 px, the label is 36 tall and y advances by 50.
                var lbl = new Label { Text = step, Font = F_BODY, ForeColor = C_TEXT, Location = new Point(18, y), Size = new Size(pnlSteps.Width - 36, 0), BackColor = Color.Transparent, AutoSize = false };
                var ps = TextRenderer.MeasureText(step, lbl.Font, new Size(lbl.Width, 10000), TextFormatFlags.WordBreak);
                lbl.Height = ps.Height + 4;
                // Keeps the width in step with the card; the height stays as measured at build
                // time.
                pnlSteps.Resize += (s, e) => lbl.Width = pnlSteps.Width - 36;
                pnlSteps.Controls.Add(lbl);
                y += lbl.Height + 14;
            }

            y += 4;
            // Also anchored to the bottom, so after being placed at y it keeps its gap to the
            // card's bottom edge when the card resizes.
            var pnlTip = new Panel { BackColor = Color.FromArgb(25, C_ACCENT.R, C_ACCENT.G, C_ACCENT.B), Location = new Point(14, y), Size = new Size(pnlSteps.Width - 28, 52), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            var lblTip = new Label { Text = "tip  " + TIP_TEXT, Font = F_TIP, ForeColor = Color.FromArgb(180, 185, 255), Location = new Point(12, 8), Size = new Size(pnlTip.Width - 24, 0), BackColor = Color.Transparent, AutoSize = false };
            var sz = TextRenderer.MeasureText(lblTip.Text, lblTip.Font, new Size(lblTip.Width, 10000), TextFormatFlags.WordBreak);
            lblTip.Height = sz.Height + 4;
            // The extra 20 px covers the label's 8 px top offset plus 12 px below it.
            pnlTip.Height = lblTip.Height + 20;
            pnlSteps.Resize += (s, e) => { pnlTip.Width = pnlSteps.Width - 28; lblTip.Width = pnlTip.Width - 24; };
            pnlTip.Controls.Add(lblTip);
            pnlSteps.Controls.Add(pnlTip);
        }

        void DragForm()
        {
            ReleaseCapture();
            // 0xA1 is WM_NCLBUTTONDOWN and 0x2 is HTCAPTION. After the mouse capture is released,
            // Windows treats the press as a click on a title bar and moves the window with the
            // mouse.
            SendMessage(Handle, 0xA1, 0x2, 0);
        }

        [DllImport("user32.dll")] private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    }
}
