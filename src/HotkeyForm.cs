/*
 * Builds a settings dialog that records a keyboard shortcut and lets the user choose the overlay
 * display mode, buff and debuff visibility, debuff and buff arrangement, border scale, alert
 * volume and a login state. The constructor first fills every Selected* property from its
 * arguments. It then wires the controls so that each change is pushed at once through the matching
 * On* callback. Most Selected* values stay as they were until the OK handler copies the final
 * control states into them; the login handler is the exception. Key presses reach
 * HotkeyForm_KeyDown through KeyPreview and only replace a pending combination. The test button
 * copies an embedded mp3 to the temp folder and plays it through the Windows MCI API.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace dravofen
{
    /// <summary>
    /// A fixed-size dialog whose results are read back from its Selected* properties once it has
    /// closed.
    /// </summary>
    public class HotkeyForm : Form
    {
        /// <summary>
        /// Shows the pending combination held in tempKey; HotkeyForm_KeyDown rewrites it on every
        /// accepted key press.
        /// </summary>
        private readonly Label lblHotkey;
        
        // 새로운 화면 렌더링 라디오 버튼 3가지
        private readonly RadioButton rbBasic;
        /// <summary>
        /// Kept as a field, even though it is hidden, because the CheckedChanged handler and the OK
        /// handler both read its Checked state when they resolve the display mode.
        /// </summary>
        private readonly RadioButton rbIconOnly;
        private readonly RadioButton rbSmartBorder;
        
        private readonly TrackBar trackVolume;
        private readonly Label lblVolumeVal;

        /// <summary>
        /// The combination being edited. Key presses replace it, and it becomes SelectedKey only in
        /// the OK handler, so Cancel leaves SelectedKey as it was passed in.
        /// </summary>
        private ShortcutKey tempKey;
        public ShortcutKey SelectedKey { get; private set; }
        public int SelectedIconSize => 0; // 더 이상 레이아웃 파라미터를 사용하지 않음
        
        // 새 오버레이 라우팅 및 모드 프로퍼티
        public OverlayDisplayMode SelectedDisplayMode { get; private set; }
        public int SelectedVolume { get; private set; } // 0 ~ 100
        public bool SelectedShowBuff { get; private set; } // 오버레이 버프 표시 여부
        public bool SelectedShowDebuff { get; private set; } // 오버레이 디버프 표시 여부
        public int SelectedDebuffColCount { get; private set; } // 디버프 열 수
        /// <summary>
        /// Unlike the other outputs, this and SelectedIsPremium are written by the login button
        /// handler as soon as verification finishes, not by the OK handler, so they can change even
        /// when the dialog is then cancelled.
        /// </summary>
        public string SelectedAccessToken { get; private set; } = ""; // 디스코드 로그인 액세스 토큰 출력형
        public bool SelectedIsPremium { get; private set; } // 로그인 상태로 판정되었는지 여부 출력형
        public int SelectedSmartBorderScale { get; private set; } = 100; // 스마트 테두리 비율 출력형
        public bool SelectedBuffHorizontal { get; private set; } = false; // 버프 가로/세로 정렬 여부 출력형
        /// <summary>
        /// These callbacks fire while the user is still changing controls, before OK or Cancel, so
        /// a subscriber can preview a setting live. They do not update the matching Selected*
        /// property.
        /// </summary>
        public Action<OverlayDisplayMode>? OnDisplayModeChanged;
        public Action<int>? OnVolumeChanged;
        public Action<bool, bool>? OnOverlayVisibilityChanged;
        public Action<int>? OnDebuffColCountChanged;
        public Action<int>? OnSmartBorderScaleChanged;
        public Action<bool>? OnBuffHorizontalLayoutChanged;

        /// <summary>
        /// Dark palette shared by every control. C_ACCENT marks the selected radio button in each
        /// group and C_TEXT marks the unselected ones.
        /// </summary>
        private static readonly Color C_BG     = Color.FromArgb(13, 14, 26);
        private static readonly Color C_PANEL  = Color.FromArgb(22, 24, 44);
        private static readonly Color C_CARD   = Color.FromArgb(28, 30, 54);
        private static readonly Color C_TEXT   = Color.FromArgb(243, 244, 246);
        private static readonly Color C_MUTED  = Color.FromArgb(100, 116, 139);
        private static readonly Color C_ACCENT = Color.FromArgb(99, 102, 241);

        /// <summary>
        /// The arguments become the initial Selected* values and also decide which radio button
        /// starts checked in each group.
        /// </summary>
        public HotkeyForm(
            ShortcutKey currentKey, 
            OverlayDisplayMode currentDisplayMode, 
            int currentVolume, 
            bool showBuff, 
            bool showDebuff, 
            int debuffColCount,
            string currentAccessToken,
            bool isPremium,
            int currentScale,
            bool currentBuffHorizontal)
        {
            try
            {
                // ProcessPath can be null, in which case the form keeps its default icon. Any
                // failure while extracting the icon is swallowed, so the dialog still opens.
                if (Environment.ProcessPath != null)
                {
                    this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath);
                }
            }
            catch { }
            Text             = "환경 설정";
            Size             = new Size(430, 785);
            FormBorderStyle  = FormBorderStyle.FixedDialog;
            MaximizeBox      = false;
            MinimizeBox      = false;
            StartPosition    = FormStartPosition.CenterScreen;
            BackColor        = C_BG;
            // KeyPreview lets the form's KeyDown see a key before the focused radio button, track
            // bar or button does, so a combination can be captured whichever control has focus.
            KeyPreview       = true;

            // Built as a separate object from currentKey, so editing the pending combination does
            // not change the caller's key before OK.
            tempKey = new ShortcutKey { Key = currentKey.Key, Ctrl = currentKey.Ctrl, Shift = currentKey.Shift, Alt = currentKey.Alt };
            SelectedKey = currentKey;
            SelectedDisplayMode = currentDisplayMode;
            SelectedVolume = currentVolume;
            SelectedShowBuff = showBuff;
            SelectedShowDebuff = showDebuff;
            SelectedDebuffColCount = debuffColCount;
            SelectedAccessToken = currentAccessToken;
            SelectedIsPremium = isPremium;
            SelectedSmartBorderScale = currentScale;
            SelectedBuffHorizontal = currentBuffHorizontal;

            // Sections are docked to the top of this panel. WinForms lays out docked controls
            // starting from the last one added, so the later calls to root.Controls.Add decide the
            // on-screen order from top to bottom.
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };

            var info = new Label
            {
                Text      = "설정할 단축키 조합을 누르세요...",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Dock      = DockStyle.Top,
                Height    = 25,
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblHotkey = new Label
            {
                Text      = tempKey.ToString(),
                Font      = new Font("맑은 고딕", 12f, FontStyle.Bold),
                ForeColor = C_ACCENT,
                BackColor = C_PANEL,
                Dock      = DockStyle.Top,
                Height    = 35,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle
            };

            var displayPanel = new Panel { Dock = DockStyle.Top, Height = 75, Padding = new Padding(0, 10, 0, 0) };

            var lblDisplayLabel = new Label
            {
                Text      = "오버레이 디스플레이 모드:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 12),
                AutoSize  = true
            };

            // 라디오 버튼 생성 헬퍼: 390px 폭 배정
            RadioButton MakeRadio(string text, string hint, int top, bool active) => new RadioButton
            {
                Text      = text,
                Tag       = hint,
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = active ? C_ACCENT : C_TEXT,
                BackColor = active ? C_CARD : Color.Transparent,
                Location  = new Point(0, top),
                Size      = new Size(390, 30),
                Checked   = active,
                Cursor    = Cursors.Hand,
                Padding   = new Padding(4, 0, 0, 0)
            };

            // 0: 기본, 1: 심플 아이콘, 2: 스마트 테두리
            rbBasic = MakeRadio(
                "● 기본 모드  |  반투명 배경 + 아이콘 + 이름 텍스트",
                "기존 레이아웃 그대로. 반투명 다크 배경 위에 아이콘과 버프 이름이 표시됩니다.",
                38, false);

            // In MakeRadio only the last argument decides whether a button starts checked. Here
            // only rbSmartBorder is created checked, whatever currentDisplayMode is.
            rbIconOnly = MakeRadio(
                "● 심플 아이콘 모드  |  배경 완전 투명, 아이콘만 2열 표시",
                "배경이 사라지고 아이콘만 화면에 남습니다. 게임 화면 방해를 최소화합니다.",
                72, false);

            rbSmartBorder = MakeRadio(
                "● 스마트 테두리 모드  |  ON = 🟢 테두리, OFF = 🔴 테두리",
                "배경 투명 + 아이콘 ON 시 초록 테두리/글로우, OFF 시 빨간 테두리 + 반투명 처리.",
                38, true);

            // 분류 편의 요청에 따라 특수 옵션은 라디오 버튼 숨김 처리
            rbBasic.Visible = false;
            // All three display buttons sit in displayPanel, so WinForms keeps them as one
            // mutually exclusive group. Hiding two of them leaves rbSmartBorder as the only button
            // the user can see or click.
            rbIconOnly.Visible = false;

            // 각 라디오버튼에 호버 효과
            foreach (var rb in new[] { rbBasic, rbIconOnly, rbSmartBorder })
            {
                // The hover tint is a 30-alpha version of the accent colour. It is applied only to
                // an unchecked button, so the checked button keeps its C_CARD background.
                rb.MouseEnter += (_, _) => { if (!rb.Checked) rb.BackColor = Color.FromArgb(30, C_ACCENT.R, C_ACCENT.G, C_ACCENT.B); };
                rb.MouseLeave += (_, _) => { if (!rb.Checked) rb.BackColor = Color.Transparent; };
                // This handler is attached to all three buttons, and WinForms raises
                // CheckedChanged on both the button being unchecked and the one being checked.
                // Restyling all three each time keeps the colours consistent, and the rb.Checked
                // guard means OnDisplayModeChanged is raised only once per switch.
                rb.CheckedChanged += (s, _) =>
                {
                    rbBasic.BackColor        = rbBasic.Checked        ? C_CARD : Color.Transparent;
                    rbIconOnly.BackColor     = rbIconOnly.Checked     ? C_CARD : Color.Transparent;
                    rbSmartBorder.BackColor  = rbSmartBorder.Checked  ? C_CARD : Color.Transparent;
                    rbBasic.ForeColor        = rbBasic.Checked        ? C_ACCENT : C_TEXT;
                    rbIconOnly.ForeColor     = rbIconOnly.Checked     ? C_ACCENT : C_TEXT;
                    rbSmartBorder.ForeColor  = rbSmartBorder.Checked  ? C_ACCENT : C_TEXT;

                    if (rb.Checked)
                    {
                        // IconOnly is tested first, then SmartBorder, and Basic is the fallback
                        // when neither is checked. The OK handler uses the same order.
                        OverlayDisplayMode mode = rbIconOnly.Checked ? OverlayDisplayMode.IconOnly : 
                                                  (rbSmartBorder.Checked ? OverlayDisplayMode.SmartBorder : OverlayDisplayMode.Basic);
                        OnDisplayModeChanged?.Invoke(mode);
                    }
                };
            }

            displayPanel.Controls.Add(lblDisplayLabel);
            displayPanel.Controls.Add(rbBasic);
            displayPanel.Controls.Add(rbIconOnly);
            displayPanel.Controls.Add(rbSmartBorder);

            var volumePanel = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(0, 15, 0, 0) };
            var lblVolumeLabel = new Label
            {
                Text      = "알림 사운드 볼륨:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 15),
                AutoSize  = true
            };

            // The track bar's range of 0 to 100 matches the percentage shown in lblVolumeVal. A
            // currentVolume outside that range makes the TrackBar throw when Value is set.
            trackVolume = new TrackBar
            {
                Minimum       = 0,
                Maximum       = 100,
                Value         = currentVolume,
                TickFrequency = 10,
                Location      = new Point(140, 8),
                Width         = 110,
                Height        = 30,
                BackColor     = C_BG
            };

            lblVolumeVal = new Label
            {
                Text      = $"{currentVolume}%",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_ACCENT,
                Location  = new Point(255, 15),
                AutoSize  = true
            };

            var btnTestSound = new Button
            {
                Text      = "🔊 테스트",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(55, 65, 81),
                Cursor    = Cursors.Hand,
                Location  = new Point(285, 12),
                Size      = new Size(60, 23),
                Font      = new Font("맑은 고딕", 8f)
            };
            btnTestSound.FlatAppearance.BorderSize = 0;

            // Scroll fires while the thumb is being dragged, so the label and OnVolumeChanged
            // follow the thumb live. SelectedVolume changes only on OK.
            trackVolume.Scroll += (_, _) =>
            {
                lblVolumeVal.Text = $"{trackVolume.Value}%";
                OnVolumeChanged?.Invoke(trackVolume.Value);
            };

            btnTestSound.Click += (_, _) =>
            {
                // The test uses the slider's current value, not SelectedVolume, so the user hears
                // the volume they are about to confirm.
                PlayTestSound(trackVolume.Value);
            };

            volumePanel.Controls.Add(lblVolumeLabel);
            volumePanel.Controls.Add(trackVolume);
            volumePanel.Controls.Add(lblVolumeVal);
            volumePanel.Controls.Add(btnTestSound);

            // 오버레이 가시성 토글 패널
            var vizPanel = new Panel { Dock = DockStyle.Top, Height = 75, Padding = new Padding(0, 10, 0, 0) };
            var lblVizLabel = new Label
            {
                Text      = "오버레이 표시 설정:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 10),
                AutoSize  = true
            };

            // Each of these three buttons starts checked only for its own exact pair of showBuff
            // and showDebuff. If both are false, none is checked, and OK then stores false for
            // both unless the user picks one.
            var rbOverlayBoth = new RadioButton
            {
                Text      = "둘 다 표시",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (showBuff && showDebuff) ? C_ACCENT : C_TEXT,
                Location  = new Point(0, 35),
                Width     = 110,
                Checked   = showBuff && showDebuff,
                Cursor    = Cursors.Hand
            };

            var rbOverlayBuffOnly = new RadioButton
            {
                Text      = "도핑/버프만",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (showBuff && !showDebuff) ? C_ACCENT : C_TEXT,
                Location  = new Point(120, 35),
                Width     = 110,
                Checked   = showBuff && !showDebuff,
                Cursor    = Cursors.Hand
            };

            var rbOverlayDebuffOnly = new RadioButton
            {
                Text      = "디버프만",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (!showBuff && showDebuff) ? C_ACCENT : C_TEXT,
                Location  = new Point(240, 35),
                Width     = 110,
                Checked   = !showBuff && showDebuff,
                Cursor    = Cursors.Hand
            };

            // Each handler acts only when its own button becomes checked. The uncheck event on the
            // previously selected button does nothing, so OnOverlayVisibilityChanged fires once
            // per change with the (buff, debuff) pair for that choice.
            rbOverlayBoth.CheckedChanged += (s, e) =>
            {
                if (rbOverlayBoth.Checked)
                {
                    rbOverlayBoth.ForeColor = C_ACCENT;
                    rbOverlayBuffOnly.ForeColor = C_TEXT;
                    rbOverlayDebuffOnly.ForeColor = C_TEXT;
                    OnOverlayVisibilityChanged?.Invoke(true, true);
                }
            };

            rbOverlayBuffOnly.CheckedChanged += (s, e) =>
            {
                if (rbOverlayBuffOnly.Checked)
                {
                    rbOverlayBoth.ForeColor = C_TEXT;
                    rbOverlayBuffOnly.ForeColor = C_ACCENT;
                    rbOverlayDebuffOnly.ForeColor = C_TEXT;
                    OnOverlayVisibilityChanged?.Invoke(true, false);
                }
            };

            rbOverlayDebuffOnly.CheckedChanged += (s, e) =>
            {
                if (rbOverlayDebuffOnly.Checked)
                {
                    rbOverlayBoth.ForeColor = C_TEXT;
                    rbOverlayBuffOnly.ForeColor = C_TEXT;
                    rbOverlayDebuffOnly.ForeColor = C_ACCENT;
                    OnOverlayVisibilityChanged?.Invoke(false, true);
                }
            };

            vizPanel.Controls.Add(lblVizLabel);
            vizPanel.Controls.Add(rbOverlayBoth);
            vizPanel.Controls.Add(rbOverlayBuffOnly);
            vizPanel.Controls.Add(rbOverlayDebuffOnly);

            // 디버프 열 수 옵션 (10 or wrap)
            var debuffColPanel = new Panel { Dock = DockStyle.Top, Height = 75, Padding = new Padding(0, 10, 0, 0) };
            var lblDebuffColLabel = new Label
            {
                Text      = "디버프 배치 방법:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 10),
                AutoSize  = true
            };

            // The initial selection comes from debuffColCount: exactly 10 checks this button and
            // any value above 10 checks rbDebuffColMax. A value below 10, for example 5, checks
            // neither, and OK then stores 99 because rbDebuffCol10 is not checked.
            var rbDebuffCol10 = new RadioButton
            {
                Text      = "10열 정렬",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (debuffColCount == 10) ? C_ACCENT : C_TEXT,
                Location  = new Point(150, 35),
                Width     = 110,
                Checked   = (debuffColCount == 10),
                Cursor    = Cursors.Hand
            };

            var rbDebuffColMax = new RadioButton
            {
                Text      = "가로 한 줄 정렬",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (debuffColCount > 10) ? C_ACCENT : C_TEXT,
                Location  = new Point(0, 35),
                Width     = 140,
                Checked   = (debuffColCount > 10),
                Cursor    = Cursors.Hand
            };

            rbDebuffCol10.CheckedChanged += (s, e) =>
            {
                if (rbDebuffCol10.Checked)
                {
                    rbDebuffCol10.ForeColor = C_ACCENT;
                    rbDebuffColMax.ForeColor = C_TEXT;
                    OnDebuffColCountChanged?.Invoke(10);
                }
            };

            rbDebuffColMax.CheckedChanged += (s, e) =>
            {
                if (rbDebuffColMax.Checked)
                {
                    rbDebuffCol10.ForeColor = C_TEXT;
                    rbDebuffColMax.ForeColor = C_ACCENT;
                    // The arrangement chosen here is reported as the fixed count 99, the same
                    // value the OK handler stores for this choice.
                    OnDebuffColCountChanged?.Invoke(99);
                }
            };

            debuffColPanel.Controls.Add(lblDebuffColLabel);
            debuffColPanel.Controls.Add(rbDebuffCol10);
            debuffColPanel.Controls.Add(rbDebuffColMax);

            // 스마트 테두리 크기 비율 옵션 (80 / 100 / 120)
            var scalePanel = new Panel { Dock = DockStyle.Top, Height = 75, Padding = new Padding(0, 10, 0, 0) };
            var lblScaleLabel = new Label
            {
                Text      = "스마트 테두리 크기 비율:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 10),
                AutoSize  = true
            };

            // Only the exact values 80, 100 and 120 preselect a button here. Any other
            // currentScale, such as 90, leaves all three unchecked, and OK then falls back to 100.
            var rbScale80 = new RadioButton
            {
                Text      = "80% (축소)",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (currentScale == 80) ? C_ACCENT : C_TEXT,
                Location  = new Point(0, 35),
                Width     = 110,
                Checked   = (currentScale == 80),
                Cursor    = Cursors.Hand
            };

            var rbScale100 = new RadioButton
            {
                Text      = "100% (기본)",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (currentScale == 100) ? C_ACCENT : C_TEXT,
                Location  = new Point(120, 35),
                Width     = 110,
                Checked   = (currentScale == 100),
                Cursor    = Cursors.Hand
            };

            var rbScale120 = new RadioButton
            {
                Text      = "120% (확대)",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (currentScale == 120) ? C_ACCENT : C_TEXT,
                Location  = new Point(240, 35),
                Width     = 110,
                Checked   = (currentScale == 120),
                Cursor    = Cursors.Hand
            };

            rbScale80.CheckedChanged += (s, e) =>
            {
                if (rbScale80.Checked)
                {
                    rbScale80.ForeColor = C_ACCENT;
                    rbScale100.ForeColor = C_TEXT;
                    rbScale120.ForeColor = C_TEXT;
                    OnSmartBorderScaleChanged?.Invoke(80);
                }
            };

            rbScale100.CheckedChanged += (s, e) =>
            {
                if (rbScale100.Checked)
                {
                    rbScale80.ForeColor = C_TEXT;
                    rbScale100.ForeColor = C_ACCENT;
                    rbScale120.ForeColor = C_TEXT;
                    OnSmartBorderScaleChanged?.Invoke(100);
                }
            };

            rbScale120.CheckedChanged += (s, e) =>
            {
                if (rbScale120.Checked)
                {
                    rbScale80.ForeColor = C_TEXT;
                    rbScale100.ForeColor = C_TEXT;
                    rbScale120.ForeColor = C_ACCENT;
                    OnSmartBorderScaleChanged?.Invoke(120);
                }
            };

            scalePanel.Controls.Add(lblScaleLabel);
            scalePanel.Controls.Add(rbScale80);
            scalePanel.Controls.Add(rbScale100);
            scalePanel.Controls.Add(rbScale120);

            // 버프 배치 옵션 (세로 / 가로)
            var buffLayoutPanel = new Panel { Dock = DockStyle.Top, Height = 75, Padding = new Padding(0, 10, 0, 0) };
            var lblBuffLayoutLabel = new Label
            {
                Text      = "버프 배치 방법:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 10),
                AutoSize  = true
            };

            // The two layout buttons form one group inside buffLayoutPanel, and exactly one of
            // them always starts checked because they test opposite values of
            // currentBuffHorizontal.
            var rbBuffVertical = new RadioButton
            {
                Text      = "세로 두 줄 정렬",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = (!currentBuffHorizontal) ? C_ACCENT : C_TEXT,
                Location  = new Point(150, 35),
                Width     = 140,
                Checked   = (!currentBuffHorizontal),
                Cursor    = Cursors.Hand
            };

            var rbBuffHorizontal = new RadioButton
            {
                Text      = "가로 두 줄 정렬",
                Font      = new Font("맑은 고딕", 9.0f, FontStyle.Bold),
                ForeColor = currentBuffHorizontal ? C_ACCENT : C_TEXT,
                Location  = new Point(0, 35),
                Width     = 140,
                Checked   = currentBuffHorizontal,
                Cursor    = Cursors.Hand
            };

            rbBuffVertical.CheckedChanged += (s, e) =>
            {
                if (rbBuffVertical.Checked)
                {
                    rbBuffVertical.ForeColor = C_ACCENT;
                    rbBuffHorizontal.ForeColor = C_TEXT;
                    OnBuffHorizontalLayoutChanged?.Invoke(false);
                }
            };

            rbBuffHorizontal.CheckedChanged += (s, e) =>
            {
                if (rbBuffHorizontal.Checked)
                {
                    rbBuffVertical.ForeColor = C_TEXT;
                    rbBuffHorizontal.ForeColor = C_ACCENT;
                    OnBuffHorizontalLayoutChanged?.Invoke(true);
                }
            };

            buffLayoutPanel.Controls.Add(lblBuffLayoutLabel);
            buffLayoutPanel.Controls.Add(rbBuffVertical);
            buffLayoutPanel.Controls.Add(rbBuffHorizontal);

            // --- 디스코드 로그인 토큰 공유 패널 ---
            var tokenPanel = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(0, 10, 0, 0) };
            var lblTokenLabel = new Label
            {
                Text      = "마비마켓 로그인:",
                Font      = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                ForeColor = C_TEXT,
                Location  = new Point(0, 10),
                AutoSize  = true
            };

            var btnDiscordLogin = new Button
            {
                Text      = "   🔗  디스코드로 로그인",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(88, 101, 242), // Discord Blurple
                Cursor    = Cursors.Hand,
                Location  = new Point(0, 32),
                Size      = new Size(390, 38),
                Font      = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            btnDiscordLogin.FlatAppearance.BorderSize = 0;
            btnDiscordLogin.MouseEnter += (_, _) => btnDiscordLogin.BackColor = Color.FromArgb(71, 82, 196);
            btnDiscordLogin.MouseLeave += (_, _) => btnDiscordLogin.BackColor = Color.FromArgb(88, 101, 242);

            // The first status text reflects only the isPremium argument; the login handler
            // rewrites it later.
            var lblTokenStatus = new Label
            {
                Text      = isPremium ? "상태: 로그인 완료 ✅" : "상태: 로그인 안 됨 (비 로그인 상태 - 일부 기능 제한)",
                Font      = new Font("맑은 고딕", 9f, FontStyle.Bold),
                ForeColor = isPremium ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113),
                Location  = new Point(0, 80),
                Width     = 390,
                Height    = 20
            };

            // The button is disabled for the whole wait so that a second click cannot start
            // another login while one is pending. It is re-enabled after the success, rejection
            // and cancel branches all finish.
            btnDiscordLogin.Click += async (s, e) =>
            {
                btnDiscordLogin.Enabled = false;
                btnDiscordLogin.Text = "   ⏳  브라우저에서 로그인 중...";
                lblTokenStatus.Text = "상태: 브라우저 로그인 대기 중...";
                lblTokenStatus.ForeColor = C_MUTED;

                // A null token means the login flow gave no token; the status text treats that as
                // cancelled or timed out. In that case SelectedIsPremium and SelectedAccessToken
                // keep their earlier values.
                string? token = await DiscordOAuthHelper.StartLoginAsync();
                if (token != null)
                {
                    // The token is stored only after the verifier accepts it. If it is rejected,
                    // SelectedIsPremium is cleared but the token held from before stays in
                    // SelectedAccessToken.
                    var result = await TokenVerifier.VerifyTokenAsync(token);
                    if (result.Valid)
                    {
                        SelectedAccessToken = token;
                        SelectedIsPremium = true;
                        // ExpiresAt is optional. When it is present it is appended in yyyy-MM-dd
                        // HH:mm form; otherwise only the success text is shown.
                        lblTokenStatus.Text = "상태: 로그인 완료 ✅" + (result.ExpiresAt != null ? $" (만료일: {result.ExpiresAt.Value:yyyy-MM-dd HH:mm})" : "");
                        lblTokenStatus.ForeColor = Color.FromArgb(52, 211, 153);
                        DarkMessageBox.Show(this, "디스코드 로그인 성공!\n모든 기능이 활성화됩니다.", "로그인 성공");
                    }
                    else
                    {
                        SelectedIsPremium = false;
                        lblTokenStatus.Text = "상태: 로그인 안 됨 (" + result.Message + ")";
                        lblTokenStatus.ForeColor = Color.FromArgb(248, 113, 113);
                        DarkMessageBox.Show(this, "로그인에 실패했습니다.\n사유: " + result.Message, "로그인 실패");
                    }
                }
                else
                {
                    lblTokenStatus.Text = "상태: 로그인 취소 또는 시간 초과";
                    lblTokenStatus.ForeColor = Color.FromArgb(248, 113, 113);
                }

                btnDiscordLogin.Enabled = true;
                btnDiscordLogin.Text = "   🔗  디스코드로 로그인";
            };

            tokenPanel.Controls.Add(lblTokenLabel);
            tokenPanel.Controls.Add(btnDiscordLogin);
            tokenPanel.Controls.Add(lblTokenStatus);

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            // Setting DialogResult on the button makes a modal ShowDialog call return OK when this
            // button is clicked. The Click handler below still runs first and copies the control
            // states.
            var btnOK = new Button
            {
                Text         = "확인",
                DialogResult = DialogResult.OK,
                FlatStyle    = FlatStyle.Flat,
                ForeColor    = Color.White,
                BackColor    = C_ACCENT,
                Cursor       = Cursors.Hand,
                Width        = 100,
                Dock         = DockStyle.Right
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += (_, _) => 
            {
                // The outputs are read from the controls, not from the values already sent through
                // the callbacks. For example, with rbScale120 checked, the expression gives 120;
                // with no scale button checked, it gives 100.
                SelectedKey = tempKey;
                SelectedDisplayMode = rbIconOnly.Checked ? OverlayDisplayMode.IconOnly : (rbSmartBorder.Checked ? OverlayDisplayMode.SmartBorder : OverlayDisplayMode.Basic);
                SelectedVolume = trackVolume.Value;
                // Both-visible counts toward both flags. So "둘 다 표시" gives true/true, buff-only
                // gives true/false, debuff-only gives false/true, and no selection gives
                // false/false.
                SelectedShowBuff = rbOverlayBoth.Checked || rbOverlayBuffOnly.Checked;
                SelectedShowDebuff = rbOverlayBoth.Checked || rbOverlayDebuffOnly.Checked;
                SelectedDebuffColCount = rbDebuffCol10.Checked ? 10 : 99;
                SelectedSmartBorderScale = rbScale80.Checked ? 80 : (rbScale120.Checked ? 120 : 100);
                SelectedBuffHorizontal = rbBuffHorizontal.Checked;
                Close();
            };

            // Cancel only closes the form. Changes already pushed through the On* callbacks and
            // any login result are not rolled back here.
            var btnCancel = new Button
            {
                Text         = "취소",
                DialogResult = DialogResult.Cancel,
                FlatStyle    = FlatStyle.Flat,
                ForeColor    = C_TEXT,
                BackColor    = Color.FromArgb(55, 65, 81),
                Cursor       = Cursors.Hand,
                Width        = 100,
                Dock         = DockStyle.Left
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (_, _) => Close();

            btnPanel.Controls.Add(btnCancel);
            btnPanel.Controls.Add(btnOK);

            // Because docking starts from the last control added, btnPanel takes the bottom edge
            // first. Then info, lblHotkey, displayPanel, vizPanel, debuffColPanel, scalePanel,
            // buffLayoutPanel, volumePanel and tokenPanel stack downward from the top in that
            // order.
            root.Controls.Add(tokenPanel);
            root.Controls.Add(volumePanel);
            root.Controls.Add(buffLayoutPanel);
            root.Controls.Add(scalePanel);
            root.Controls.Add(debuffColPanel);
            root.Controls.Add(vizPanel);
            root.Controls.Add(displayPanel);
            root.Controls.Add(lblHotkey);
            root.Controls.Add(info);
            root.Controls.Add(btnPanel);

            Controls.Add(root);

            // Subscribed last, after lblHotkey and tempKey exist, because the handler writes to
            // both.
            KeyDown += HotkeyForm_KeyDown;
        }

        /// <summary>
        /// Plays the alert at a volume from 0 to 100 and returns at once. Any exception along the
        /// way falls back to the system beep.
        /// </summary>
        private void PlayTestSound(int volume)
        {
            // A volume of zero or less plays nothing at all, not even the beep.
            if (volume <= 0) return;

            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // 비바연장.mp3 발행 리소스 명칭 도출 (네임스페이스 유연 대응)
                string fileName = "비바연장.mp3";
                // The resource is matched by file-name suffix, ignoring case, so the match does
                // not depend on the namespace prefix in the manifest name. The first match wins.
                string? resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));

                if (resourceName == null)
                {
                    System.Media.SystemSounds.Beep.Play();
                    return;
                }

                // MCI opens files by path, so the embedded resource is copied into a fixed
                // subfolder of the user's temp directory. CreateDirectory runs only when that
                // folder is missing.
                string tempPath = Path.Combine(Path.GetTempPath(), "WFDopingCheck_Sounds");
                if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);

                string tempFilePath = Path.Combine(tempPath, fileName);

                // 캐시된 파일이 없으면 리소스에서 복제 실행
                if (!File.Exists(tempFilePath) || new FileInfo(tempFilePath).Length == 0)
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    using var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write);
                    // If the stream is null, the dereference throws, and the catch block plays the
                    // beep instead.
                    stream!.CopyTo(fileStream);
                }

                // MCI 고유 별칭 달기
                string alias = "alert_test";
                // The alias is fixed. Closing it before reopening lets repeated clicks restart the
                // sound instead of failing because the alias is already open. Closing an alias
                // that is not open only returns an MCI error code.
                mciSendString("close " + alias, null, 0, IntPtr.Zero);
                mciSendString($"open \"{tempFilePath}\" type mpegvideo alias {alias}", null, 0, IntPtr.Zero);
                // MCI's setaudio volume runs from 0 to 1000, so the slider percentage is
                // multiplied by 10; for example, 70% becomes 700.
                mciSendString($"setaudio {alias} volume to {volume * 10}", null, 0, IntPtr.Zero);
                // The play command has no wait flag, so playback continues after the method
                // returns. MCI reports errors through its return value, which is not read here, so
                // an MCI failure is silent and never reaches the catch block.
                mciSendString($"play {alias} from 0", null, 0, IntPtr.Zero);
            }
            catch
            {
                // 실패 시 시스템 비프음 우회 실행
                try { System.Media.SystemSounds.Beep.Play(); } catch { }
            }
        }

        /// <summary>
        /// Each accepted key press replaces tempKey completely; nothing is combined with the
        /// previous value.
        /// </summary>
        private void HotkeyForm_KeyDown(object? sender, KeyEventArgs e)
        {
            // Suppressing the key press keeps it from also acting on the focused control, such as
            // moving the track bar or toggling a radio button.
            e.SuppressKeyPress = true;
            Keys key = e.KeyCode;

            // While an IME is composing, KeyCode arrives as ProcessKey. ImmGetVirtualKey asks the
            // IME for the actual virtual key so the real key can be recorded.
            if (key == Keys.ProcessKey)
            {
                key = (Keys)ImmGetVirtualKey(Handle);
            }

            bool ctrl = e.Control;
            bool shift = e.Shift;
            bool alt = e.Alt;

            // A modifier pressed on its own (Control, Shift, Alt as Menu, or a Windows key) is
            // ignored. The previous combination stays displayed until a non-modifier key arrives
            // together with the current modifier state.
            if (key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LWin || key == Keys.RWin)
                return;

            tempKey = new ShortcutKey
            {
                Key   = key,
                Ctrl  = ctrl,
                Shift = shift,
                Alt   = alt
            };

            lblHotkey.Text = tempKey.ToString();
        }

        /// <summary>
        /// Sends a text command string to the Windows multimedia control interface. The
        /// return-string buffer and callback handle are not used here.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern long mciSendString(string strCommand, StringBuilder? strReturn, int iReturnLength, IntPtr hwndCallback);

        /// <summary>
        /// Returns the virtual key behind an IME-processed keystroke for the given window.
        /// HotkeyForm_KeyDown calls it only when KeyCode is ProcessKey.
        /// </summary>
        [DllImport("imm32.dll")]
        private static extern int ImmGetVirtualKey(IntPtr hwnd);
    }
}
