/*
 * Shows a borderless dialog that compares the built-in version with a version string fetched from
 * a server and tells the user whether a newer one exists. The constructor sizes the form and calls
 * BuildUI, then its Load handler starts CheckVersionAsync, and the recheck button starts it again.
 * CheckVersionAsync first resets the labels and disables recheck, then fetches the text. It ends
 * in either UpdateVersionUI, which colors the result through IsVersionUpToDate, or ShowError, and
 * both re-enable recheck. The download button opens the server base address, and the header and
 * title label start DragForm on a left press.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace dravofen;

/// <summary>
/// 업데이트 확인 창 (1.1 → 최신 버전 비교)
/// </summary>
public class UpdateForm : Form
{
    /// <summary>
    /// Compiled-in version compared with the server's text and shown as "v1.1" in the left card.
    /// </summary>
    public const string CURRENT_VERSION = "1.1";
    /// <summary>
    /// Read once from the DRAVOFEN_SERVER environment variable when set, otherwise a fixed
    /// fallback; static fields initialize in declaration order, so this must stay above the two
    /// URLs built from it.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("DRAVOFEN_SERVER") ?? "https://updates.example";
    /// <summary>
    /// Plain-text file whose trimmed content is taken as the latest version.
    /// </summary>
    private static readonly string VERSION_URL = Server + "/app_version.txt";
    /// <summary>
    /// The download button opens the base address itself rather than a file under it.
    /// </summary>
    private static readonly string DOWNLOAD_URL = Server;

    /// <summary>
    /// Assigned in BuildUI, which the constructor calls before any other method can run, so the
    /// null! placeholders are never read.
    /// </summary>
    private Label lblLatestVer = null!;
    private Label lblStatusMsg = null!;
    private Button btnDownload = null!;
    private Button btnRecheck = null!;
    private Panel pnlVersionBox = null!;

    // ── 팔레트 ────────────────────────────────────────────────
    private static readonly Color C_BG       = Color.FromArgb(13, 14, 26);
    private static readonly Color C_PANEL    = Color.FromArgb(20, 22, 40);
    private static readonly Color C_CARD     = Color.FromArgb(28, 30, 54);
    private static readonly Color C_ACCENT   = Color.FromArgb(99, 102, 241);
    /// <summary>
    /// Green used when the server's version is not newer than CURRENT_VERSION.
    /// </summary>
    private static readonly Color C_ON       = Color.FromArgb(52, 211, 153);
    private static readonly Color C_TEXT     = Color.FromArgb(226, 232, 240);
    private static readonly Color C_MUTED    = Color.FromArgb(100, 116, 139);
    /// <summary>
    /// Fonts are static, so every instance of the form shares the same objects.
    /// </summary>
    private static readonly Font F_TITLE  = new("맑은 고딕", 10f, FontStyle.Bold);
    private static readonly Font F_BODY   = new("맑은 고딕", 9.5f);
    private static readonly Font F_BTN    = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly Font F_VER    = new("맑은 고딕", 22f, FontStyle.Bold);
    private static readonly Font F_SMALL  = new("맑은 고딕", 8.5f);

    /// <summary>
    /// Win32 imports used only by DragForm.
    /// </summary>
    [DllImport("user32.dll")] private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();

    public UpdateForm()
    {
        // Size is set before BuildUI because the close button's position is computed from Width:
        // 440 − 32 puts it at x = 408.
        Size = new Size(440, 320);
        BackColor = C_BG;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Paint += (s, e) => {
            using var p = new Pen(C_ACCENT, 1f);
            // DrawRectangle covers one pixel more than the given size, so drawing to Width − 1 and
            // Height − 1 keeps the outline inside the form; at 440 × 320 the edges fall on x = 439
            // and y = 319.
            e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        };
        BuildUI();

        // The check starts on Load, once the window exists, so the form appears with its
        // placeholder text while the request is pending.
        this.Load += async (s, e) => await CheckVersionAsync();
    }

    /// <summary>
    /// Lays out every control at fixed pixel positions sized for the 440 × 320 form; only the
    /// controls later methods change are kept in fields.
    /// </summary>
    private void BuildUI()
    {
        // ── 상단 타이틀바 ──
        var pnlHeader = new Panel { BackColor = C_PANEL, Dock = DockStyle.Top, Height = 40 };
        // A borderless form has no title bar, so left presses on the header strip move the window
        // through DragForm.
        pnlHeader.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };

        var lblTitle = new Label {
            Text = "🔄 업데이트 확인", Font = F_TITLE, ForeColor = C_TEXT,
            AutoSize = true, Location = new Point(14, 10), BackColor = Color.Transparent
        };
        // The title label covers part of the header, so it needs the same handler or presses on
        // the text would not move the form.
        lblTitle.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };

        var btnClose = new Button {
            Text = "✕", Size = new Size(26, 26), Location = new Point(Width - 32, 7),
            FlatStyle = FlatStyle.Flat, ForeColor = C_MUTED, BackColor = Color.Transparent,
            Cursor = Cursors.Hand, Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold)
        };
        btnClose.FlatAppearance.BorderSize = 0;
        // Setting DialogResult before Close lets a ShowDialog caller read Cancel.
        btnClose.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        btnClose.MouseEnter += (_, _) => { btnClose.BackColor = Color.FromArgb(220, 50, 47); btnClose.ForeColor = Color.White; };
        btnClose.MouseLeave += (_, _) => { btnClose.BackColor = Color.Transparent; btnClose.ForeColor = C_MUTED; };

        pnlHeader.Paint += (s, e) => {
            // Paints a one-pixel line along the header's bottom edge that fades from translucent
            // accent at the left to transparent at the right.
            using var lb = new LinearGradientBrush(new Point(0, pnlHeader.Height - 1), new Point(pnlHeader.Width, pnlHeader.Height - 1), Color.FromArgb(80, C_ACCENT), Color.Transparent);
            e.Graphics.FillRectangle(lb, 0, pnlHeader.Height - 1, pnlHeader.Width, 1);
        };
        pnlHeader.Controls.Add(lblTitle);
        pnlHeader.Controls.Add(btnClose);
        Controls.Add(pnlHeader);

        // ── 현재 버전 표시 ──
        var pnlCurrentCard = new Panel { BackColor = C_CARD, Location = new Point(20, 56), Size = new Size(185, 100) };
        pnlCurrentCard.Paint += (s, e) => {
            using var p = new Pen(Color.FromArgb(40, C_MUTED), 1f);
            e.Graphics.DrawRectangle(p, 0, 0, pnlCurrentCard.Width - 1, pnlCurrentCard.Height - 1);
        };
        var lblCurrTitle = new Label { Text = "현재 버전", Font = F_SMALL, ForeColor = C_MUTED, Location = new Point(12, 10), AutoSize = true, BackColor = Color.Transparent };
        // Fixed at build time from CURRENT_VERSION; no later method changes it.
        var lblCurrVer = new Label { Text = $"v{CURRENT_VERSION}", Font = F_VER, ForeColor = C_TEXT, Location = new Point(10, 30), AutoSize = true, BackColor = Color.Transparent };
        pnlCurrentCard.Controls.Add(lblCurrTitle);
        pnlCurrentCard.Controls.Add(lblCurrVer);
        Controls.Add(pnlCurrentCard);

        // ── 최신 버전 표시 ──
        pnlVersionBox = new Panel { BackColor = C_CARD, Location = new Point(225, 56), Size = new Size(195, 100) };
        pnlVersionBox.Paint += (s, e) => {
            using var p = new Pen(Color.FromArgb(40, C_ACCENT), 1f);
            e.Graphics.DrawRectangle(p, 0, 0, pnlVersionBox.Width - 1, pnlVersionBox.Height - 1);
        };
        var lblLatestTitle = new Label { Text = "최신 버전", Font = F_SMALL, ForeColor = C_MUTED, Location = new Point(12, 10), AutoSize = true, BackColor = Color.Transparent };
        // Starts as a pending placeholder and is replaced by the fetched version or an error word
        // when the check finishes.
        lblLatestVer = new Label { Text = "확인 중...", Font = F_VER, ForeColor = C_ACCENT, Location = new Point(10, 30), AutoSize = true, BackColor = Color.Transparent };
        pnlVersionBox.Controls.Add(lblLatestTitle);
        pnlVersionBox.Controls.Add(lblLatestVer);
        Controls.Add(pnlVersionBox);

        // ── 상태 메시지 ──
        lblStatusMsg = new Label {
            Text = "서버에서 버전 정보를 가져오는 중입니다...",
            Font = F_BODY, ForeColor = C_MUTED,
            Location = new Point(20, 170), Size = new Size(400, 50), 
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent
        };
        // The fixed 400-pixel-wide box with centered alignment lets a long message wrap onto a
        // second line.
        Controls.Add(lblStatusMsg);

        // ── 하단 버튼 영역 ──
        btnRecheck = new Button {
            Text = "🔄 다시 확인", Size = new Size(130, 34), Location = new Point(20, 258),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 42, 68), ForeColor = C_TEXT,
            Font = F_BTN, Cursor = Cursors.Hand
        };
        btnRecheck.FlatAppearance.BorderSize = 1;
        btnRecheck.FlatAppearance.BorderColor = Color.FromArgb(60, 65, 100);
        // Reruns the whole check; ResetUIForChecking disables this button before the request
        // starts, so clicks cannot stack overlapping requests.
        btnRecheck.Click += async (_, _) => await CheckVersionAsync();
        btnRecheck.MouseEnter += (_, _) => btnRecheck.BackColor = Color.FromArgb(55, 60, 90);
        btnRecheck.MouseLeave += (_, _) => btnRecheck.BackColor = Color.FromArgb(38, 42, 68);
        Controls.Add(btnRecheck);

        // ── 우측 다운로드 버튼 ──
        btnDownload = new Button {
            Text = "⬇ 다운로드 페이지", Size = new Size(160, 34), Location = new Point(260, 258),
            FlatStyle = FlatStyle.Flat, BackColor = C_ACCENT, ForeColor = Color.White,
            Font = F_BTN, Cursor = Cursors.Hand
        };
        btnDownload.FlatAppearance.BorderSize = 0;
        btnDownload.Click += (_, _) => {
            // UseShellExecute hands the web address to the system's default handler instead of
            // trying to run it as a program; a launch failure leaves the dialog as it was.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = DOWNLOAD_URL, UseShellExecute = true }); } catch { }
        };
        btnDownload.MouseEnter += (_, _) => btnDownload.BackColor = Color.FromArgb(120, 123, 255);
        btnDownload.MouseLeave += (_, _) => btnDownload.BackColor = C_ACCENT;
        Controls.Add(btnDownload);
    }

    /// <summary>
    /// Both callers, Load and the recheck click, run on the UI thread, so the InvokeRequired
    /// branches normally take the direct path and marshal only if the method is reached from
    /// another thread.
    /// </summary>
    private async Task CheckVersionAsync()
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => {
                ResetUIForChecking();
            }));
        }
        else
        {
            ResetUIForChecking();
        }

        try
        {
            using var client = new HttpClient();
            // A stalled server ends in the catch block after 8 seconds instead of leaving the
            // labels waiting indefinitely.
            client.Timeout = TimeSpan.FromSeconds(8);
            string response = await client.GetStringAsync(VERSION_URL);
            // Trim drops surrounding whitespace and line breaks, so a file containing "1.2"
            // followed by a newline compares as 1.2.
            string latestVersion = response.Trim();

            // The form may have been closed while the request was pending; its controls are
            // disposed then and must not be touched.
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                Invoke(new Action(() => {
                    UpdateVersionUI(latestVersion);
                }));
            }
            else
            {
                UpdateVersionUI(latestVersion);
            }
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // Any failure, including a timeout or an HTTP error status, reaches here and shows the
            // exception's own message after the prefix.
            string errorMsg = "버전 확인 실패: " + ex.Message;

            if (InvokeRequired)
            {
                Invoke(new Action(() => {
                    ShowError(errorMsg);
                }));
            }
            else
            {
                ShowError(errorMsg);
            }
        }
    }

    /// <summary>
    /// Returns the labels to the waiting state, so a recheck after a result or an error looks the
    /// same as the first check.
    /// </summary>
    private void ResetUIForChecking()
    {
        lblLatestVer.Text = "확인 중...";
        lblLatestVer.ForeColor = C_MUTED;
        lblStatusMsg.Text = "서버에서 버전 정보를 가져오는 중입니다...";
        lblStatusMsg.ForeColor = C_MUTED;
        btnRecheck.Enabled = false;
    }

    /// <summary>
    /// Shows the fetched text and picks green or amber by comparing it with CURRENT_VERSION through
    /// IsVersionUpToDate.
    /// </summary>
    private void UpdateVersionUI(string latestVersion)
    {
        lblLatestVer.Text = $"v{latestVersion}";
        btnRecheck.Enabled = true;

        bool upToDate = IsVersionUpToDate(CURRENT_VERSION, latestVersion);

        if (upToDate)
        {
            lblLatestVer.ForeColor = C_ON;
            lblStatusMsg.Text = "✅ 현재 최신 버전을 사용 중입니다!";
            lblStatusMsg.ForeColor = C_ON;
            pnlVersionBox.Invalidate();
        }
        else
        {
            lblLatestVer.ForeColor = Color.FromArgb(251, 191, 36); // Amber
            lblStatusMsg.Text = "⚠ 새 버전 (v" + latestVersion + ")이 출시되었습니다!\n아래 버튼을 눌러 최신 버전을 다운로드 하세요.";
            lblStatusMsg.ForeColor = Color.FromArgb(251, 191, 36);
            // Taller box so the two-line notice fits.
            lblStatusMsg.Size = new Size(400, 60);

            btnDownload.BackColor = Color.FromArgb(251, 191, 36);
            btnDownload.ForeColor = Color.FromArgb(13, 14, 26);
            // These handlers are added after the ones from BuildUI and both run on hover in
            // subscription order, so the amber colors set last are the ones seen.
            btnDownload.MouseEnter += (_, _) => btnDownload.BackColor = Color.FromArgb(255, 210, 80);
            btnDownload.MouseLeave += (_, _) => btnDownload.BackColor = Color.FromArgb(251, 191, 36);
        }

        Invalidate();
    }

    /// <summary>
    /// Marks the check as failed in red and re-enables recheck so the user can retry.
    /// </summary>
    private void ShowError(string message)
    {
        lblLatestVer.Text = "오류";
        lblLatestVer.ForeColor = Color.FromArgb(239, 68, 68);
        lblStatusMsg.Text = message;
        lblStatusMsg.ForeColor = Color.FromArgb(239, 68, 68);
        btnRecheck.Enabled = true;
    }

    /// <summary>
    /// Returns true when current is at least latest, trying three comparisons in turn.
    /// Version.TryParse needs two to four dotted numbers, so "1.1" against "1.2" gives 1.1 &lt; 1.2
    /// and false. A bare "2" fails that parse and falls to the float path, where 1.1 &lt; 2 also
    /// gives false. Anything else is compared as text, ordinally and ignoring case, and any
    /// exception counts as up to date.
    /// </summary>
    private static bool IsVersionUpToDate(string current, string latest)
    {
        try
        {
            if (Version.TryParse(current, out Version? vCurrent) && Version.TryParse(latest, out Version? vLatest))
            {
                return vCurrent >= vLatest;
            }
            
            // 간단한 단일 숫자/텍스트인 경우의 대처
            if (float.TryParse(current, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float fCurrent) &&
                float.TryParse(latest, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float fLatest))
            {
                return fCurrent >= fLatest;
            }

            return string.Compare(current, latest, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return true;
        }
    }

    private void DragForm()
    {
        // Frees the mouse capture the pressed header control holds, so the following message sent
        // to the form's own Handle is handled by the form rather than the child control.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0);
    }
}
