namespace Poe2PriceHelperKR.Ninja
{
    /// <summary>
    /// poe.ninja 리그 정보를 담는 모델 클래스
    /// </summary>
    public class LeagueInfo
    {
        /// <summary>
        /// 리그의 실제 식별 이름 (예: "Dawn of the Hunt")
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 리그의 표시 이름 (예: "Dawn of the Hunt")
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// 아이템 가격 정보를 담는 모델 클래스
    /// </summary>
    public class PriceInfo
    {
        /// <summary>
        /// 신성 가치 (Divine Orb 기준)
        /// </summary>
        public decimal DivineValue { get; set; }

        /// <summary>
        /// 확실 가치 (Exalted Orb 기준)
        /// </summary>
        public decimal ExaltedValue { get; set; }

        /// <summary>
        /// 카오스 가치 (Chaos Orb 기준)
        /// </summary>
        public decimal ChaosValue { get; set; }

        /// <summary>
        /// 고가 아이템 여부 (신성 가치가 0.1 이상이거나 확실 가치가 100 이상인 경우)
        /// </summary>
        public bool IsValuable => DivineValue >= 0.1m || ExaltedValue >= 100.0m;

        /// <summary>
        /// 추정가 여부
        /// </summary>
        public bool IsEstimate { get; set; }

        /// <summary>
        /// 판매소 미등록 또는 정보 없음
        /// </summary>
        public bool IsUnknown { get; set; }

        /// <summary>
        /// 화면에 최종 렌더링될 포맷 가격 문자열
        /// </summary>
        public string FormattedPrice { get; set; } = string.Empty;
    }
}
