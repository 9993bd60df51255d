namespace Poe2PriceHelperKR
{
    /// <summary>
    /// settings.json에 그대로 저장되는 사용자 설정
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// 시세를 조회할 poe.ninja 리그 이름
        /// </summary>
        public string League { get; set; } = "Runes of Aldur";

        /// <summary>
        /// 스캔 단축키 태그 (예: "F2", "CtrlD", "Pad_R3")
        /// </summary>
        public string Hotkey { get; set; } = "F2";

        /// <summary>
        /// 오버레이 자동 숨김 시간(초), 0이면 끄기
        /// </summary>
        public int AutoHideSeconds { get; set; } = 5;

        /// <summary>
        /// 가격 배지 열의 가로 보정값(물리 픽셀)
        /// </summary>
        public int OverlayXOffset { get; set; }

        /// <summary>
        /// 사용자가 지정한 스캔 영역(물리 픽셀). 너비·높이가 0이면 전체 화면 자동 탐색
        /// </summary>
        public int RegionX { get; set; }
        public int RegionY { get; set; }
        public int RegionWidth { get; set; }
        public int RegionHeight { get; set; }

        /// <summary>
        /// 책자 배경색 자동 감지 사용 여부
        /// </summary>
        public bool AutoScanEnabled { get; set; } = false;
    }
}
