/*
 * Shows a list of debuff statuses in a borderless, always-on-top window, using one of three
 * display modes. Basic mode paints with GDI+ in OnPaint at 0.9 window opacity. IconOnly and
 * SmartBorder modes draw into a 32bpp bitmap, which RefreshLayeredContent pushes to the window
 * through UpdateLayeredWindow with per-pixel alpha. UpdateItems stores the list and moves the work
 * to the UI thread. UpdateItemsInternal then resizes the window with RecalcSize and redraws it for
 * the current mode, so the bitmap always matches the new grid size. While unlocked, the window can
 * be dragged with the left button and raises PositionChanged on release; SetLocked makes it
 * click-through.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace dravofen;

public class DebuffOverlayForm : Form
{
    /// <summary>
    /// Passed as the insert-after handle to SetWindowPos, -1 places the window in the topmost band
    /// above all non-topmost windows.
    /// </summary>
    private static readonly nint HWND_TOPMOST = -1;

    /// <summary>
    /// Background colour for Basic mode, also set as the form's BackColor.
    /// </summary>
    private static readonly Color C_BG = Color.FromArgb(13, 14, 26);
    /// <summary>
    /// Dot colour for active items that have no icon in Basic mode; C_OFF below is the inactive
    /// counterpart.
    /// </summary>
    private static readonly Color C_ON = Color.FromArgb(248, 113, 113);
    protected static readonly Color C_OFF = Color.FromArgb(75, 85, 99);
    /// <summary>
    /// Tints the Basic drag strip and fills icon-less active cells in IconOnly mode.
    /// </summary>
    private static readonly Color C_GLOW_ON = Color.FromArgb(239, 68, 68);
    protected static readonly Color C_GLOW_GREEN = Color.FromArgb(52, 211, 153);
    /// <summary>
    /// Border colour around inactive cells in SmartBorder mode.
    /// </summary>
    protected static readonly Color C_BORDER_OFF = Color.FromArgb(248, 113, 113);
    /// <summary>
    /// F_ITEM labels active rows; F_TIME labels inactive rows and the waiting text.
    /// </summary>
    protected static readonly Font F_ITEM = new("맑은 고딕", 8.5f, FontStyle.Bold);
    protected static readonly Font F_TIME = new("맑은 고딕", 7.5f);
    /// <summary>
    /// Font of the outlined remaining-time text drawn over IconOnly icons.
    /// </summary>
    private static readonly Font F_TINY_OUTLINE = new("Impact", 8.5f, FontStyle.Bold);

    /// <summary>
    /// Replaced by reference in UpdateItems, so each redraw reads the caller's list as it is at
    /// that moment.
    /// </summary>
    protected List<DopingStatus> _items = [];
    protected bool _locked;
    /// <summary>
    /// Columns per grid row, used as a divisor in RecalcSize and both grid painters, so it must be
    /// positive.
    /// </summary>
    private int _colCount = COL_COUNT;
    /// <summary>
    /// Percentage applied to the 36 px SmartBorder cell size.
    /// </summary>
    private int _smartBorderScale = 100;
    /// <summary>
    /// Cursor position in client coordinates at mouse-down; it stays constant while dragging
    /// because the window moves with the cursor.
    /// </summary>
    private Point _dragStart;
    private bool _dragging;
    /// <summary>
    /// Chooses the sizing branch in RecalcSize and decides whether drawing goes through OnPaint or
    /// through the layered bitmap.
    /// </summary>
    protected OverlayDisplayMode _displayMode;

    /// <summary>
    /// Row height in Basic mode.
    /// </summary>
    protected const int ITEM_H = 26;
    protected const int PAD = 8;
    /// <summary>
    /// IconOnly cell size; Basic mode draws icons at this minus 8.
    /// </summary>
    private const int ICON_SIZE = 32;
    private const int ICON_GAP = 4;
    protected const int SMART_GAP = 6;
    protected const int DRAG_BAR_H = 12;  // top strip = drag handle
    /// <summary>
    /// Default column count before ColCount is set.
    /// </summary>
    private const int COL_COUNT = 10;

    // Cell size in SmartBorder mode, scaled by SmartBorderScale (percent).
    protected int SmartSize => (int)Math.Round(36 * (_smartBorderScale / 100.0));

    /// <summary>
    /// Setting this resizes and redraws immediately; before the handle exists, only the size
    /// changes because RefreshLayeredContent returns early.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ColCount
    {
        get => _colCount;
        set { _colCount = value; UpdateItemsInternal(); }
    }

    // Resize the overlay to fit the current number of debuffs.
    protected virtual void RecalcSize()
    {
        int n = _items.Count;
        // Ceiling division: 12 items with 10 columns give 2 rows; 0 items give 0 rows.
        int rows = (n + _colCount - 1) / _colCount;
        int w, h;
        switch (_displayMode)
        {
            case OverlayDisplayMode.IconOnly:
                // A 4 px margin plus 36 px per column (32 icon + 4 gap); 3 items give 4 + 108 =
                // 112; no items give 40.
                w = n == 0 ? 40 : 4 + Math.Min(n, _colCount) * 36;
                // With no items, a locked window shrinks to a 13 px strip, while an unlocked one
                // keeps only the 12 px drag bar.
                h = n == 0 && _locked ? 13 : DRAG_BAR_H + (rows == 0 ? 0 : rows * 36 + 4);
                break;
            case OverlayDisplayMode.SmartBorder:
                // A leading 6 px gap plus one cell and gap per column; at scale 100, 3 items give
                // 6 + 3*42 = 132, and no items give 48.
                w = n == 0 ? 6 + SmartSize + 6 : 6 + Math.Min(n, _colCount) * (SmartSize + 6);
                // At scale 100, 12 items in 10 columns give 12 + 2*42 + 6 = 102.
                h = n == 0 && _locked ? 13 : DRAG_BAR_H + (rows == 0 ? 0 : rows * (SmartSize + 6) + 6);
                break;
            default:
                w = 220;
                // A fixed 220 px width, with one 26 px row per item plus 8 px padding top and
                // bottom; 3 items give 94.
                h = n == 0 ? 40 : n * ITEM_H + PAD * 2;
                break;
        }
        // A window size below 1 px is clamped up to 1.
        if (h < 1) h = 1;
        if (w < 1) w = 1;
        // Assigns only on change, so repeated updates with the same count don't trigger resize
        // work.
        if (Width != w || Height != h) { Width = w; Height = h; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SmartBorderScale
    {
        get => _smartBorderScale;
        set
        {
            // Resizes at once but re-renders only when shown, because RefreshLayeredContent does
            // nothing without a visible handle.
            _smartBorderScale = value;
            RecalcSize();
            if (IsHandleCreated && Visible) RefreshLayeredContent();
        }
    }

    public DebuffOverlayForm()
    {
        this.SuspendLayout();
        this.Name = "DebuffOverlayForm";
        this.Text = "디버프 오버레이";
        this.ResumeLayout(false);

        // Borderless, topmost and hidden from the taskbar, at a fixed start point; the display
        // mode can be changed later with ApplyDisplayMode.
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        BackColor = C_BG;
        Opacity = 0.9;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(80, 260);
        Size = new Size(220, 40);
        DoubleBuffered = true;
        _displayMode = OverlayDisplayMode.SmartBorder;

        // Dragging starts only while unlocked and with the left button; capturing the mouse keeps
        // move events coming when the cursor leaves the window.
        MouseDown += (_, e) =>
        {
            if (!_locked && e.Button == MouseButtons.Left)
            {
                _dragging = true;
                _dragStart = e.Location;
                Capture = true;
            }
        };
        MouseMove += (_, e) =>
        {
            // Moves the window by the cursor's offset from the grab point; grabbed at (10,5) and
            // now at (15,8), the window shifts by (5,3).
            if (_dragging) Location = new Point(Left + e.X - _dragStart.X, Top + e.Y - _dragStart.Y);
        };
        // PositionChanged fires once per drag, on release, and not during moves.
        MouseUp += (_, _) =>
        {
            if (_dragging)
            {
                _dragging = false;
                Capture = false;
                PositionChanged?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    // Raised when a drag ends.
    public event EventHandler? PositionChanged;

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    static extern int SetWindowLong(nint h, int idx, int val);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    static extern int GetWindowLong(nint h, int idx);

    /// <summary>
    /// Extended-style bits read and written through GetWindowLong/SetWindowLong.
    /// </summary>
    const int GWL_EXSTYLE = -20;
    const int WS_EX_LAYERED = 0x00080000;
    const int WS_EX_TRANSPARENT = 0x00000020;
    const int WS_EX_TOPMOST = 0x00000008;
    const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Sets the topmost and no-activate styles when the window is created, so clicking the overlay
    /// does not make it the foreground window.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WS_EX_TOPMOST;
            cp.ExStyle |= WS_EX_NOACTIVATE;
            return cp;
        }
    }

    /// <summary>
    /// Re-asserts the topmost z-order without moving, resizing or activating; it does nothing
    /// before the handle exists or while hidden.
    /// </summary>
    public void RefreshTopMost()
    {
        if (IsHandleCreated && Visible)
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    const uint SWP_NOMOVE = 0x0002;
    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOACTIVATE = 0x0010;
    const uint SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// A new handle starts layered and not click-through, whatever the lock state is.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int ex = GetWindowLong(Handle, GWL_EXSTYLE);
        SetWindowLong(Handle, GWL_EXSTYLE, (ex | WS_EX_LAYERED) & ~WS_EX_TRANSPARENT);
    }

    /// <summary>
    /// Layered content is pushed on show, because RefreshLayeredContent returns early while the
    /// window is hidden.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible && _displayMode != OverlayDisplayMode.Basic)
            RefreshLayeredContent();
    }

    const int WM_NCHITTEST = 0x0084;
    const int HTTRANSPARENT = -1;
    const int HTCLIENT = 1;

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_NCHITTEST)
        {
            // Unlocked, every point counts as client area so the drag handlers get clicks
            // anywhere; locked, HTTRANSPARENT makes the window decline the hit.
            m.Result = _locked ? new IntPtr(HTTRANSPARENT) : new IntPtr(HTCLIENT);
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Each move during a drag triggers a full layered re-render.
    /// </summary>
    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        // Layered content is placed by UpdateLayeredWindow, so push it again at the new position.
        if (_displayMode != OverlayDisplayMode.Basic && IsHandleCreated)
            RefreshLayeredContent();
    }

    /// <summary>
    /// Resizes first so the layered bitmap is built at the new mode's size; reading Handle creates
    /// the window handle if it does not exist yet.
    /// </summary>
    public void ApplyDisplayMode(OverlayDisplayMode mode)
    {
        _displayMode = mode;
        RecalcSize();
        if (mode == OverlayDisplayMode.Basic)
        {
            // Back to window-level opacity and ordinary GDI painting through OnPaint.
            TransparencyKey = Color.Empty;
            BackColor = C_BG;
            Opacity = 0.9;
            Invalidate();
        }
        else
        {
            // Layered mode via UpdateLayeredWindow: per-pixel alpha.
            TransparencyKey = Color.Empty;
            // Full window opacity, because the bitmap's own alpha now supplies the transparency.
            Opacity = 1.0;
            int ex = GetWindowLong(Handle, GWL_EXSTYLE);
            SetWindowLong(Handle, GWL_EXSTYLE, ex | WS_EX_LAYERED);
            RefreshLayeredContent();
        }
        RefreshTopMost();
    }

    /// <summary>
    /// Locking adds WS_EX_TRANSPARENT so mouse input falls through to windows beneath; unlocking
    /// removes it and keeps the layered bit.
    /// </summary>
    public void SetLocked(bool locked)
    {
        _locked = locked;
        int ex = GetWindowLong(Handle, GWL_EXSTYLE);
        if (locked)
            SetWindowLong(Handle, GWL_EXSTYLE, ex | WS_EX_LAYERED | WS_EX_TRANSPARENT);
        else
            SetWindowLong(Handle, GWL_EXSTYLE, (ex | WS_EX_LAYERED) & ~WS_EX_TRANSPARENT);

        // Reapply TOPMOST
        TopMost = false;
        TopMost = true;
        if (IsHandleCreated && Visible)
            SetWindowPos(Handle, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

        // A redraw is needed because the lock state changes the drag strip in Basic mode and the
        // background fill in layered modes.
        if (_displayMode == OverlayDisplayMode.Basic)
        {
            Invalidate();
            return;
        }
        RefreshLayeredContent();
    }

    public void UpdateItems(List<DopingStatus> debuffs)
    {
        // Assigned on the calling thread; Invoke then blocks until the UI thread has resized and
        // redrawn.
        _items = debuffs;
        // May be called off the UI thread; marshal synchronously with Invoke.
        if (InvokeRequired)
        {
            Invoke(new Action(UpdateItemsInternal));
            return;
        }
        UpdateItemsInternal();
    }

    /// <summary>
    /// Resizes first, then repaints by mode: Basic goes through OnPaint, and the other modes
    /// rebuild the layered bitmap.
    /// </summary>
    private void UpdateItemsInternal()
    {
        RecalcSize();
        if (_displayMode == OverlayDisplayMode.Basic)
        {
            Invalidate();
            return;
        }
        RefreshLayeredContent();
    }

    private void RefreshLayeredContent()
    {
        // Needs a handle, a non-empty size and visibility; otherwise the call is a silent no-op.
        if (!IsHandleCreated || Width <= 0 || Height <= 0) return;
        if (!Visible) return;
        int w = Width;
        int h = Height;

        // UpdateLayeredWindow requires WS_EX_LAYERED, so the bit is restored if something cleared
        // it.
        int ex = GetWindowLong(Handle, GWL_EXSTYLE);
        if ((ex & WS_EX_LAYERED) == 0)
            SetWindowLong(Handle, GWL_EXSTYLE, ex | WS_EX_LAYERED);

        // Layered render via UpdateLayeredWindow:
        //   1. Draw the overlay into a 32bpp bitmap
        //   2. Push it to the window with per-pixel alpha.
        try
        {
            byte[] pixels;

            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    if (!_locked)
                    {
                        // nearly transparent fill keeps the whole area hit-testable for dragging
                        g.Clear(Color.FromArgb(1, 0, 0, 0));
                    }
                    else
                    {
                        // Locked: empty areas are fully transparent, so only the drawn cells show.
                        g.Clear(Color.Transparent);
                    }

                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Basic has no case here, so in that mode the bitmap stays cleared.
                    switch (_displayMode)
                    {
                        case OverlayDisplayMode.IconOnly:   DrawIconGrid(g);   break;
                        case OverlayDisplayMode.SmartBorder: DrawSmartBorderGrid(g); break;
                    }
                }

                // Locking a PArgb bitmap as Format32bppArgb makes GDI+ return straight
                // (non-premultiplied) alpha, which is why the loop below premultiplies again.
                var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Stride times height covers every row; for 32bpp each row is w*4 bytes.
                int byteCount = Math.Abs(data.Stride) * h;
                pixels = new byte[byteCount];
                Marshal.Copy(data.Scan0, pixels, 0, byteCount);
                bmp.UnlockBits(data);
            }

            // Zero the color of fully transparent pixels; scale the color of partly transparent ones by their alpha.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // Bytes are in B, G, R, A order. UpdateLayeredWindow with AC_SRC_ALPHA expects
                // premultiplied colour.
                byte a = pixels[i + 3];
                if (a == 0)
                {
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = 0;
                }
                else if (a < 255)
                {
                    // Example: alpha 128 with red 255 gives 255*128/255 = 128. The product stays
                    // within int, at most 255*254.
                    pixels[i] = (byte)(pixels[i] * a / 255);
                    pixels[i + 1] = (byte)(pixels[i + 1] * a / 255);
                    pixels[i + 2] = (byte)(pixels[i + 2] * a / 255);
                }
            }

            // A negative height makes row 0 the top row, matching the byte order copied from
            // LockBits.
            var bmi = new BITMAPINFO
            {
                bmiHeader = new BITMAPINFOHEADER
                {
                    biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = w,
                    biHeight = -h, // top-down rows
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0, // BI_RGB
                },
            };

            // The screen DC is the destination context; the DIB is selected into a memory DC so
            // UpdateLayeredWindow can read from it.
            IntPtr screenDc = GetDC(IntPtr.Zero);
            IntPtr memDc = CreateCompatibleDC(screenDc);
            IntPtr hBitmap = CreateDIBSection(memDc, ref bmi, 0, out IntPtr ppvBits, IntPtr.Zero, 0);
            IntPtr oldBitmap = SelectObject(memDc, hBitmap);

            // Assumes the DIB and the copied buffer share the same row layout, w*4 bytes per row
            // at 32bpp.
            Marshal.Copy(pixels, 0, ppvBits, pixels.Length);
            try
            {
                var sz = new Size(w, h);
                var srcP = new Point(0, 0);
                // Passes the current position each time, so every push also places the window
                // where Left and Top say.
                var dstP = new Point(Left, Top);
                // A constant alpha of 255 adds no overall fade; AC_SRC_ALPHA blends each pixel by
                // its own alpha.
                var blend = new BLENDFUNCTION
                {
                    BlendOp = AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = AC_SRC_ALPHA,
                };
                // UpdateLayeredWindow(hwnd, hdcDst, pptDst, psize, hdcSrc, pptSrc, crKey, pblend, dwFlags)
                UpdateLayeredWindow(Handle, screenDc, ref dstP, ref sz, memDc, ref srcP, 0, ref blend, ULW_ALPHA);
            }
            finally
            {
                // The old bitmap is selected back before the DIB is deleted, then the memory DC is
                // deleted and the screen DC released.
                SelectObject(memDc, oldBitmap);
                DeleteObject(hBitmap);
                DeleteDC(memDc);
                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }
        catch { }
    }
    /// <summary>
    /// Only the header is needed; 32bpp BI_RGB has no colour table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
    }

    /// <summary>
    /// Nine ints and two shorts, 40 bytes, in the Win32 BITMAPINFOHEADER order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    [DllImport("user32.dll", EntryPoint = "GetDC")]
    static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    static extern IntPtr CreateCompatibleDC(IntPtr hDC);

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    static extern bool DeleteDC(IntPtr hDC);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObj);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    static extern bool DeleteObject(IntPtr hObj);

    /// <summary>
    /// A usage of 0 is DIB_RGB_COLORS; ppvBits points to pixel memory owned by the DIB section
    /// until DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

    [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", ExactSpelling = true, SetLastError = true)]
    static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize,
        IntPtr hdcSrc, ref Point pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hIns, int X, int Y, int cx, int cy, uint uFlags);
    const uint ULW_ALPHA = 0x02;
    const byte AC_SRC_OVER = 0x00;
    const byte AC_SRC_ALPHA = 0x01;

    // Basic mode — simple GDI paint (no layered window, compatible opacity)
    protected override void OnPaint(PaintEventArgs e)
    {
        // In layered modes the window content comes only from UpdateLayeredWindow, so painting is
        // skipped.
        if (_displayMode != OverlayDisplayMode.Basic) return;
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawBasicMode(g);
    }

    protected virtual void DrawBasicMode(Graphics g)
    {
        using var bg = new SolidBrush(Color.FromArgb(210, 13, 14, 26));
        // Width-1 and Height-1 keep the right and bottom edge of the path inside the client area.
        using var path = RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        g.FillPath(bg, path);

        // Drag handle indicator (when unlocked)
        if (!_locked)
        {
            // A 6 px tinted strip appears only while the window is unlocked.
            using var dragBg = new SolidBrush(Color.FromArgb(60, C_GLOW_ON));
            using var dragPath = RoundRect(new Rectangle(0, 0, Width - 1, 6), 3);
            g.FillPath(dragBg, dragPath);
        }

        // An empty list shows a waiting message instead of rows.
        if (_items.Count == 0)
        {
            using var waitBrush = new SolidBrush(Color.FromArgb(120, 100, 100));
            g.DrawString("디버프 스캔 대기...", F_TIME, waitBrush, PAD + 2, PAD + 4);
            return;
        }

        int y = PAD;
        foreach (var item in _items)
        {
            var icon = IconManager.GetIcon(item.Name);
            float textX = PAD + ICON_SIZE + ICON_GAP;

            if (icon != null)
            {
                // The 24 px icon is centred in the 26 px row, so iconY is y+1.
                int iconH = ICON_SIZE - 8; // 24
                int iconY = y + (ITEM_H - iconH) / 2;
                var iconRect = new Rectangle(PAD, iconY, iconH, iconH);
                if (item.IsOn)
                {
                    g.DrawImage(icon, iconRect);
                }
                else
                {
                    DrawAlphaIcon(g, icon, iconRect, 0.3f);
                }
                // Text starts after the 24 px icon plus a 6 px gap, at x = 38.
                textX = PAD + iconH + 6;
            }
            else
            {
                using var dot = new SolidBrush(item.IsOn ? C_ON : C_OFF);
                g.FillEllipse(dot, PAD, y + PAD, 10, 10);
                if (item.IsOn)
                {
                    using var glow = new Pen(Color.FromArgb(60, C_ON), 2);
                    g.DrawEllipse(glow, PAD - 1, y + PAD - 1, 12, 12);
                }
                // Rows without an icon use a fixed text start of 32, after the 10 px dot.
                textX = 32;
            }

            string label = item.DisplayNameToShow;
            // Remaining time is appended only for active items that have a value.
            if (item.IsOn && !string.IsNullOrEmpty(item.RemainingTime))
                label += " (" + item.RemainingTime + ")";

            using var textBrush = new SolidBrush(item.IsOn ? Color.White : Color.FromArgb(140, 120, 120));
            // Active rows use the bold font in white; inactive rows use the smaller font in a dim
            // colour.
            g.DrawString(label, item.IsOn ? F_ITEM : F_TIME, textBrush, textX, y + PAD / 2);

            y += ITEM_H;
        }
    }

    // IconOnly — color via opacity
    protected virtual void DrawIconGrid(Graphics g)
    {
        // Drag-bar band with a bold title
        using var barBg = new SolidBrush(Color.FromArgb(76, 0, 0, 0));
        // Translucent band over the 12 px drag bar that RecalcSize reserves at the top.
        g.FillRectangle(barBg, new Rectangle(0, 0, Width, DRAG_BAR_H));
        using var titleBrush = new SolidBrush(Color.FromArgb(200, 240, 240, 240));
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var titleFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        g.DrawString("deBuff", titleFont, titleBrush, new RectangleF(0, 0, Width, DRAG_BAR_H), fmt);

        int i = 0;
        const int ICON_TOP = DRAG_BAR_H;
        foreach (var item in _items)
        {
            // Cells fill row by row; item 12 with 10 columns lands at column 2, row 1, giving x =
            // 76 and y = 52.
            int col = i % _colCount;
            int row = i / _colCount;
            int x = 4 + col * 36;
            int y = ICON_TOP + 4 + row * 36;
            Rectangle iconRect = new(x, y, ICON_SIZE, ICON_SIZE);

            var icon = IconManager.GetIcon(item.Name);
            if (icon != null)
            {
                if (item.IsOn)
                    g.DrawImage(icon, iconRect);
                else
                    DrawAlphaIcon(g, icon, iconRect, 0.3f);
            }
            else
            {
                // Icon-less items get a red block when active and a faint grey one when inactive.
                using var brush = new SolidBrush(item.IsOn
                    ? Color.FromArgb(150, C_GLOW_ON) : Color.FromArgb(80, 75, 85, 99));
                g.FillRectangle(brush, iconRect);
            }
            // Remaining time in the lower part of active icons
            if (item.IsOn && !string.IsNullOrEmpty(item.RemainingTime))
                DrawOutlineText(g, item.RemainingTime, iconRect.X + 2, iconRect.Y + 20);
            i++;
        }
    }

    // SmartBorder — inactive debuffs get their icon inside a colored border; active ones are left blank
    protected virtual void DrawSmartBorderGrid(Graphics g)
    {
        using var barBg = new SolidBrush(Color.FromArgb(76, 0, 0, 0));
        g.FillRectangle(barBg, new Rectangle(0, 0, Width, DRAG_BAR_H));
        using var titleBrush = new SolidBrush(Color.FromArgb(200, 240, 240, 240));
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var titleFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        g.DrawString("deBuff", titleFont, titleBrush, new RectangleF(0, 0, Width, DRAG_BAR_H), fmt);

        int i = 0;
        foreach (var item in _items)
        {
            int col = i % _colCount;
            int row = i / _colCount;
            // At scale 100, item 11 in 10 columns sits at column 1, row 1, giving x = 48, y = 60
            // and a 36 px cell.
            int s = SmartSize;
            int x = SMART_GAP + col * (s + SMART_GAP);
            int y = DRAG_BAR_H + SMART_GAP + row * (s + SMART_GAP);
            Rectangle iconRect = new(x, y, s, s);

            // Active items draw nothing but still take a cell, because i increments for every
            // item.
            if (!item.IsOn)
            {
                var icon = IconManager.GetIcon(item.Name);
                var clrBrd = C_BORDER_OFF;
                if (icon != null)
                {
                    // A dark backing keeps transparent parts of the icon readable against the
                    // window.
                    using var iconBg = new SolidBrush(Color.FromArgb(160, 20, 20, 20));
                    g.FillRectangle(iconBg, iconRect);
                    g.DrawImage(icon, iconRect);
                    using var pen = new Pen(clrBrd, 2);
                    g.DrawRectangle(pen, iconRect);
                }
                else
                {
                    // Without an icon, the cell is filled with the border colour at low alpha.
                    using var iconBg = new SolidBrush(Color.FromArgb(80, clrBrd.R, clrBrd.G, clrBrd.B));
                    g.FillRectangle(iconBg, iconRect);
                    using var pen = new Pen(clrBrd, 2);
                    g.DrawRectangle(pen, iconRect);
                }
            }
            i++;
        }
    }

    /// <summary>
    /// Starts from the identity colour matrix and scales only alpha; 0.3 draws the icon at 30%
    /// opacity.
    /// </summary>
    protected static void DrawAlphaIcon(Graphics g, Image icon, Rectangle rect, float alpha)
    {
        using var attrs = new ImageAttributes();
        var matrix = new ColorMatrix { Matrix33 = alpha };
        attrs.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        g.DrawImage(icon, rect, 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, attrs);
    }

    /// <summary>
    /// Adds four corner arcs clockwise from the top-left, each with diameter rad*2; the caller
    /// disposes the returned path.
    /// </summary>
    protected static GraphicsPath RoundRect(Rectangle r, int rad)
    {
        var p = new GraphicsPath();
        p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
        p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
        p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
        p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
        p.CloseFigure();
        return p;
    }

    private static void DrawOutlineText(Graphics g, string text, int x, int y)
    {
        // GraphicsPath-based black outline + white fill, high contrast
        // across any icon color (bright, dark, saturated).
        using var path = new GraphicsPath();
        // The font's Size is passed as the path's em height in world units.
        path.AddString(text, F_TINY_OUTLINE.FontFamily, (int)F_TINY_OUTLINE.Style, F_TINY_OUTLINE.Size,
            new Point(x, y), StringFormat.GenericDefault);
        // The stroke is drawn first and the fill over it, so the white covers the stroke's inner
        // half and leaves a black rim.
        using var outline = new Pen(Color.Black, 2.2f) { LineJoin = LineJoin.Round };
        g.DrawPath(outline, path);
        using var fill = new SolidBrush(Color.White);
        g.FillPath(fill, path);
    }
}
