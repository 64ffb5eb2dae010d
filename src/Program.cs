/*
 * Starts the app as a single instance by holding a named system-wide mutex for the whole message
 * loop, and otherwise supplies the pieces around it. A dimmed full-screen overlay lets the user
 * drag a rectangle and returns it in screen coordinates once the dialog closes with OK. Plain
 * classes map item categories and per-item status to and from JSON. A template cache takes an
 * already resized BGRA image and precomputes which of its pixels are opaque and bright enough to
 * compare, plus a thinned subset of them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace dravofen
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced and owned until the finally block
        /// releases it after the message loop ends.
        /// </summary>
        private static Mutex _mutex;

        [STAThread]
        static void Main()
        {
            bool createdNew;
            // With initiallyOwned true, createdNew comes back false when another process already
            // holds this name; the Global prefix makes the name visible across sessions.
            _mutex = new Mutex(true, "Global\\MabiJeonBbaSingleInstanceMutexByWF", out createdNew);

            // A second instance returns before the try block, so its finally never runs and
            // ReleaseMutex is never called on a mutex this process does not own.
            if (!createdNew)
            {
                DarkMessageBox.Show(null, "이미 전빠 프로그램이 실행 중입니다.", "알림");
                return;
            }

            try
            {
                ApplicationConfiguration.Initialize();
                Application.Run(new Form1());
            }
            finally
            {
                if (_mutex != null)
                {
                    _mutex.ReleaseMutex();
                    _mutex.Dispose();
                }
            }
        }
    }

    public class RegionSelectorForm : Form
    {
        public Rectangle SelectedRegion { get; private set; }
        private Point _startPt;
        /// <summary>
        /// The drag rectangle in client coordinates; it is both drawn by OnPaint and converted to
        /// the result on mouse-up.
        /// </summary>
        private Rectangle _rect;
        private bool _dragging = false;

        public RegionSelectorForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Maximized;
            this.TopMost = true;
            this.Cursor = Cursors.Cross;
            this.BackColor = Color.Black;
            this.Opacity = 0.45;
            this.DoubleBuffered = true;
            this.ShowInTaskbar = false;

            Label hint = new Label
            {
                Text = "마비노기 상태창 영역을 드래그하여 선택하세요 (ESC: 취소)",
                Font = new Font("맑은 고딕", 13, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                AutoSize = true
            };
            this.Controls.Add(hint);
            this.Load += (s, e) =>
            {
                // Positioned in Load rather than in the constructor, when the autosized label has
                // its width, so it can be centered horizontally.
                hint.Left = (this.Width - hint.Width) / 2;
                hint.Top = 30;
            };

            this.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    _startPt = e.Location;
                    _dragging = true;
                }
            };

            this.MouseMove += (s, e) =>
            {
                if (_dragging)
                {
                    // Normalizes so a drag in any direction gives a positive size, e.g. start
                    // (100,80) to (40,200) gives x=40, y=80, w=60, h=120.
                    int x = Math.Min(_startPt.X, e.X);
                    int y = Math.Min(_startPt.Y, e.Y);
                    int w = Math.Abs(e.X - _startPt.X);
                    int h = Math.Abs(e.Y - _startPt.Y);
                    _rect = new Rectangle(x, y, w, h);
                    this.Invalidate();
                }
            };

            this.MouseUp += (s, e) =>
            {
                if (_dragging && e.Button == MouseButtons.Left)
                {
                    _dragging = false;
                    // A drag of 20 px or less on either side is ignored: the form stays open, the
                    // small rectangle stays drawn, and the user can drag again.
                    if (_rect.Width > 20 && _rect.Height > 20)
                    {
                        // Only the corner is converted to screen coordinates; width and height
                        // carry over unchanged.
                        Point topLeft = this.PointToScreen(_rect.Location);
                        SelectedRegion = new Rectangle(topLeft.X, topLeft.Y, _rect.Width, _rect.Height);
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                    }
                }
            };

            // Escape is handled here and again in ProcessCmdKey, which sees the key before any
            // child control does.
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    this.DialogResult = DialogResult.Cancel;
                    this.Close();
                }
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Nothing is drawn until a mouse move has produced a non-empty rectangle.
            if (_rect.Width > 0 && _rect.Height > 0)
            {
                using (Brush fillBrush = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                {
                    e.Graphics.FillRectangle(fillBrush, _rect);
                }
                using (Pen pen = new Pen(Color.FromArgb(99, 102, 241), 2))
                {
                    e.Graphics.DrawRectangle(pen, _rect);
                    string sizeText = $"{_rect.Width} × {_rect.Height}";
                    using (Font font = new Font("맑은 고딕", 10, FontStyle.Bold))
                    {
                        SizeF sz = e.Graphics.MeasureString(sizeText, font);
                        // Centers the width × height label inside the rectangle using its measured
                        // size.
                        PointF textPt = new PointF(_rect.Left + (_rect.Width - sz.Width) / 2, _rect.Top + (_rect.Height - sz.Height) / 2);
                        e.Graphics.DrawString(sizeText, font, Brushes.White, textPt);
                    }
                }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    public class DopingItem
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Falls back to Name when DisplayName is null, empty or whitespace; JsonIgnore keeps this
        /// computed value out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string DisplayNameToShow => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Name;

        /// <summary>
        /// Defaults to an empty list, so an object built in code without aliases still has a list
        /// to enumerate.
        /// </summary>
        [JsonProperty("aliases")]
        public List<string> Aliases { get; set; } = new List<string>();
    }

    public class DopingCategory
    {
        [JsonProperty("category")]
        public string Category { get; set; } = "";

        [JsonProperty("items")]
        public List<DopingItem> Items { get; set; } = new List<DopingItem>();
    }

    public class DopingStatus
    {
        [JsonProperty("isOn")]
        public bool IsOn { get; set; } = false;

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonIgnore]
        public string DisplayNameToShow => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Name;

        [JsonProperty("remainingTime")]
        public string RemainingTime { get; set; } = "";

        /// <summary>
        /// These two properties have no JsonProperty attribute, so Newtonsoft serializes them under
        /// their own property names by default.
        /// </summary>
        public double RemainingSeconds { get; set; } = -1.0;
        public string TargetMode { get; set; } = "ON";
    }

    /// <summary>
    /// Holds one item's template at one size, together with the pixel lists built from it once in
    /// the constructor.
    /// </summary>
    public class ResizedTemplateCache
    {
        public string ItemName { get; }
        public int Size { get; }
        public byte[] Bytes { get; }
        public int Stride { get; }
        public int Width { get; }
        public int Height { get; }

        public List<TemplatePixel> ValidPixels { get; } = new List<TemplatePixel>();
        public List<TemplatePixel> CoarsePixels { get; } = new List<TemplatePixel>();

        public ResizedTemplateCache(string itemName, int size, byte[] bytes, int stride, int width, int height)
        {
            ItemName = itemName;
            Size = size;
            Bytes = bytes;
            Stride = stride;
            Width = width;
            Height = height;

            for (int y = 0; y < height; y++)
            {
                int rowOffset = y * stride;
                for (int x = 0; x < width; x++)
                {
                    // Each pixel takes 4 bytes in B, G, R, A order, and each row starts at y *
                    // stride, since stride may exceed width * 4.
                    int idx = rowOffset + x * 4;
                    byte a = bytes[idx + 3];
                    // Keeps only pixels at least half opaque whose luma, using 0.299/0.587/0.114
                    // weights, is 45 or more; e.g. r=g=b=40 gives luma 40 and the pixel is
                    // skipped.
                    if (a >= 128)
                    {
                        byte b = bytes[idx];
                        byte g = bytes[idx + 1];
                        byte r = bytes[idx + 2];
                        double luma = 0.299 * r + 0.587 * g + 0.114 * b;
                        if (luma >= 45.0)
                        {
                            ValidPixels.Add(new TemplatePixel { X = x, Y = y, R = r, G = g, B = b });
                        }
                    }
                }
            }

            // Takes every 8th valid pixel in row-major order; e.g. 20 valid pixels give indices 0,
            // 8 and 16, so 3 coarse pixels.
            for (int i = 0; i < ValidPixels.Count; i += 8)
            {
                CoarsePixels.Add(ValidPixels[i]);
            }
            if (CoarsePixels.Count == 0 && ValidPixels.Count > 0)
            {
                CoarsePixels.AddRange(ValidPixels);
            }
        }
    }
}
