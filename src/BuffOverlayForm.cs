using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace dravofen;

/// <summary>
/// The buff half of the overlays. Dragging, locking, display modes and the layered rendering are
/// DebuffOverlayForm's; this form lays every item out in two columns (or two rows) and marks each
/// one ON or OFF.
/// </summary>
public class BuffOverlayForm : DebuffOverlayForm
{
    private bool _horizontal;

    private const int BASIC_W = 130;  // one Basic-mode cell: icon and name

    public BuffOverlayForm()
    {
        Name = "BuffOverlayForm";
        Text = "버프 오버레이";
        Location = new Point(80, 120);
    }

    // "가로 두 줄 정렬": two rows growing rightward instead of two columns growing downward.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HorizontalLayout
    {
        get => _horizontal;
        set { _horizontal = value; UpdateItems(_items); }
    }

    // Column and row of the i-th item.
    private Point Cell(int i) => _horizontal ? new Point(i / 2, i % 2) : new Point(i % 2, i / 2);

    protected override void RecalcSize()
    {
        int n = _items.Count;
        // Two lines across; for example 5 items fill 3 lines of 2.
        int lines = (n + 1) / 2;
        int across = Math.Min(n, 2);
        int cols = _horizontal ? lines : across;
        int rows = _horizontal ? across : lines;
        int w, h;
        switch (_displayMode)
        {
            case OverlayDisplayMode.IconOnly:
                w = n == 0 ? 40 : 4 + cols * 36;
                h = n == 0 && _locked ? 13 : DRAG_BAR_H + (rows == 0 ? 0 : rows * 36 + 4);
                break;
            case OverlayDisplayMode.SmartBorder:
                w = n == 0 ? 6 + SmartSize + 6 : SMART_GAP + cols * (SmartSize + SMART_GAP);
                h = n == 0 && _locked ? 13 : DRAG_BAR_H + (rows == 0 ? 0 : rows * (SmartSize + SMART_GAP) + SMART_GAP);
                break;
            default:
                w = n == 0 ? 220 : PAD * 2 + cols * BASIC_W;
                h = n == 0 ? 40 : rows * ITEM_H + PAD * 2;
                break;
        }
        if (Width != w || Height != h) { Width = w; Height = h; }
    }

    // Basic mode: dark translucent background, icon and name per cell.
    protected override void DrawBasicMode(Graphics g)
    {
        using var bg = new SolidBrush(Color.FromArgb(210, 13, 14, 26));
        using var path = RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        g.FillPath(bg, path);

        if (!_locked)
        {
            using var dragBg = new SolidBrush(Color.FromArgb(60, C_GLOW_GREEN));
            using var dragPath = RoundRect(new Rectangle(0, 0, Width - 1, 6), 3);
            g.FillPath(dragBg, dragPath);
        }

        if (_items.Count == 0)
        {
            using var wait = new SolidBrush(Color.FromArgb(100, 120, 110));
            g.DrawString("버프 스캔 대기...", F_TIME, wait, PAD + 2, PAD + 4);
            return;
        }

        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            Point c = Cell(i);
            int x = PAD + c.X * BASIC_W;
            int y = PAD + c.Y * ITEM_H;
            DrawItemIcon(g, item, new Rectangle(x, y + 1, 24, 24), 0.3f);
            using var text = new SolidBrush(item.IsOn ? Color.White : Color.FromArgb(120, 130, 140));
            g.DrawString(item.DisplayNameToShow, item.IsOn ? F_ITEM : F_TIME, text,
                new RectangleF(x + 28, y + 5, BASIC_W - 30, ITEM_H - 5));
        }
    }

    // IconOnly: icons alone, OFF ones faded.
    protected override void DrawIconGrid(Graphics g)
    {
        DrawTitleBar(g);
        for (int i = 0; i < _items.Count; i++)
        {
            Point c = Cell(i);
            DrawItemIcon(g, _items[i], new Rectangle(4 + c.X * 36, DRAG_BAR_H + 4 + c.Y * 36, 32, 32), 0.3f);
        }
    }

    // SmartBorder: green border and glow when ON, red border over a half-transparent icon when OFF.
    protected override void DrawSmartBorderGrid(Graphics g)
    {
        DrawTitleBar(g);
        int s = SmartSize;
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            Point c = Cell(i);
            var iconRect = new Rectangle(SMART_GAP + c.X * (s + SMART_GAP), DRAG_BAR_H + SMART_GAP + c.Y * (s + SMART_GAP), s, s);
            if (item.IsOn)
            {
                using var glow = new Pen(Color.FromArgb(90, C_GLOW_GREEN), 5);
                g.DrawRectangle(glow, iconRect);
            }
            DrawItemIcon(g, item, iconRect, 0.5f);
            using var pen = new Pen(item.IsOn ? C_GLOW_GREEN : C_BORDER_OFF, 2);
            g.DrawRectangle(pen, iconRect);
        }
    }

    private void DrawTitleBar(Graphics g)
    {
        using var barBg = new SolidBrush(Color.FromArgb(76, 0, 0, 0));
        g.FillRectangle(barBg, new Rectangle(0, 0, Width, DRAG_BAR_H));
        using var titleBrush = new SolidBrush(Color.FromArgb(200, 240, 240, 240));
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("Buff", F_ITEM, titleBrush, new RectangleF(0, 0, Width, DRAG_BAR_H), fmt);
    }

    // The icon at full strength when ON and at offAlpha when OFF; a coloured square when it has no icon.
    private static void DrawItemIcon(Graphics g, DopingStatus item, Rectangle rect, float offAlpha)
    {
        var icon = IconManager.GetIcon(item.Name);
        if (icon != null)
        {
            DrawAlphaIcon(g, icon, rect, item.IsOn ? 1f : offAlpha);
            return;
        }
        using var brush = new SolidBrush(item.IsOn ? Color.FromArgb(150, C_GLOW_GREEN) : Color.FromArgb(80, C_OFF));
        g.FillRectangle(brush, rect);
    }
}
