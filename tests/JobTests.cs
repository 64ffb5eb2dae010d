/*
 * Drives each user job end to end through Form1 and its dialogs, the way a user would. Buttons are
 * clicked by their visible text, and each dialog is handled as it opens. Private fields such as
 * _scanner, _config, lblMessage and the overlays' _items are read by name. Renaming those fields,
 * or changing button, radio or label text, therefore breaks these tests. Most tests write a config
 * before starting Form1, so they begin from known values. They then read the saved file back to
 * check what reached disk.
 */
using System.Reflection;
using static dravofen.Tests.TestSupport;

namespace dravofen.Tests
{
    /// <summary>One test a job, run the way a user runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_MainOpensForm1WithItsScannersAndOverlays_AndTurnsASecondInstanceAway()
        {
            // Main is a static non-public method of dravofen.Program. It is found by reflection so
            // the test starts the app exactly as the executable does. The first run opens Form1,
            // and the handler records its scanners and overlay visibility before closing it.
            MethodInfo main = typeof(Form1).Assembly.GetType("dravofen.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            (Scanner scanner, DebuffScanner debuffScanner, bool buffShown, bool debuffShown) held = default;
            Modal<Form1>(() => main.Invoke(null, null), form =>
            {
                held = (Field<Scanner>(form, "_scanner"), Field<DebuffScanner>(form, "_debuffScanner"),
                    Field<BuffOverlayForm>(form, "_buffOverlay").Visible, Field<DebuffOverlayForm>(form, "_debuffOverlay").Visible);
                form.Close();
            });
            Assert.NotNull(held.scanner);
            Assert.NotNull(held.debuffScanner);
            Assert.True(held.buffShown && held.debuffShown);

            // Holding the single-instance mutex makes the next Main call act as a second instance.
            // created must be true; otherwise another process already holds the mutex and the
            // check would prove nothing. It is released at the end so later tests can start Main
            // again.
            using var mutex = new Mutex(true, "Global\\MabiJeonBbaSingleInstanceMutexByWF", out bool created);
            Assert.True(created);
            string message = null;
            Modal<DarkMessageBox>(() => main.Invoke(null, null), box =>
            {
                message = Field<Label>(box, "lblMessage").Text;
                Click(box, "확인");
            });
            Assert.Equal("이미 전빠 프로그램이 실행 중입니다.", message);
            mutex.ReleaseMutex();
        }

        [Theory]
        [InlineData("버프 영역")]
        [InlineData("디버프 영역")]
        public void Region_DraggedInTheSelectorIsSaved(string button)
        {
            // Dragging from client point (30, 40) to (130, 100) gives a 100 x 60 region. Its
            // corner is expected in screen coordinates, and the other region's flag stays false,
            // so one selection writes only one region.
            WriteConfig(new AppConfig());
            WithForm1(form =>
            {
                Point topLeft = default;
                Modal<RegionSelectorForm>(() => Click(form, button), selector =>
                {
                    topLeft = selector.PointToScreen(new Point(30, 40));
                    Raise(selector, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 40, 0));
                    Raise(selector, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 130, 100, 0));
                    Raise(selector, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 130, 100, 0));
                });
                var c = ReadConfig();
                var saved = button == "버프 영역"
                    ? (c.CaptureRegionSet, c.CaptureX, c.CaptureY, c.CaptureWidth, c.CaptureHeight, c.DebuffCaptureRegionSet)
                    : (c.DebuffCaptureRegionSet, c.DebuffCaptureX, c.DebuffCaptureY, c.DebuffCaptureWidth, c.DebuffCaptureHeight, c.CaptureRegionSet);
                Assert.Equal((true, topLeft.X, topLeft.Y, 100, 60, false), saved);
            });
        }

        [Fact]
        public void BuffList_ASearchedItemDoubleClickedAndSavedReachesTheScanner()
        {
            // Removes any saved item list first, so the search sees the same items on every run.
            File.Delete(Path.Combine(AppDataDir, "doping_items.json"));
            WithForm1(form =>
            {
                string[] found = null;
                Modal<BuffListManagerForm>(() => Click(form, "버프 목록 관리"), dialog =>
                {
                    // Typing in the search box filters lvLocal, and only 번개 파동 must match.
                    // Double-clicking it and saving must put it into 버프류 with its spaceless alias.
                    Field<TextBox>(dialog, "txtSearch").Text = "번개";
                    var local = Field<ListView>(dialog, "lvLocal");
                    found = local.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                    local.Items[0].Selected = true;
                    Raise(local, "OnDoubleClick", EventArgs.Empty);
                    Click(dialog, "저장 완료");
                });
                Assert.Equal(new[] { "번개 파동" }, found);
                var buffs = Field<Scanner>(form, "_scanner").DopingConfig.Single(c => c.Category == "버프류");
                Assert.Equal(new[] { "번개 파동", "번개파동" }, buffs.Items.Single(i => i.Name == "번개 파동").Aliases);
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Scan_ShowsTheIconInTheRegionOnAndTheOthersOff(bool debuff)
        {
            // In the debuff case, 45 is drawn beside the icon, and the scan must read it back as
            // the remaining time.
            using var scene = Scene(160, 90, (debuff ? 1164 : 177, 40, 16, 24));
            if (debuff)
            {
                using var g = Graphics.FromImage(scene);
                g.DrawString("45", new Font("DejaVu Sans", 8f, FontStyle.Bold), Brushes.White, 42, 42);
            }
            var region = new Rectangle(900, 600, scene.Width, scene.Height);
            var config = new AppConfig();
            if (debuff) (config.DebuffCaptureX, config.DebuffCaptureY, config.DebuffCaptureWidth, config.DebuffCaptureHeight, config.DebuffCaptureRegionSet) = (region.X, region.Y, region.Width, region.Height, true);
            else (config.CaptureX, config.CaptureY, config.CaptureWidth, config.CaptureHeight, config.CaptureRegionSet) = (region.X, region.Y, region.Width, region.Height, true);
            WriteConfig(config);

            WithForm1(form =>
            {
                // The capture region at (900, 600) is exactly the size of the scene. A borderless
                // form showing the scene is placed over it, so the screen capture sees the icon
                // there.
                using var screen = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = region, BackgroundImage = scene, ShowInTaskbar = false };
                screen.Show();
                screen.Refresh();
                Control overlay = debuff ? Field<DebuffOverlayForm>(form, "_debuffOverlay") : Field<BuffOverlayForm>(form, "_buffOverlay");
                List<DopingStatus> Items() => Field<List<DopingStatus>>(overlay, "_items");
                // The button is found by its text, which UpdateStatus switches to 스캔 중지 once
                // scanning starts. Stopping before the asserts keeps the overlay's items from
                // changing under them.
                Click(form, "실시간 스캔");
                bool seen = WaitFor(() => Items().Any(i => i.IsOn));
                Click(form, "스캔 중지");
                Assert.True(seen);

                var on = Items().Where(i => i.IsOn).ToList();
                if (debuff)
                {
                    Assert.Equal((Debuff, "45"), (on.Single().Name, on.Single().RemainingTime));
                    // The debuff overlay lists only the 디버프류 items, in list order, with every
                    // other item off.
                    Assert.Equal(new[] { "방어/보호 감소", "받는 대미지 증가", "데스 마커", "출혈" }, Items().Select(i => i.Name));
                }
                else
                {
                    // Exactly one buff item is on, while the other listed buff shows off and the
                    // debuff item never reaches the buff overlay.
                    Assert.Equal(BuffOn, on.Single().Name);
                    Assert.Contains(Items(), i => i.Name == BuffOff);
                    Assert.DoesNotContain(Items(), i => i.Name == Debuff);
                }
            });
        }

        [Fact]
        public void Overlays_SizeForTheirItemsInEachModeAndLayout()
        {
            Ui(() =>
            {
                var five = Enumerable.Range(1, 5).Select(i => new DopingStatus { Name = "항목" + i }).ToList();
                var twelve = Enumerable.Range(1, 12).Select(i => new DopingStatus { Name = "항목" + i }).ToList();
                using var buff = new BuffOverlayForm();
                using var debuff = new DebuffOverlayForm();
                buff.Show();
                debuff.Show();
                var sizes = new List<string>();
                foreach (OverlayDisplayMode mode in Enum.GetValues(typeof(OverlayDisplayMode)))
                {
                    buff.ApplyDisplayMode(mode);
                    debuff.ApplyDisplayMode(mode);
                    buff.HorizontalLayout = false;
                    buff.UpdateItems(five);
                    sizes.Add($"{buff.Width}x{buff.Height}");
                    buff.HorizontalLayout = true;
                    sizes.Add($"{buff.Width}x{buff.Height}");
                    debuff.ColCount = 10;
                    debuff.UpdateItems(twelve);
                    sizes.Add($"{debuff.Width}x{debuff.Height}");
                    debuff.ColCount = 99;
                    sizes.Add($"{debuff.Width}x{debuff.Height}");
                }
                // The overlays are left in the last mode with the horizontal layout, so the final
                // entry is SmartBorder at 120%, horizontal.
                buff.SmartBorderScale = 120;
                sizes.Add($"{buff.Width}x{buff.Height}");
                Assert.Equal(new[]
                {
                    "276x94", "406x68", "220x328", "220x328",   // Basic
                    "76x124", "112x88", "364x88", "436x52",     // IconOnly
                    "90x144", "132x102", "426x102", "510x60",   // SmartBorder at 100%
                    "153x116"                                   // SmartBorder at 120%, horizontal
                }, sizes);
            });
        }

        [Fact]
        public void Overlays_DragSavesThePositionUntilLocked()
        {
            WriteConfig(new AppConfig());
            WithForm1(form =>
            {
                var overlay = Field<BuffOverlayForm>(form, "_buffOverlay");
                // Each drag moves the pointer 20 px right and 10 px down. From the default
                // position (80, 120) that ends at (100, 130), which the PositionChanged handler
                // saves.
                void Drag()
                {
                    Raise(overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                    Raise(overlay, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 25, 15, 0));
                    Raise(overlay, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 25, 15, 0));
                }
                Drag();
                Assert.Equal((100, 130), (ReadConfig().OverlayX, ReadConfig().OverlayY));
                // After locking, the same drag must leave the overlay where it was, and the
                // button's text flips to the unlock label.
                Click(form, "오버레이 잠금");
                Drag();
                Assert.Equal(new Point(100, 130), overlay.Location);
                Assert.NotNull(Find<Button>(form, "오버레이 잠금 해제"));
            });
        }

        [Theory]
        [InlineData("확인")]
        [InlineData("취소")]
        public void Settings_ApplyLive_OkKeepsAndSaves_CancelPutsBack(string button)
        {
            WriteConfig(new AppConfig());
            WithForm1(form =>
            {
                var buffOverlay = Field<BuffOverlayForm>(form, "_buffOverlay");
                var debuffOverlay = Field<DebuffOverlayForm>(form, "_debuffOverlay");
                object live = null, reported = null;
                Modal<HotkeyForm>(() => Click(form, "환경 설정"), dialog =>
                {
                    // Ctrl+F5 is sent to the dialog as a key press, and each radio button is found
                    // by its caption. live is read before the dialog closes, to show the choices
                    // already reached the overlays.
                    Raise(dialog, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.F5));
                    Find<RadioButton>(dialog, "가로 두 줄 정렬").Checked = true;
                    Find<RadioButton>(dialog, "10열 정렬").Checked = true;
                    Find<RadioButton>(dialog, "120% (확대)").Checked = true;
                    Find<RadioButton>(dialog, "도핑/버프만").Checked = true;
                    live = (buffOverlay.HorizontalLayout, debuffOverlay.ColCount, debuffOverlay.SmartBorderScale, debuffOverlay.Visible);
                    Click(dialog, button);
                    reported = (dialog.SelectedKey.ToString(), dialog.SelectedBuffHorizontal, dialog.SelectedDebuffColCount, dialog.SelectedSmartBorderScale, dialog.SelectedShowDebuff);
                });
                Assert.Equal((true, 10, 120, false), live);

                var c = ReadConfig();
                // Cancel must report and keep the defaults: Shift + F10, vertical buffs, 99
                // columns, 100% scale and the debuff overlay shown. The overlays must also be put
                // back to those values.
                var expected = button == "확인" ? ("Ctrl + F5", true, 10, 120, false) : ("Shift + F10", false, 99, 100, true);
                Assert.Equal(expected, reported);
                Assert.Equal(expected, (c.ScanKey.ToString(), c.BuffHorizontalLayout, c.DebuffColCount, c.SmartBorderIconScale, c.ShowDebuffOverlay));
                Assert.Equal((c.BuffHorizontalLayout, c.DebuffColCount, c.SmartBorderIconScale, c.ShowDebuffOverlay),
                    (buffOverlay.HorizontalLayout, debuffOverlay.ColCount, debuffOverlay.SmartBorderScale, debuffOverlay.Visible));
            });
        }

        [Fact]
        public async Task SignIn_ARefusedTokenIsNotValidAndCarriesTheServersMessage()
        {
            // A refused token must come back not valid, carrying the message the server sent.
            var result = await TokenVerifier.VerifyTokenAsync("refused");
            Assert.Equal((false, "만료된 토큰입니다."), (result.Valid, result.Message));
        }

        [Fact]
        public void UpdateCheck_ComparesTheServedVersionWith11_AndChecksAgain()
        {
            // ServedVersion sets the version the update check receives. 1.1 counts as up to date;
            // after it changes to 1.2, the re-check button must fetch again and report the newer
            // version.
            ServedVersion = "1.1";
            var seen = new List<string>();
            WithForm1(form => Modal<UpdateForm>(() => Click(form, "업데이트 확인"), dialog =>
            {
                var latest = Field<Label>(dialog, "lblLatestVer");
                var status = Field<Label>(dialog, "lblStatusMsg");
                WaitFor(() => latest.Text == "v1.1");
                seen.Add(status.Text);
                ServedVersion = "1.2";
                Click(dialog, "🔄 다시 확인");
                WaitFor(() => latest.Text == "v1.2");
                seen.Add(status.Text);
                dialog.Close();
            }));
            Assert.Equal(new[]
            {
                "✅ 현재 최신 버전을 사용 중입니다!",
                "⚠ 새 버전 (v1.2)이 출시되었습니다!\n아래 버튼을 눌러 최신 버전을 다운로드 하세요."
            }, seen);
        }

        [Fact]
        public void MiniGuide_OpensFromForm1AndNamesItsButtons()
        {
            WithForm1(form =>
            {
                string[] steps = null;
                Modal<MiniGuideForm>(() => Click(form, "미니 가이드"), guide =>
                {
                    steps = All(guide).OfType<Label>().Select(l => l.Text).ToArray();
                    guide.Close();
                });
                // The guide refers to Form1's buttons by their text, so the test also checks that
                // those buttons still exist under the same names.
                Assert.Contains("4  [실시간 스캔] 버튼 클릭 시 스캔 시작.", steps);
                foreach (string name in new[] { "버프 영역", "디버프 영역", "실시간 스캔" })
                    Assert.NotNull(Find<Button>(form, name));
            });
        }

        [Theory]
        [InlineData("예", DialogResult.Yes)]
        [InlineData("아니오", DialogResult.No)]
        public void MessageBox_ConfirmReturnsTheButtonPressed(string button, DialogResult expected)
        {
            DialogResult result = DialogResult.None;
            // Confirm with no owner still shows the dark box and returns the result of the button
            // clicked by its caption.
            Modal<DarkMessageBox>(() => result = DarkMessageBox.Confirm(null, "계속할까요?"), box => Click(box, button));
            Assert.Equal(expected, result);
        }

        [Fact]
        public void Preprocess_WidensToAtLeast600_KeepsTheIconColumn_AndBandsTheText()
        {
            // A 300 x 40 source must grow to 600 x 80, so result x maps to source x / 2. x 30
            // falls in the red icon column and stays red. x 150 falls in the grey-30 background
            // and turns black. x 250 falls in the grey-90 strip and becomes 30, a third. x 450
            // falls in the white strip and stays white.
            using var source = new Bitmap(300, 40);
            using (var g = Graphics.FromImage(source))
            {
                g.Clear(Color.FromArgb(30, 30, 30));                                    // below 50: black
                g.FillRectangle(new SolidBrush(Color.FromArgb(200, 40, 40)), 0, 0, 32, 40); // icon column
                g.FillRectangle(new SolidBrush(Color.FromArgb(90, 90, 90)), 100, 0, 50, 40); // 50 to 119: a third
                g.FillRectangle(Brushes.White, 200, 0, 50, 40);                         // 120 and up: white
            }
            using var result = ImageProcessor.Preprocess(source);
            Assert.Equal(new Size(600, 80), result.Size);
            Assert.Equal(
                new[] { Color.FromArgb(200, 40, 40), Color.Black, Color.FromArgb(30, 30, 30), Color.White }.Select(c => c.ToArgb()),
                new[] { result.GetPixel(30, 40), result.GetPixel(150, 40), result.GetPixel(250, 40), result.GetPixel(450, 40) }.Select(c => c.ToArgb()));
        }
    }
}
