/*
 * Lets the user choose which conditions belong to the doping, buff and debuff categories, and
 * writes that choice back to doping_items.json. The constructor loads a classification config from
 * disk or an embedded resource, then the condition catalogue and its icons. It then fills the
 * three right-hand lists from the caller's config, and finally fills the left list. The four
 * ListViews are the working state. Every add or remove rebuilds the left list through
 * FilterLocalConditions, so a condition shows either on the left or in one right list.
 * SaveAndClose turns the right lists into DopingItems and merges them into the file, replacing
 * only those three categories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Drawing;

namespace dravofen
{
    public class BuffListManagerForm : Form
    {
        /// <summary>
        /// Native calls used only by DragForm to let the user move this borderless window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint="SendMessage")] private static extern int SendMessage(nint hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", EntryPoint="ReleaseCapture")] private static extern bool ReleaseCapture();

        private Panel pnlHeader;
        private Label lblTitle;
        private Button btnClose;
        
        private TextBox txtSearch;
        private Button btnSearchLocal;
        /// <summary>
        /// Shows catalogue entries that match the search box and are not already in any of the
        /// three selected lists.
        /// </summary>
        private ListView lvLocal;
        
        /// <summary>
        /// Each item's Text is the condition name and its ImageKey is the same name; SaveAndClose
        /// reads these three lists as the result.
        /// </summary>
        private ListView lvDopings;
        private ListView lvBuffs;
        private ListView lvDebuffs;
        
        private Button btnAddDoping;
        private Button btnAddBuff;
        private Button btnAddDebuff;
        private Button btnRemove;

        private Button btnSave;
        private Button btnCancel;

        /// <summary>
        /// Shared by all four list views and keyed by condition name, so any item whose ImageKey is
        /// its name finds its icon here.
        /// </summary>
        private ImageList imgList;

        /// <summary>
        /// Used only by GetItemCategory for automatic sorting; it stays empty if neither source
        /// loads, and then every item falls through to the keyword rules.
        /// </summary>
        private List<DopingCategory> _masterConfig = new List<DopingCategory>();
        /// <summary>
        /// The full catalogue, sorted by name, from which the left list is filtered.
        /// </summary>
        private List<LocalCondition> _allConditions = new List<LocalCondition>();
        /// <summary>
        /// The caller's config. It seeds the three selected lists and the alias map, and this form
        /// only reads it.
        /// </summary>
        private readonly List<DopingCategory> _originalConfig;
        /// <summary>
        /// Maps an item name to its existing alias list, ignoring case; if a name appears in two
        /// categories, the later one overwrites the earlier.
        /// </summary>
        private readonly Dictionary<string, List<string>> _aliasMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Common Colors matching the design
        private static readonly Color C_BG        = Color.FromArgb(13, 14, 26);
        private static readonly Color C_PANEL     = Color.FromArgb(20, 22, 40);
        private static readonly Color C_CARD      = Color.FromArgb(28, 30, 54);
        private static readonly Color C_ACCENT    = Color.FromArgb(99, 102, 241);
        private static readonly Color C_TEXT      = Color.FromArgb(226, 232, 240);
        private static readonly Color C_MUTED     = Color.FromArgb(100, 116, 139);
        private static readonly Color C_ON        = Color.FromArgb(52, 211, 153);
        private static readonly Color C_OFF       = Color.FromArgb(75, 85, 99);

        private static readonly Font F_TITLE = new Font("맑은 고딕", 11F, FontStyle.Bold);
        private static readonly Font F_ITEM  = new Font("맑은 고딕", 9F);
        private static readonly Font F_BOLD  = new Font("맑은 고딕", 9F, FontStyle.Bold);
        private static readonly Font F_TINY  = new Font("맑은 고딕", 8F);

        /// <summary>
        /// The call order matters: InitializeComponent creates imgList before LoadLocalConditions
        /// adds icons to it, and PopulateSelectedList runs before FilterLocalConditions so that
        /// selected names are hidden from the left list.
        /// </summary>
        public BuffListManagerForm(List<DopingCategory> currentConfig)
        {
            _originalConfig = currentConfig;

            // Build quick lookup map for existing item aliases
            foreach (var cat in _originalConfig)
            {
                foreach (var item in cat.Items)
                {
                    _aliasMap[item.Name] = item.Aliases;
                }
            }

            // A readable file wins; the embedded resource is tried when the file is missing or
            // deserializes to null, and any exception leaves _masterConfig as whatever was already
            // set.
            try
            {
                string jsonPath = GetDopingItemsJsonPath();
                bool loadedFromFile = false;
                if (File.Exists(jsonPath))
                {
                    string json = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                    var config = JsonConvert.DeserializeObject<List<DopingCategory>>(json);
                    if (config != null)
                    {
                        _masterConfig = config;
                        loadedFromFile = true;
                    }
                }

                if (!loadedFromFile)
                {
                    // Scan embedded resources as fallback
                    Assembly thisAsm = Assembly.GetExecutingAssembly();
                    // Takes the first manifest resource whose name ends with doping_items.json; if
                    // there is none, the classification config stays empty.
                    string? resName = thisAsm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("doping_items.json"));
                    if (resName != null)
                    {
                        using (Stream? stream = thisAsm.GetManifestResourceStream(resName))
                        using (StreamReader reader = new StreamReader(stream!))
                        {
                            var config = JsonConvert.DeserializeObject<List<DopingCategory>>(reader.ReadToEnd());
                            if (config != null)
                            {
                                _masterConfig = config;
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* Silently fail */ }

            InitializeComponent();
            // Uses the executable's associated icon, and ignores any failure.
            try { if (Environment.ProcessPath != null) this.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath); } catch { }
            
            LoadLocalConditions();
            PopulateSelectedList();
            FilterLocalConditions();
        }

        /// <summary>
        /// Builds the layout at fixed coordinates. With pad 15, panel width 360, gap 10 and button
        /// width 50, the middle column starts at x 385 and the right panel at 445, ending at 805
        /// inside the 820-wide form. Double-clicking the left list auto-sorts the selection. Each
        /// middle button adds it to one fixed category. Double-clicking a right list removes only
        /// from that list, while the remove button clears selections in all three. Resize handlers
        /// keep the close, save and cancel buttons pinned to the right edge.
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new Size(820, 720);
            this.MinimumSize = new System.Drawing.Size(820, 720);
            this.BackColor = C_BG;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;

            // Header
            pnlHeader = new Panel { BackColor = C_PANEL, Dock = DockStyle.Top, Height = 45 };
            pnlHeader.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };
            lblTitle = new Label { Text = "사용할 버프 목록 관리", Font = F_TITLE, ForeColor = C_TEXT, AutoSize = true, Location = new Point(14, 12), BackColor = Color.Transparent };
            lblTitle.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) DragForm(); };
            btnClose = new Button { Text = "✕", Size = new Size(32, 32), Location = new Point(this.Width - 40, 6), FlatStyle = FlatStyle.Flat, ForeColor = C_MUTED, BackColor = Color.Transparent, Cursor = Cursors.Hand, Font = F_BOLD };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (_, _) => this.Close();
            btnClose.MouseEnter += (_, _) => { btnClose.BackColor = Color.FromArgb(220, 50, 47); btnClose.ForeColor = Color.White; };
            btnClose.MouseLeave += (_, _) => { btnClose.BackColor = Color.Transparent; btnClose.ForeColor = C_MUTED; };

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(btnClose);
            this.Controls.Add(pnlHeader);

            pnlHeader.Resize += (_, _) => { btnClose.Location = new System.Drawing.Point(pnlHeader.Width - 40, 6); };

            // Icon list
            imgList = new ImageList
            {
                ImageSize = new Size(18, 18),
                ColorDepth = ColorDepth.Depth32Bit
            };

            // Paddings
            int pad = 15;
            int gap = 10;
            int panelWidth = 360;
            int btnWidth = 50;
            int arrowX = pad + panelWidth + gap;
            int rightPanelX = arrowX + btnWidth + gap;
            int panelY = 60;
            int panelHeight = 570;

            // ========================================
            // LEFT PANEL: Local Conditions
            // ========================================
            var pnlLocal = new Panel { Location = new System.Drawing.Point(pad, panelY), Size = new System.Drawing.Size(panelWidth, panelHeight), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom };

            var lblSearch = new Label { Text = "🔍", Font = F_BOLD, ForeColor = C_ACCENT, Location = new System.Drawing.Point(0, 5), Size = new System.Drawing.Size(25, 20) };
            txtSearch = new TextBox { Location = new System.Drawing.Point(30, 2), Size = new System.Drawing.Size(panelWidth - 90, 25), BackColor = C_PANEL, ForeColor = C_TEXT, BorderStyle = BorderStyle.FixedSingle, Font = F_ITEM };
            txtSearch.TextChanged += (_, _) => FilterLocalConditions();
            txtSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { FilterLocalConditions(); e.SuppressKeyPress = true; } };

            btnSearchLocal = new Button { Text = "검색", Location = new System.Drawing.Point(panelWidth - 55, 1), Size = new System.Drawing.Size(55, 25), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 42, 68), ForeColor = C_TEXT, Font = F_BOLD, Cursor = Cursors.Hand };
            btnSearchLocal.FlatAppearance.BorderSize = 0;
            btnSearchLocal.Click += (_, _) => FilterLocalConditions();

            lvLocal = new ListView { Location = new System.Drawing.Point(0, 35), Size = new System.Drawing.Size(panelWidth, panelHeight - 35), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom, View = View.Details, FullRowSelect = true, BackColor = C_PANEL, ForeColor = C_TEXT, BorderStyle = BorderStyle.None, Font = F_ITEM, SmallImageList = imgList };
            lvLocal.Columns.Add("이름", 150);
            lvLocal.Columns.Add("설명", 190);
            lvLocal.DoubleClick += (s, e) => AddSelectedItemsAuto();

            pnlLocal.Controls.Add(lblSearch);
            pnlLocal.Controls.Add(txtSearch);
            pnlLocal.Controls.Add(btnSearchLocal);
            pnlLocal.Controls.Add(lvLocal);
            this.Controls.Add(pnlLocal);

            // ========================================
            // MIDDLE PANEL: Buttons Column
            // ========================================
            var pnlMiddle = new Panel { Location = new System.Drawing.Point(arrowX, panelY), Size = new System.Drawing.Size(btnWidth, panelHeight), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom };

            btnAddDoping = new Button { Text = "도핑", Location = new System.Drawing.Point(0, 90), Size = new System.Drawing.Size(btnWidth, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 140, 80), ForeColor = Color.White, Font = F_TINY, Cursor = Cursors.Hand };
            btnAddDoping.FlatAppearance.BorderSize = 0;
            btnAddDoping.Click += (_, _) => AddSelectedItem("도핑류");

            btnAddBuff = new Button { Text = "버프", Location = new System.Drawing.Point(0, 190), Size = new System.Drawing.Size(btnWidth, 35), FlatStyle = FlatStyle.Flat, BackColor = C_ACCENT, ForeColor = Color.White, Font = F_TINY, Cursor = Cursors.Hand };
            btnAddBuff.FlatAppearance.BorderSize = 0;
            btnAddBuff.Click += (_, _) => AddSelectedItem("버프류");

            btnAddDebuff = new Button { Text = "디버프", Location = new System.Drawing.Point(0, 290), Size = new System.Drawing.Size(btnWidth, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(239, 68, 68), ForeColor = Color.White, Font = F_TINY, Cursor = Cursors.Hand };
            btnAddDebuff.FlatAppearance.BorderSize = 0;
            btnAddDebuff.Click += (_, _) => AddSelectedItem("디버프류");

            btnRemove = new Button { Text = "제거", Location = new System.Drawing.Point(0, 450), Size = new System.Drawing.Size(btnWidth, 35), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(185, 28, 28), ForeColor = Color.White, Font = F_TINY, Cursor = Cursors.Hand };
            btnRemove.FlatAppearance.BorderSize = 0;
            btnRemove.Click += (_, _) => RemoveSelectedItem(null);

            pnlMiddle.Controls.Add(btnAddDoping);
            pnlMiddle.Controls.Add(btnAddBuff);
            pnlMiddle.Controls.Add(btnAddDebuff);
            pnlMiddle.Controls.Add(btnRemove);
            this.Controls.Add(pnlMiddle);

            // ========================================
            // RIGHT PANEL: Selected Lists
            // ========================================
            var pnlRight = new Panel { Location = new System.Drawing.Point(rightPanelX, panelY), Size = new System.Drawing.Size(panelWidth, panelHeight), Anchor = AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom };

            // 1. Dopings Section
            var pnlDopings = new Panel { Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(panelWidth, 180), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            var lblDopings = new Label { Text = "등록된 도핑류 목록", Font = F_BOLD, ForeColor = Color.FromArgb(52, 211, 153), Location = new System.Drawing.Point(0, 5), Size = new System.Drawing.Size(panelWidth, 20) };
            lvDopings = new ListView { Location = new System.Drawing.Point(0, 25), Size = new System.Drawing.Size(panelWidth, 155), View = View.Details, FullRowSelect = true, BackColor = C_PANEL, ForeColor = C_TEXT, BorderStyle = BorderStyle.None, Font = F_ITEM, SmallImageList = imgList };
            lvDopings.Columns.Add("이름", panelWidth - 30);
            lvDopings.DoubleClick += (s, e) => RemoveSelectedItem(lvDopings);
            pnlDopings.Controls.Add(lblDopings);
            pnlDopings.Controls.Add(lvDopings);
            pnlRight.Controls.Add(pnlDopings);

            // 2. Buffs Section
            var pnlBuffs = new Panel { Location = new System.Drawing.Point(0, 195), Size = new System.Drawing.Size(panelWidth, 180), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            var lblBuffs = new Label { Text = "등록된 버프류 목록", Font = F_BOLD, ForeColor = C_ACCENT, Location = new System.Drawing.Point(0, 5), Size = new System.Drawing.Size(panelWidth, 20) };
            lvBuffs = new ListView { Location = new System.Drawing.Point(0, 25), Size = new System.Drawing.Size(panelWidth, 155), View = View.Details, FullRowSelect = true, BackColor = C_PANEL, ForeColor = C_TEXT, BorderStyle = BorderStyle.None, Font = F_ITEM, SmallImageList = imgList };
            lvBuffs.Columns.Add("이름", panelWidth - 30);
            lvBuffs.DoubleClick += (s, e) => RemoveSelectedItem(lvBuffs);
            pnlBuffs.Controls.Add(lblBuffs);
            pnlBuffs.Controls.Add(lvBuffs);
            pnlRight.Controls.Add(pnlBuffs);

            // 3. Debuffs Section
            var pnlDebuffs = new Panel { Location = new System.Drawing.Point(0, 390), Size = new System.Drawing.Size(panelWidth, 180), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom };
            var lblDebuffs = new Label { Text = "등록된 디버프류 목록", Font = F_BOLD, ForeColor = Color.FromArgb(248, 113, 113), Location = new System.Drawing.Point(0, 5), Size = new System.Drawing.Size(panelWidth, 20) };
            lvDebuffs = new ListView { Location = new System.Drawing.Point(0, 25), Size = new System.Drawing.Size(panelWidth, 155), View = View.Details, FullRowSelect = true, BackColor = C_PANEL, ForeColor = C_TEXT, BorderStyle = BorderStyle.None, Font = F_ITEM, SmallImageList = imgList };
            lvDebuffs.Columns.Add("이름", panelWidth - 30);
            lvDebuffs.DoubleClick += (s, e) => RemoveSelectedItem(lvDebuffs);
            pnlDebuffs.Controls.Add(lblDebuffs);
            pnlDebuffs.Controls.Add(lvDebuffs);
            pnlRight.Controls.Add(pnlDebuffs);

            this.Controls.Add(pnlRight);

            // ========================================
            // FOOTER BUTTONS
            // ========================================
            var pnlBottom = new Panel { BackColor = C_PANEL, Dock = DockStyle.Bottom, Height = 65 };
            btnSave = new Button { Text = "저장 완료", Size = new System.Drawing.Size(110, 35), Location = new System.Drawing.Point(this.Width - 245, 15), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 140, 80), ForeColor = Color.White, Font = F_BOLD, Cursor = Cursors.Hand };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (_, _) => SaveAndClose();

            btnCancel = new Button { Text = "취소", Size = new System.Drawing.Size(95, 35), Location = new System.Drawing.Point(this.Width - 120, 15), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(75, 85, 99), ForeColor = Color.White, Font = F_BOLD, Cursor = Cursors.Hand };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (_, _) => this.Close();

            pnlBottom.Controls.Add(btnSave);
            pnlBottom.Controls.Add(btnCancel);
            this.Controls.Add(pnlBottom);

            pnlBottom.Resize += (_, _) => {
                btnCancel.Location = new System.Drawing.Point(pnlBottom.Width - 110, 15);
                btnSave.Location = new System.Drawing.Point(btnCancel.Left - 125, 15);
            };
        }

        /// <summary>
        /// Mouse capture is released first, and then a non-client left-button-down on the caption
        /// area (0xA1 with 0x02) is sent, so Windows moves the form as if its title bar had been
        /// dragged.
        /// </summary>
        private void DragForm()
        {
            ReleaseCapture();
            SendMessage(this.Handle, 0xA1, 0x02, 0);
        }

        /// <summary>
        /// Finds an icons folder, then loads the condition catalogue from it or from an embedded
        /// resource, and registers one image per condition. Both failure paths end in a message box
        /// and leave the catalogue empty.
        /// </summary>
        private void LoadLocalConditions()
        {
            try
            {
                string startPath = AppDomain.CurrentDomain.BaseDirectory;
                string? currentPath = startPath;
                string iconsDir = Path.Combine(startPath, "icons");
                // Checks the base directory and up to five ancestors for an icons folder; if none
                // exists, iconsDir keeps the base-directory path and the file check below simply
                // fails.
                for (int i = 0; i < 6; i++)
                {
                    if (Directory.Exists(Path.Combine(currentPath, "icons")))
                    {
                        iconsDir = Path.Combine(currentPath, "icons");
                        break;
                    }
                    string? parent = Path.GetDirectoryName(currentPath);
                    // Stops at the filesystem root, where GetDirectoryName yields null.
                    if (string.IsNullOrEmpty(parent)) break;
                    currentPath = parent;
                }

                string charJsonPath = Path.Combine(iconsDir, "character_conditions.json");
                bool loaded = false;
                if (File.Exists(charJsonPath))
                {
                    try
                    {
                        string json = File.ReadAllText(charJsonPath, System.Text.Encoding.UTF8);
                        var list = JsonConvert.DeserializeObject<List<LocalCondition>>(json);
                        if (list != null)
                        {
                            _allConditions = list.OrderBy(x => x.Name).ToList();
                            loaded = true;
                        }
                    }
                    catch (Exception) { }
                }
                
                // The embedded resource is looked up by its full fixed name, so it is found only
                // if that exact name exists in the assembly.
                if (!loaded)
                {
                    try
                    {
                        var thisAsm = Assembly.GetExecutingAssembly();
                        string resName = "전빠.icons.character_conditions.json";
                        using (Stream? stream = thisAsm.GetManifestResourceStream(resName))
                        {
                            if (stream != null)
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    var list = JsonConvert.DeserializeObject<List<LocalCondition>>(reader.ReadToEnd());
                                    if (list != null)
                                    {
                                        _allConditions = list.OrderBy(x => x.Name).ToList();
                                        loaded = true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // Every condition gets an image under its name, and a blank 18×18 bitmap stands in
                // when IconManager has none, so ImageKey lookups in all lists resolve.
                if (loaded)
                {
                    foreach (var c in _allConditions)
                    {
                        var icon = IconManager.GetIcon(c.Name);
                        if (icon != null)
                            imgList.Images.Add(c.Name, icon);
                        else
                        {
                            var bmp = new Bitmap(18, 18);
                            imgList.Images.Add(c.Name, bmp);
                        }
                    }
                }
                else
                {
                    DarkMessageBox.Show(this, "로컬 컨디션 목록을 로드할 수 없습니다. (로컬 파일 및 내장 리소스 모두 누락)", "오류");
                }
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(this, "로컬 컨디션 목록 로드 중 오류 발생: " + ex.Message, "오류");
            }
        }

        /// <summary>
        /// The category named 도핑류 goes to the dopings list and 디버프류 goes to the debuffs list. Any
        /// other category name, including unknown ones, lands in the buffs list.
        /// </summary>
        private void PopulateSelectedList()
        {
            lvDopings.Items.Clear();
            lvBuffs.Items.Clear();
            lvDebuffs.Items.Clear();

            foreach (var cat in _originalConfig)
            {
                ListView targetLv = lvBuffs;
                if (cat.Category == "도핑류") targetLv = lvDopings;
                else if (cat.Category == "디버프류") targetLv = lvDebuffs;

                foreach (var item in cat.Items)
                {
                    var lvi = new ListViewItem(item.Name) { ImageKey = item.Name };
                    targetLv.Items.Add(lvi);
                }
            }
        }

        /// <summary>
        /// Rebuilds the left list from the catalogue, skipping names already selected (ignoring
        /// case). When the keyword is non-empty and not "%", it keeps rows whose name or
        /// description, with spaces removed, contains the keyword ignoring case. For example,
        /// typing "A B" becomes "AB" and matches a name "A  B". A description of "None" is shown
        /// blank.
        /// </summary>
        private void FilterLocalConditions()
        {
            lvLocal.Items.Clear();
            string keyword = txtSearch.Text.Trim().Replace(" ", "");

            // Build set of already selected items to hide them in local selection list
            var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem lvi in lvDopings.Items) selected.Add(lvi.Text);
            foreach (ListViewItem lvi in lvBuffs.Items) selected.Add(lvi.Text);
            foreach (ListViewItem lvi in lvDebuffs.Items) selected.Add(lvi.Text);

            foreach (var c in _allConditions)
            {
                if (selected.Contains(c.Name)) continue;

                if (!string.IsNullOrEmpty(keyword) && keyword != "%")
                {
                    string cleanName = c.Name.Replace(" ", "");
                    string cleanDesc = c.Desc.Replace(" ", "");
                    bool nameMatch = cleanName.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                    bool descMatch = cleanDesc.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                    if (!nameMatch && !descMatch) continue;
                }

                var lvi = new ListViewItem(c.Name) { ImageKey = c.Name };
                lvi.SubItems.Add(c.Desc == "None" ? "" : c.Desc);
                lvLocal.Items.Add(lvi);
            }
        }

        /// <summary>
        /// The first category in the classification config whose item matches by name or alias,
        /// ignoring case, wins. Otherwise the keyword lists send names to doping, and everything
        /// else becomes buff, so debuff is reachable only through the config.
        /// </summary>
        private string GetItemCategory(string name, string desc)
        {
            // Search local master classification config to find correct category
            foreach (var cat in _masterConfig)
            {
                foreach (var item in cat.Items)
                {
                    if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                        (item.Aliases != null && item.Aliases.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase))))
                    {
                        return cat.Category;
                    }
                }
            }

            // Keyword-based fallback automatic sorting
            string[] dopingKws = { "포션", "물약", "비약", "영약", "정수", "요리", "음식", "향수", "초콜릿", "사탕", "캔디", "쿠키", "케이크", "주스", "에이드", "음료", "차", "커피", "와인", "맥주", "구이", "샐러드", "파스타", "튀김", "볶음", "요리", "진액", "가루", "시럽", "젤리", "잼", "페스티벌 푸드", "페푸", "초콜렛" };
            // Plain substring tests, so even a one-character keyword matches anywhere inside a
            // longer name.
            foreach (var kw in dopingKws)
            {
                if (name.Contains(kw, StringComparison.OrdinalIgnoreCase)) return "도핑류";
            }

            string[] dopingVars = { "공격력 증가", "공격력증가", "공격력 강화", "공격력강화", "시전 속도", "시전속도", "대미지 증가", "대미지증가", "스킬 효과 증가", "스킬효과증가" };
            foreach (var kw in dopingVars)
            {
                if (name.Contains(kw, StringComparison.OrdinalIgnoreCase)) return "도핑류";
            }

            return "버프류";
        }

        /// <summary>
        /// For each selected left row, the category is chosen by GetItemCategory, and the row is
        /// skipped if its name is already in any right list, ignoring case.
        /// </summary>
        private void AddSelectedItemsAuto()
        {
            if (lvLocal.SelectedItems.Count == 0) return;

            foreach (ListViewItem lvi in lvLocal.SelectedItems)
            {
                string name = lvi.Text;
                string desc = lvi.SubItems.Count > 1 ? lvi.SubItems[1].Text : "";
                
                // Determine category of the item
                string category = GetItemCategory(name, desc);
                
                ListView targetLv = lvBuffs;
                if (category == "도핑류") targetLv = lvDopings;
                else if (category == "디버프류") targetLv = lvDebuffs;

                // Check if already in any selected list
                bool alreadyAdded = false;
                foreach (ListViewItem existing in lvDopings.Items)
                    if (existing.Text.Equals(name, StringComparison.OrdinalIgnoreCase)) alreadyAdded = true;
                if (!alreadyAdded)
                    foreach (ListViewItem existing in lvBuffs.Items)
                        if (existing.Text.Equals(name, StringComparison.OrdinalIgnoreCase)) alreadyAdded = true;
                if (!alreadyAdded)
                    foreach (ListViewItem existing in lvDebuffs.Items)
                        if (existing.Text.Equals(name, StringComparison.OrdinalIgnoreCase)) alreadyAdded = true;

                if (!alreadyAdded)
                {
                    var newLvi = new ListViewItem(name) { ImageKey = name };
                    targetLv.Items.Add(newLvi);
                }
            }

            // The left list is rebuilt once after the loop. Rebuilding inside it would clear
            // lvLocal and its selection while they are being enumerated. The rebuild hides the
            // rows just added.
            FilterLocalConditions();
        }

        /// <summary>
        /// Works like AddSelectedItemsAuto but with the category fixed by the button; an
        /// unrecognised category string falls back to the buffs list.
        /// </summary>
        private void AddSelectedItem(string category)
        {
            if (lvLocal.SelectedItems.Count == 0) return;

            ListView targetLv = lvBuffs;
            if (category == "도핑류") targetLv = lvDopings;
            else if (category == "디버프류") targetLv = lvDebuffs;

            foreach (ListViewItem lvi in lvLocal.SelectedItems)
            {
                string name = lvi.Text;

                // Check if already selected
                bool alreadyAdded = false;
                foreach (ListViewItem existing in lvDopings.Items)
                    if (existing.Text.Equals(name, StringComparison.OrdinalIgnoreCase)) alreadyAdded = true;
                if (!alreadyAdded)
                    foreach (ListViewItem existing in lvBuffs.Items)
                        if (existing.Text.Equals(name, StringComparison.OrdinalIgnoreCase)) alreadyAdded = true;
                if (!alreadyAdded)
                    foreach (ListViewItem existing in lvDebuffs.Items)
                        if (existing.Text.Equals(name, StringComparison.OrdinalIgnoreCase)) alreadyAdded = true;

                if (!alreadyAdded)
                {
                    var newLvi = new ListViewItem(name) { ImageKey = name };
                    targetLv.Items.Add(newLvi);
                }
            }
            FilterLocalConditions();
        }

        /// <summary>
        /// With null, used by the remove button, it clears selected rows in all three lists; with a
        /// list, used by a double-click, it clears only that list.
        /// </summary>
        private void RemoveSelectedItem(ListView? targetLv = null)
        {
            List<ListView> lists = new List<ListView>();
            if (targetLv != null) lists.Add(targetLv);
            else { lists.Add(lvDopings); lists.Add(lvBuffs); lists.Add(lvDebuffs); }

            bool removedAny = false;
            foreach (var lv in lists)
            {
                if (lv.SelectedItems.Count > 0)
                {
                    // Walks backwards because each removal shrinks SelectedItems and shifts the
                    // later indexes.
                    for (int i = lv.SelectedItems.Count - 1; i >= 0; i--)
                    {
                        lv.Items.Remove(lv.SelectedItems[i]);
                    }
                    removedAny = true;
                }
            }

            // Removed names reappear in the left list only through this rebuild, and only if they
            // are in the catalogue.
            if (removedAny)
            {
                FilterLocalConditions();
            }
        }

        /// <summary>
        /// Rereads the file at save time instead of using _masterConfig, so categories other than
        /// the three are kept with their order. Existing categories get their Items replaced. A
        /// missing doping category is inserted first, buff at index 1 (or at the end if there are
        /// fewer than two), and debuff is appended. Starting from an empty file this gives doping,
        /// buff, debuff; starting from one other category X it gives doping, buff, X, debuff.
        /// </summary>
        private void SaveAndClose()
        {
            try
            {
                var newDopings = new List<DopingItem>();
                var newBuffs = new List<DopingItem>();
                var newDebuffs = new List<DopingItem>();

                foreach (ListViewItem lvi in lvDopings.Items)
                {
                    newDopings.Add(CreateDopingItem(lvi.Text));
                }
                foreach (ListViewItem lvi in lvBuffs.Items)
                {
                    newBuffs.Add(CreateDopingItem(lvi.Text));
                }
                foreach (ListViewItem lvi in lvDebuffs.Items)
                {
                    newDebuffs.Add(CreateDopingItem(lvi.Text));
                }

                string jsonPath = GetDopingItemsJsonPath();
                
                // Retrieve full config from file to keep other categories and update only selected
                List<DopingCategory> fullConfig = new List<DopingCategory>();
                if (File.Exists(jsonPath))
                {
                    string oldJson = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                    // A file that deserializes to null is treated as an empty config.
                    fullConfig = JsonConvert.DeserializeObject<List<DopingCategory>>(oldJson) ?? new List<DopingCategory>();
                }

                var dopingCat = fullConfig.FirstOrDefault(c => c.Category == "도핑류");
                if (dopingCat != null) dopingCat.Items = newDopings;
                else fullConfig.Insert(0, new DopingCategory { Category = "도핑류", Items = newDopings });

                var buffCat = fullConfig.FirstOrDefault(c => c.Category == "버프류");
                if (buffCat != null) buffCat.Items = newBuffs;
                else
                {
                    int idx = fullConfig.Count > 1 ? 1 : fullConfig.Count;
                    fullConfig.Insert(idx, new DopingCategory { Category = "버프류", Items = newBuffs });
                }

                var debuffCat = fullConfig.FirstOrDefault(c => c.Category == "디버프류");
                if (debuffCat != null) debuffCat.Items = newDebuffs;
                else fullConfig.Add(new DopingCategory { Category = "디버프류", Items = newDebuffs });

                string newJson = JsonConvert.SerializeObject(fullConfig, Formatting.Indented);
                File.WriteAllText(jsonPath, newJson, System.Text.Encoding.UTF8);

                // DialogResult is set to OK only after the write succeeds; on an exception the
                // form stays open and shows the error.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(this, "저장 중 오류가 발생했습니다: " + ex.Message, "오류");
            }
        }

        /// <summary>
        /// A name already in the caller's config keeps that alias list. A new name gets itself as
        /// an alias, plus a space-free form when that differs, so "A B" yields "A B" and "AB",
        /// while "AB" yields only "AB".
        /// </summary>
        private DopingItem CreateDopingItem(string name)
        {
            var item = new DopingItem { Name = name };
            if (_aliasMap.TryGetValue(name, out var existingAliases))
            {
                item.Aliases = existingAliases;
            }
            else
            {
                item.Aliases.Add(name);
                string clean = name.Replace(" ", "");
                if (clean != name) item.Aliases.Add(clean);
            }
            return item;
        }

        /// <summary>
        /// Both loading and saving call this, so they use the same file. It looks through the base
        /// directory and up to five ancestors for the project or solution file and, if one is
        /// found, uses doping_items.json beside it. Otherwise it uses a folder under local
        /// application data, creating that folder if needed.
        /// </summary>
        private string GetDopingItemsJsonPath()
        {
            string startPath = AppDomain.CurrentDomain.BaseDirectory;
            string currentPath = startPath;
            string projectRoot = startPath;
            bool projectFound = false;

            for (int i = 0; i < 6; i++)
            {
                if (File.Exists(Path.Combine(currentPath, "전빠.csproj")) ||
                    File.Exists(Path.Combine(currentPath, "전빠.sln")))
                {
                    projectRoot = currentPath;
                    projectFound = true;
                    break;
                }
                string? parent = Path.GetDirectoryName(currentPath);
                if (string.IsNullOrEmpty(parent)) break;
                currentPath = parent;
            }

            if (projectFound)
            {
                return Path.Combine(projectRoot, "doping_items.json");
            }

            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "전빠");
            if (!Directory.Exists(appData)) Directory.CreateDirectory(appData);
            return Path.Combine(appData, "doping_items.json");
        }
    }
}
