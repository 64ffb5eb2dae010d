/*
 * Checks the small rules the user jobs depend on: hotkey text and matching, what the config file
 * keeps, region-selector limits, icon lookup, template pixel filtering, item categorising and
 * saving, sign-in and sync failures, version comparison, and debuff time cleanup. Private methods
 * are reached by name through Call. Their names and parameter lists are therefore part of what
 * these tests pin down.
 */
using Newtonsoft.Json;
using static dravofen.Tests.TestSupport;

namespace dravofen.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void ShortcutKey_PrintsModifiersInOrder_AndMatchesOnlyTheExactModifiers()
        {
            // Modifiers print in the fixed order Ctrl, Shift, Alt. The default Shift + F10 must
            // not match a bare F10, because a match needs the held modifiers to equal the key's
            // modifiers exactly.
            Assert.Equal("Shift + F10", new AppConfig().ScanKey.ToString());
            Assert.Equal("Ctrl + Shift + Alt + A", new ShortcutKey { Key = Keys.A, Ctrl = true, Shift = true, Alt = true }.ToString());
            // No modifier is held while the tests run.
            Assert.True(new ShortcutKey { Key = Keys.F9 }.IsMatch(Keys.F9));
            Assert.False(new ShortcutKey { Key = Keys.F9 }.IsMatch(Keys.F8));
            Assert.False(new AppConfig().ScanKey.IsMatch(Keys.F10));
        }

        [Fact]
        public void Config_SavesWithoutTheSessionsLogin_AndAnUnreadableFileGivesDefaults()
        {
            // AccessToken and IsPremium must not survive serialization, so a saved file never
            // carries the session's login; OverlayX shows that ordinary fields still round-trip.
            var config = new AppConfig { IsPremium = true, AccessToken = "token", OverlayX = 7 };
            string json = JsonConvert.SerializeObject(config);
            var back = JsonConvert.DeserializeObject<AppConfig>(json);
            Assert.DoesNotContain("token", json);
            Assert.Equal((false, "", 7), (back.IsPremium, back.AccessToken, back.OverlayX));

            Directory.CreateDirectory(AppDataDir);
            // A file that is not JSON must start Form1 on the defaults, where OverlayX is 80.
            File.WriteAllText(Path.Combine(AppDataDir, "config.json"), "{ not json");
            WithForm1(form => Assert.Equal(80, Field<AppConfig>(form, "_config").OverlayX));
        }

        [Fact]
        public void Scan_WithNoRegionSet_TheHotkeyAsksForOneFirst()
        {
            // A hotkey is set but no region. Pressing the key therefore reaches the region check
            // in ToggleScan and starts no scan, which the unchanged button text confirms.
            WriteConfig(new AppConfig { ScanKey = new ShortcutKey { Key = Keys.F9 } });
            WithForm1(form =>
            {
                string message = null;
                Modal<DarkMessageBox>(() => Raise(form, "OnKeyDown", new KeyEventArgs(Keys.F9)), box =>
                {
                    message = Field<Label>(box, "lblMessage").Text;
                    Click(box, "확인");
                });
                Assert.Equal("먼저 [버프 영역] 또는 [디버프 영역]을 설정해 주세요.", message);
                Assert.NotNull(Find<Button>(form, "실시간 스캔"));
            });
        }

        [Fact]
        public void RegionSelector_IgnoresDragsOf20PxOrLess_AndEscapeCancels()
        {
            Ui(() =>
            {
                using var selector = new RegionSelectorForm();
                selector.Show();
                Raise(selector, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                Raise(selector, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 90, 0));
                Raise(selector, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 30, 90, 0));
                Assert.True(selector.Visible);
                Raise(selector, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal((DialogResult.Cancel, Rectangle.Empty), (selector.DialogResult, selector.SelectedRegion));
            });
        }

        [Fact]
        public void IconManager_FindsByTheListThenTheFallbackTable_IgnoringSpaces()
        {
            // Icons are compared by one corner pixel as a cheap identity test.
            Color Corner(string name) => ((Bitmap)IconManager.GetIcon(name)).GetPixel(2, 2);
            Color magic = Corner("마법 공격력");                          // the list: id 177
            Assert.Equal(magic, Corner("마법공격력"));                     // spaces ignored
            Assert.Equal(Corner("음악 버프 스킬 효과 증가"), Corner("음악 버프")); // fallback table: 435
            Assert.NotEqual(magic, Corner("음악 버프"));
            Assert.Null(IconManager.GetIcon("없는 상태"));
        }

        [Fact]
        public void TemplateCache_KeepsOpaqueBrightPixels_AndSamplesEveryEighth()
        {
            // One row of 24 pixels: transparent, pure blue (luma 29), then 22 mid grey.
            var bytes = new byte[24 * 4];
            // Bytes run B, G, R, A per pixel, so these two writes make pixel 1 opaque pure blue,
            // while pixel 0 stays all zero.
            bytes[4] = 255; bytes[7] = 255;
            for (int x = 2; x < 24; x++) { bytes[x * 4] = bytes[x * 4 + 1] = bytes[x * 4 + 2] = 128; bytes[x * 4 + 3] = 128; }
            var cache = new ResizedTemplateCache("회색", 24, bytes, 24 * 4, 24, 1);
            // The grey pixels at alpha 128 are kept, while the dark blue and the transparent pixel
            // are dropped, leaving 22. Every eighth of those, starting at the first, lands at x 2,
            // 10 and 18.
            Assert.Equal(22, cache.ValidPixels.Count);
            Assert.Equal(new[] { 2, 10, 18 }, cache.CoarsePixels.Select(p => p.X));
        }

        [Fact]
        public void BuffList_SortsByTheMasterListThenKeywords_AndGivesNewItemsTheirAliases()
        {
            File.Delete(Path.Combine(AppDataDir, "doping_items.json"));
            Ui(() =>
            {
                using var form = new BuffListManagerForm(new Scanner().DopingConfig);
                // GetItemCategory is private and is called by name with an empty second argument.
                string Category(string name) => Call<string>(form, "GetItemCategory", name, "");
                // The master list first: "스킬 효과 증가" is a doping keyword, but the list says 버프류.
                Assert.Equal(
                    new[] { "디버프류", "디버프류", "버프류", "도핑류", "도핑류", "버프류" },
                    new[] { "출혈", "데스마커", "음악 버프 스킬 효과 증가", "수상한 포션", "공격력 증가", "번개 파동" }.Select(Category));
                // A new item gets its name plus, when the name holds spaces, the same name with
                // the spaces removed; a spaceless name gets only itself.
                Assert.Equal(new[] { "번개 파동", "번개파동" }, Call<DopingItem>(form, "CreateDopingItem", "번개 파동").Aliases);
                Assert.Equal(new[] { "빙설효과" }, Call<DopingItem>(form, "CreateDopingItem", "빙설효과").Aliases);
            });
        }

        [Fact]
        public void BuffList_SaveKeepsOtherCategories()
        {
            // Starts from a saved list holding the non-standard category 기타. Saving must keep 기타
            // and 디버프류, with their items, after 도핑류 and 버프류.
            var config = new List<DopingCategory>
            {
                new DopingCategory { Category = "기타", Items = { new DopingItem { Name = "수상한 포션" } } },
                new DopingCategory { Category = "디버프류", Items = { new DopingItem { Name = "출혈" } } }
            };
            string path = Path.Combine(AppDataDir, "doping_items.json");
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(path, JsonConvert.SerializeObject(config));
            Ui(() =>
            {
                using var form = new BuffListManagerForm(config);
                form.Show();
                Click(form, "저장 완료");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            });
            var saved = JsonConvert.DeserializeObject<List<DopingCategory>>(File.ReadAllText(path));
            Assert.Equal(new[] { "도핑류", "버프류", "기타", "디버프류" }, saved.Select(c => c.Category));
            Assert.Equal(new[] { "", "수상한 포션", "수상한 포션", "출혈" }, saved.Select(c => string.Join(",", c.Items.Select(i => i.Name))));
            File.Delete(path);
        }

        [Fact]
        public async Task SignIn_BlankTokenServerErrorAndUnparsableReplyAreNotValid()
        {
            // A blank token, a server error and an unparsable reply must each give not valid. Each
            // must also carry its own message, the server error one including its status code.
            var results = new[]
            {
                await TokenVerifier.VerifyTokenAsync(" "),
                await TokenVerifier.VerifyTokenAsync("error"),
                await TokenVerifier.VerifyTokenAsync("garbage")
            };
            Assert.All(results, r => Assert.False(r.Valid));
            Assert.Equal(
                new[] { "토큰이 입력되지 않았습니다.", "서버 오류 (상태 코드: 500)", "인증 결과를 파싱할 수 없습니다." },
                results.Select(r => r.Message));
        }

        [Fact]
        public async Task SettingsSync_FailuresGiveNullAndFalse()
        {
            // Every failure, whether an empty token, a server error or an unreadable reply, must
            // come back as null or false rather than as an exception.
            Assert.Null(await SettingsSynchronizer.LoadSettingsFromServerAsync(""));
            Assert.Null(await SettingsSynchronizer.LoadSettingsFromServerAsync("error"));
            Assert.Null(await SettingsSynchronizer.LoadSettingsFromServerAsync("garbage"));
            Assert.False(await SettingsSynchronizer.SaveSettingsToServerAsync("error", new AppConfig()));
        }

        [Theory]
        [InlineData("1.1", true)]
        [InlineData("1.10", false)]  // as versions, not as numbers
        [InlineData("1.1.0", false)] // a missing part counts lower
        [InlineData("1", true)]      // one number: compared as floats
        [InlineData("v1.2", false)]  // text: ordinal, '1' before 'V'
        public void UpdateCheck_ComparesVersionsNumbersAndText(string latest, bool upToDate)
        {
            // IsVersionUpToDate is a private static method reached by name. It compares the
            // current version with the served one.
            Assert.Equal(upToDate, Call<bool>(typeof(UpdateForm), "IsVersionUpToDate", UpdateForm.CURRENT_VERSION, latest));
        }

        [Theory]
        [InlineData("12분 30초", "12분30초")]
        [InlineData("5m 2s", "5M2S")]
        [InlineData("남은 시간: 45초!", "45초")]
        [InlineData(null, "")]
        public void DebuffScan_CleansTheTimeText(string read, string cleaned)
        {
            // As the cases expect, spaces and the surrounding words and punctuation are dropped,
            // Latin units are upper-cased, and null gives an empty string.
            Assert.Equal(cleaned, Call<string>(typeof(DebuffScanner), "CleanTimeText", read));
        }
    }
}
