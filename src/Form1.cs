/*
 * Runs the main window of a screen scanner. The user marks a buff capture region and a debuff
 * capture region. A background loop then captures each marked region every few hundred
 * milliseconds, matches the listed items in it and pushes the results to two overlay windows. One
 * AppConfig, read at start and written back as JSON after every change, is the state shared by the
 * buttons, the overlays' drag events, the settings dialog and the scan loop. Icon sizes are
 * measured once per region and reset, together with the scanners' calibration, whenever the region
 * or the item list changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace dravofen
{
    /// <summary>
    /// Main window. Loads the settings, creates the scanners and both overlays, and joins the
    /// buttons, the scan hotkey and the scan loop to them.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The dark palette used by every control built below; C_ACCENT sets the scan button apart
        /// from the other buttons' fixed grey.
        /// </summary>
        private static readonly Color C_BG     = Color.FromArgb(13, 14, 26);
        private static readonly Color C_PANEL  = Color.FromArgb(20, 22, 40);
        private static readonly Color C_ACCENT = Color.FromArgb(99, 102, 241);
        private static readonly Color C_TEXT   = Color.FromArgb(226, 232, 240);
        private static readonly Color C_MUTED  = Color.FromArgb(100, 116, 139);

        private static readonly Font F_TITLE = new Font("맑은 고딕", 11F, FontStyle.Bold);
        private static readonly Font F_BTN   = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
        private static readonly Font F_TEXT  = new Font("맑은 고딕", 9F);

        /// <summary>
        /// Per-user file under the local application-data folder. SaveConfig creates the folder on
        /// the first write.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "전빠", "config.json");

        private AppConfig _config;
        /// <summary>
        /// This one Scanner serves both passes: it supplies the item list and measures icon sizes
        /// for both regions, while DebuffScanner only runs the debuff scan itself.
        /// </summary>
        private readonly Scanner _scanner = new Scanner();
        /// <summary>
        /// Null when no Korean OCR engine could be made; only the buff pass runs then.
        /// </summary>
        private readonly DebuffScanner _debuffScanner;
        private readonly BuffOverlayForm _buffOverlay = new BuffOverlayForm();
        private readonly DebuffOverlayForm _debuffOverlay = new DebuffOverlayForm();
        /// <summary>
        /// Icon sizes found in each region; 0 until DetectOptimalIconSize finds one.
        /// </summary>
        private int _buffIconSize;
        private int _debuffIconSize;
        /// <summary>
        /// Set while scanning runs.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// Session-only state, toggled by the lock button and never written to the config, so the
        /// overlays start unlocked on every run.
        /// </summary>
        private bool _locked;

        private readonly Button _btnScan;
        private readonly Button _btnLock;
        private readonly Label _lblStatus;

        public Form1()
        {
            // Loaded first because the hotkey handler, ApplyOverlaySettings and UpdateStatus all
            // read _config.
            _config = LoadConfig();

            Text            = "전빠";
            ClientSize      = new Size(352, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = C_BG;
            // The scan hotkey is seen here whichever button has focus.
            KeyPreview      = true;
            try { if (Environment.ProcessPath != null) Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath); } catch { }

            var lblTitle = new Label
            {
                Text      = "전빠  —  버프 / 디버프 체크",
                Font      = F_TITLE,
                ForeColor = C_TEXT,
                BackColor = C_PANEL,
                Dock      = DockStyle.Top,
                Height    = 44,
                Padding   = new Padding(14, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblTitle);

            // 버튼 생성 헬퍼: 2열 배치
            Button MakeButton(string text, int index, Action onClick)
            {
                var btn = new Button
                {
                    Text      = text,
                    Font      = F_BTN,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(38, 42, 68),
                    Cursor    = Cursors.Hand,
                    Size      = new Size(155, 38),
                    Location  = new Point(16 + index % 2 * 166, 60 + index / 2 * 48)
                };
                btn.FlatAppearance.BorderSize = 0;
                // Click passes no arguments to onClick, so the region buttons wrap SelectRegion in
                // a lambda that fixes the debuff flag.
                btn.Click += (_, _) => onClick();
                Controls.Add(btn);
                return btn;
            }

            MakeButton("버프 영역", 0, () => SelectRegion(false));
            MakeButton("디버프 영역", 1, () => SelectRegion(true));
            _btnScan = MakeButton("실시간 스캔", 2, ToggleScan);
            _btnScan.BackColor = C_ACCENT;
            MakeButton("버프 목록 관리", 3, OpenBuffList);
            MakeButton("환경 설정", 4, OpenSettings);
            _btnLock = MakeButton("오버레이 잠금", 5, ToggleLock);
            MakeButton("미니 가이드", 6, () => { using var guide = new MiniGuideForm(); guide.ShowDialog(this); });
            MakeButton("업데이트 확인", 7, () => { using var update = new UpdateForm(); update.ShowDialog(this); });

            _lblStatus = new Label
            {
                Font      = F_TEXT,
                ForeColor = C_MUTED,
                Location  = new Point(16, 256),
                Size      = new Size(322, 66),
                BackColor = Color.Transparent
            };
            Controls.Add(_lblStatus);

            // Every drag of an overlay is saved at once, so the new position is on disk before the
            // app closes.
            _buffOverlay.PositionChanged += (_, _) =>
            {
                _config.OverlayX = _buffOverlay.Left;
                _config.OverlayY = _buffOverlay.Top;
                SaveConfig();
            };
            _debuffOverlay.PositionChanged += (_, _) =>
            {
                _config.DebuffOverlayX = _debuffOverlay.Left;
                _config.DebuffOverlayY = _debuffOverlay.Top;
                SaveConfig();
            };
            // Runs only while this window has focus; KeyPreview lets it run even when a button
            // holds the focus.
            KeyDown += (_, e) => { if (_config.ScanKey.IsMatch(e.KeyCode)) ToggleScan(); };
            // The overlays are placed and shown only once the main window loads, not while it is
            // being built.
            Load += (_, _) => ApplyOverlaySettings();

            try
            {
                // When construction throws, the field stays null, and every later use goes through
                // ?. or a null check. The error is shown on Load rather than here, once the window
                // exists to own the message box.
                _debuffScanner = new DebuffScanner { IsPremium = _config.IsPremium };
            }
            catch (Exception ex)
            {
                Load += (_, _) => DarkMessageBox.Show(this, ex.Message + "\n디버프 스캔 없이 버프만 스캔합니다.", "오류");
            }
            // Fills the status label before the first paint so that it never shows empty.
            UpdateStatus();
        }

        /// <summary>
        /// Defaults when the file is missing or unreadable.
        /// </summary>
        private static AppConfig LoadConfig()
        {
            // A file holding the JSON literal null deserializes to null, hence the ?? fallback. A
            // parse or IO error falls to the same defaults, and the bad file stays until the next
            // SaveConfig overwrites it.
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8)) ?? new AppConfig();
            }
            catch (Exception) { }
            return new AppConfig();
        }

        private void SaveConfig()
        {
            try
            {
                // Needed on the first save of a fresh install, when the 전빠 folder does not exist
                // yet.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_config, Formatting.Indented), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A failure is reported in a box, not thrown, because this runs from event
                // handlers and from OnFormClosing.
                DarkMessageBox.Show(this, "설정 저장 실패: " + ex.Message, "오류");
            }
        }

        /// <summary>
        /// Places and shows the overlays as the settings say. Also undoes the live changes of a
        /// cancelled settings dialog.
        /// </summary>
        private void ApplyOverlaySettings()
        {
            // Each setter pushes the saved value to the overlay or overlays that have it. The
            // display mode goes last, after position, layout, column count, scale and visibility.
            _buffOverlay.Location = new Point(_config.OverlayX, _config.OverlayY);
            _debuffOverlay.Location = new Point(_config.DebuffOverlayX, _config.DebuffOverlayY);
            _buffOverlay.HorizontalLayout = _config.BuffHorizontalLayout;
            _debuffOverlay.ColCount = _config.DebuffColCount;
            SetSmartBorderScale(_config.SmartBorderIconScale);
            SetOverlayVisibility(_config.ShowBuffOverlay, _config.ShowDebuffOverlay);
            SetDisplayMode(_config.DisplayMode);
        }

        private void SetDisplayMode(OverlayDisplayMode mode)
        {
            _buffOverlay.ApplyDisplayMode(mode);
            _debuffOverlay.ApplyDisplayMode(mode);
        }

        private void SetSmartBorderScale(int scale)
        {
            _buffOverlay.SmartBorderScale = scale;
            _debuffOverlay.SmartBorderScale = scale;
        }

        private void SetOverlayVisibility(bool showBuff, bool showDebuff)
        {
            _buffOverlay.Visible = showBuff;
            _debuffOverlay.Visible = showDebuff;
        }

        private void SelectRegion(bool debuff)
        {
            using var selector = new RegionSelectorForm();
            // Cancel in the selector leaves the config and the calibration untouched.
            if (selector.ShowDialog(this) != DialogResult.OK) return;

            Rectangle r = selector.SelectedRegion;
            if (debuff)
            {
                _config.DebuffCaptureX = r.X;
                _config.DebuffCaptureY = r.Y;
                _config.DebuffCaptureWidth = r.Width;
                _config.DebuffCaptureHeight = r.Height;
                _config.DebuffCaptureRegionSet = true;
                // A new region may show icons at another scale, so the calibration is dropped and
                // the size is set back to 0. The next scan pass then measures it again.
                _debuffScanner?.ClearCalibration();
                _debuffIconSize = 0;
            }
            else
            {
                _config.CaptureX = r.X;
                _config.CaptureY = r.Y;
                _config.CaptureWidth = r.Width;
                _config.CaptureHeight = r.Height;
                _config.CaptureRegionSet = true;
                _scanner.ClearCalibration();
                _buffIconSize = 0;
            }
            SaveConfig();
            UpdateStatus();
        }

        private void ToggleScan()
        {
            // Stopping only cancels and forgets the source. The running pass finishes and waits
            // its delay, then the loop sees the token and ends. The status shows the scan as
            // stopped at once.
            if (_scanCts != null)
            {
                _scanCts.Cancel();
                _scanCts = null;
            }
            else if (!_config.CaptureRegionSet && !_config.DebuffCaptureRegionSet)
            {
                DarkMessageBox.Show(this, "먼저 [버프 영역] 또는 [디버프 영역]을 설정해 주세요.", "알림");
                return;
            }
            else
            {
                _scanCts = new CancellationTokenSource();
                CancellationToken token = _scanCts.Token;
                // One pass at a time off the UI thread, about every 300 ms. A pass that fails (a
                // capture error, an overlay closed under it) is dropped and the next one runs.
                Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        try { await ScanPassAsync(); } catch (Exception) { }
                        await Task.Delay(300);
                    }
                });
            }
            UpdateStatus();
        }

        private async Task ScanPassAsync()
        {
            // A region whose overlay is hidden is not captured at all, so a hidden overlay costs
            // no capture or matching.
            if (_config.CaptureRegionSet && _config.ShowBuffOverlay)
            {
                // Buff items are every category except 디버프류, and the debuff pass takes only that
                // category, so each item is checked in exactly one region.
                List<string> names = ItemNames(category => category != "디버프류");
                using Bitmap bmp = CaptureRegion(_config.CaptureX, _config.CaptureY, _config.CaptureWidth, _config.CaptureHeight);
                if (_buffIconSize == 0) _buffIconSize = _scanner.DetectOptimalIconSize(bmp, names);
                // With no size found yet every item comes back OFF.
                _buffOverlay.UpdateItems(_scanner.PerformTemplateMatching(bmp, names, _buffIconSize));
            }

            if (_debuffScanner != null && _config.DebuffCaptureRegionSet && _config.ShowDebuffOverlay)
            {
                List<string> names = ItemNames(category => category == "디버프류");
                using Bitmap bmp = CaptureRegion(_config.DebuffCaptureX, _config.DebuffCaptureY, _config.DebuffCaptureWidth, _config.DebuffCaptureHeight);
                // The debuff icon size is measured by the shared Scanner, the same call the buff
                // pass uses; only the scan itself goes to DebuffScanner.
                if (_debuffIconSize == 0) _debuffIconSize = _scanner.DetectOptimalIconSize(bmp, names);
                _debuffOverlay.UpdateItems(await _debuffScanner.PerformDebuffScanAsync(bmp, names, _debuffIconSize));
            }

            // The pass runs on a pool thread, so the label, button and overlay z-order updates are
            // marshalled to the UI thread. BeginInvoke does not wait, so the next pass is not held
            // up by the UI.
            BeginInvoke(new Action(() =>
            {
                UpdateStatus();
                _buffOverlay.RefreshTopMost();
                _debuffOverlay.RefreshTopMost();
            }));
        }

        /// <summary>
        /// Flattens the categories in DopingConfig order, then the items in each, so the list
        /// handed to the scanners follows that order.
        /// </summary>
        private List<string> ItemNames(Func<string, bool> category) =>
            _scanner.DopingConfig.Where(c => category(c.Category)).SelectMany(c => c.Items).Select(i => i.Name).ToList();

        /// <summary>
        /// Copies the screen rectangle at (x, y) into a new 32-bit bitmap of the same size. The
        /// caller owns and disposes it, as both scan passes do with using.
        /// </summary>
        private static Bitmap CaptureRegion(int x, int y, int width, int height)
        {
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(x, y, 0, 0, bmp.Size);
            }
            return bmp;
        }

        /// <summary>
        /// Rebuilds all three lines each time, e.g. "아이콘 크기: 버프 24px / 디버프 -" while only the buff
        /// size is known. The scan button's text doubles as the start/stop state that the user
        /// sees.
        /// </summary>
        private void UpdateStatus()
        {
            string scanning = _scanCts != null ? "실행 중" : "중지";
            string buffSize = _buffIconSize > 0 ? _buffIconSize + "px" : "-";
            string debuffSize = _debuffIconSize > 0 ? _debuffIconSize + "px" : "-";
            _lblStatus.Text =
                $"버프 영역: {(_config.CaptureRegionSet ? "설정됨" : "미설정")}   디버프 영역: {(_config.DebuffCaptureRegionSet ? "설정됨" : "미설정")}\n" +
                $"스캔: {scanning}   (단축키: {_config.ScanKey})\n" +
                $"아이콘 크기: 버프 {buffSize} / 디버프 {debuffSize}";
            _btnScan.Text = _scanCts != null ? "스캔 중지" : "실시간 스캔";
        }

        private void ToggleLock()
        {
            // Both overlays always share this one lock state.
            _locked = !_locked;
            _buffOverlay.SetLocked(_locked);
            _debuffOverlay.SetLocked(_locked);
            _btnLock.Text = _locked ? "오버레이 잠금 해제" : "오버레이 잠금";
        }

        private void OpenBuffList()
        {
            // The dialog is handed the scanner's live list. Only on OK is the list reloaded and
            // every calibration and icon size reset, so the next pass measures again with the new
            // items.
            using var dlg = new BuffListManagerForm(_scanner.DopingConfig);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            _scanner.ReloadDopingConfig();
            _scanner.ClearCalibration();
            _debuffScanner?.ClearCalibration();
            _buffIconSize = 0;
            _debuffIconSize = 0;
            UpdateStatus();
        }

        private async void OpenSettings()
        {
            // Remembered so that the server settings are fetched only on the step from not premium
            // to premium, not on every close of the dialog.
            bool wasPremium = _config.IsPremium;
            // The callbacks apply each choice to the overlays live while the dialog is open. They
            // do not touch _config, which is why Cancel can restore from it.
            using var dlg = new HotkeyForm(_config.ScanKey, _config.DisplayMode, _config.AlertVolume,
                _config.ShowBuffOverlay, _config.ShowDebuffOverlay, _config.DebuffColCount,
                _config.AccessToken, _config.IsPremium, _config.SmartBorderIconScale, _config.BuffHorizontalLayout)
            {
                OnDisplayModeChanged = SetDisplayMode,
                OnOverlayVisibilityChanged = SetOverlayVisibility,
                OnDebuffColCountChanged = count => _debuffOverlay.ColCount = count,
                OnSmartBorderScaleChanged = SetSmartBorderScale,
                OnBuffHorizontalLayoutChanged = horizontal => _buffOverlay.HorizontalLayout = horizontal
            };
            DialogResult result = dlg.ShowDialog(this);

            // The login writes these as soon as it ends, so they count whatever the result.
            _config.AccessToken = dlg.SelectedAccessToken;
            _config.IsPremium = dlg.SelectedIsPremium;
            if (_config.IsPremium && !wasPremium)
            {
                // The await resumes on the UI thread through the WinForms synchronization context,
                // so the config and the overlays below are changed there.
                AppConfig fromServer = await SettingsSynchronizer.LoadSettingsFromServerAsync(_config.AccessToken);
                if (fromServer != null)
                {
                    // The server copy replaces the whole config, so the session's token and
                    // premium flag are put back on it. Every other local field, regions and
                    // overlay positions included, now comes from the server copy.
                    fromServer.AccessToken = _config.AccessToken;
                    fromServer.IsPremium = true;
                    _config = fromServer;
                }
            }
            // Keeps the debuff scanner's premium flag in step whether or not the dialog was
            // confirmed.
            if (_debuffScanner != null) _debuffScanner.IsPremium = _config.IsPremium;

            if (result == DialogResult.OK)
            {
                // Dialog choices are written after any server load, so on OK they win over the
                // server's values.
                _config.ScanKey = dlg.SelectedKey;
                _config.DisplayMode = dlg.SelectedDisplayMode;
                _config.AlertVolume = dlg.SelectedVolume;
                _config.ShowBuffOverlay = dlg.SelectedShowBuff;
                _config.ShowDebuffOverlay = dlg.SelectedShowDebuff;
                _config.DebuffColCount = dlg.SelectedDebuffColCount;
                _config.SmartBorderIconScale = dlg.SelectedSmartBorderScale;
                _config.BuffHorizontalLayout = dlg.SelectedBuffHorizontal;
                // The upload is not awaited and its result is discarded, so a failed upload leaves
                // only the local file saved.
                if (_config.IsPremium) _ = SettingsSynchronizer.SaveSettingsToServerAsync(_config.AccessToken, _config);
            }
            // Saved on Cancel too, because the token and the premium flag above may always change.
            SaveConfig();
            // After Cancel this puts back what was saved; after OK it shows what was chosen.
            ApplyOverlaySettings();
            UpdateStatus();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels the scan and saves the config first, then releases both scanners.
            _scanCts?.Cancel();
            _scanCts = null;
            SaveConfig();
            _scanner.Dispose();
            _debuffScanner?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
