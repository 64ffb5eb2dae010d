using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace dravofen
{
    public class AppConfig
    {
        /// <summary>
        /// JsonIgnore keeps these out of the saved file, so after loading they hold their defaults
        /// until set in code.
        /// </summary>
        [JsonIgnore] public bool IsPremium { get; set; } = false; // 프리미엄
        [JsonIgnore] public string AccessToken { get; set; } = ""; // 인증 토큰

        public int OverlayX { get; set; } = 80;  // 딱지 오버레이 X 위치
        public int OverlayY { get; set; } = 120; // 딱지 오버레이 Y 위치
        public int DebuffOverlayX { get; set; } = 80;  // 디버프 오버레이 X 기본값
        public int DebuffOverlayY { get; set; } = 260; // 디버프 오버레이 Y 기본값
        public int CaptureX { get; set; } = 0;
        public int CaptureY { get; set; } = 0;
        public int CaptureWidth { get; set; } = 300;
        public int CaptureHeight { get; set; } = 700;
        public bool CaptureRegionSet { get; set; } = false;
        public ShortcutKey ScanKey { get; set; } = new ShortcutKey { Key = Keys.F10, Shift = true }; // 단축키
        public string LastCategory { get; set; } = "전투"; // 마지막 선택 카테고리
        public Dictionary<string, List<string>> CategoryOrder { get; set; } = new Dictionary<string, List<string>>(); // 카테고리별 순서
        public int DebuffCaptureX { get; set; } = 0;
        public int DebuffCaptureY { get; set; } = 0;
        public int DebuffCaptureWidth { get; set; } = 300;
        public int DebuffCaptureHeight { get; set; } = 300;
        public bool DebuffCaptureRegionSet { get; set; } = false;
        public int TargetIconSize { get; set; } = 48;    // OCR 대상 파일 아이콘 지정 사이즈
        public List<string> ActiveAddons { get; set; } = new List<string>(); // 활성화된 카테고리 목록
        public Dictionary<string, string> ActiveAddonModes { get; set; } = new Dictionary<string, string>(); // 카테고리별 서브 비주얼 모드 (Name -> Mode)

        public OverlayDisplayMode DisplayMode { get; set; } = OverlayDisplayMode.SmartBorder; // 표시 모드
        public int AlertVolume { get; set; } = 100;        // 디버프 알람 음량 (0~100)
        public bool BuffHorizontalLayout { get; set; } = false; // 버프 가로 정렬
        public bool ShowBuffOverlay { get; set; } = true;       // 버프 탭 오버레이 표시 여부
        public bool ShowDebuffOverlay { get; set; } = true;     // 디버프 탭 오버레이 표시 여부
        public int DebuffColCount { get; set; } = 99;           // 디버프 열 수
        public int SmartBorderIconScale { get; set; } = 100;    // 스마트 보더 아이콘 배율 (%)
    }

    public class ShortcutKey
    {
        public Keys Key { get; set; }
        public bool Ctrl { get; set; }
        public bool Shift { get; set; }
        public bool Alt { get; set; }

        /// <summary>
        /// Modifiers always appear in Ctrl, Shift, Alt order; the default ScanKey prints "Shift +
        /// F10".
        /// </summary>
        public override string ToString()
        {
            string str = "";
            if (Ctrl) str += "Ctrl + ";
            if (Shift) str += "Shift + ";
            if (Alt) str += "Alt + ";
            str += Key.ToString();
            return str;
        }

        /// <summary>
        /// Requires the exact modifier set, so holding an extra Ctrl, Shift or Alt makes a bound
        /// key fail to match.
        /// </summary>
        public bool IsMatch(Keys key)
        {
            if (key != Key) return false;
            // Control.ModifierKeys is read at call time, not taken from the key event, so call
            // this while that event is being handled.
            bool ctrl = (Control.ModifierKeys & Keys.Control) == Keys.Control;
            bool shift = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            bool alt = (Control.ModifierKeys & Keys.Alt) == Keys.Alt;
            return (Ctrl == ctrl && Shift == shift && Alt == alt);
        }
    }

    // 로컬 조건식 데이터 모델
    public class LocalCondition
    {
        /// <summary>
        /// The JSON keys are fixed by these lower-case names, and renaming the properties does not
        /// change them.
        /// </summary>
        [JsonProperty("id")] public int Id { get; set; } = 0;
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("desc")] public string Desc { get; set; } = "";
    }
}
