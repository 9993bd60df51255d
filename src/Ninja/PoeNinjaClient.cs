using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Poe2PriceHelperKR.Ninja
{
    /// <summary>
    /// poe.ninja(PoE 2) 리그 목록과 실시간 시세를 받아 한글 아이템명으로 가격을 조회하는 클라이언트
    /// </summary>
    public class PoeNinjaClient
    {
        private const string ApiBase = "https://poe.ninja/poe2/api";

        /// <summary>
        /// 시세를 받는 poe.ninja 환전 카테고리
        /// </summary>
        private static readonly string[] Categories = { "Currency", "Runes", "SoulCores", "UncutGems" };

        /// <summary>
        /// 실시간 시세가 없을 때 쓰는 내장 추정 시세표 (한글명 → 1개당 엑잘티드 오브).
        /// items_ko.json 없이도 동작하도록 한글명으로 키를 둔다.
        /// </summary>
        private static readonly Dictionary<string, decimal> EstimatedExalted = new()
        {
            ["신성한 오브"] = 300m,
            ["칼란드라의 거울"] = 60000m,
            ["엑잘티드 오브"] = 1m,
            ["카오스 오브"] = 12m,
            ["소멸의 오브"] = 8m,
            ["상급 철 룬"] = 3m,
            ["미가공 스킬 젬"] = 20m
        };

        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _http;
        /// <summary>
        /// Keys are Korean names, some carrying a "(N레벨)" suffix; lookups ignore case.
        /// </summary>
        private readonly Dictionary<string, string> _itemsKoToNinja = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// poe.ninja 이름 → 1개당 신성 가치
        /// </summary>
        private Dictionary<string, decimal> _divinePrices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until the first successful refresh. RefreshAsync skips fetching while this equals
        /// League.
        /// </summary>
        private string? _pricesLeague;
        /// <summary>
        /// Stays 0 until some category reports an "exalted" rate. With 0, live prices convert to 0
        /// ex, and estimates get no divine or chaos value.
        /// </summary>
        private decimal _exaltedPerDivine;
        private decimal _chaosPerDivine;

        public string League { get; set; }

        /// <summary>
        /// 마지막 요청이 실패한 이유, 성공하면 null
        /// </summary>
        public string? LastError { get; private set; }

        public int PriceCount => _divinePrices.Count;

        public int DictionaryCount => _itemsKoToNinja.Count;

        /// <summary>
        /// httpClient가 null이면 User-Agent와 타임아웃을 가진 자체 HttpClient를 만든다.
        /// </summary>
        public PoeNinjaClient(string league, HttpClient? httpClient)
        {
            League = league;
            if (httpClient == null)
            {
                httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Poe2PriceHelperKR/1.0");
            }
            _http = httpClient;
            LoadItemsDictionary();
        }

        /// <summary>
        /// 실행 파일 옆의 items_ko.json, 없으면 이름이 items_ko.json으로 끝나는 내장 리소스를 읽는다.
        /// 읽지 못하면 사전은 비어 있고 모든 가격은 추정값이 된다.
        /// </summary>
        private void LoadItemsDictionary()
        {
            try
            {
                string? json = null;
                var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items_ko.json");
                if (File.Exists(localPath))
                {
                    json = File.ReadAllText(localPath);
                }
                else
                {
                    var assembly = typeof(PoeNinjaClient).Assembly;
                    var resourceName = assembly.GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("items_ko.json", StringComparison.OrdinalIgnoreCase));
                    // A null resource name leaves the stream null, and a null using-variable is
                    // simply not disposed.
                    using var stream = resourceName == null ? null : assembly.GetManifestResourceStream(resourceName);
                    if (stream != null) json = new StreamReader(stream).ReadToEnd();
                }

                // A missing or empty file gives an empty dictionary with no error. Malformed JSON
                // throws before any entry is copied, so the dictionary stays empty.
                var dict = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                foreach (var (ko, ninja) in dict ?? new Dictionary<string, string>())
                {
                    _itemsKoToNinja[ko] = ninja;
                }
            }
            catch (Exception ex)
            {
                // This error is set during construction. The next successful fetch clears it.
                LastError = "items_ko.json: " + ex.Message;
            }
        }

        /// <summary>
        /// 실패하면 LastError를 남기고 현재 리그 하나만 담은 목록을 돌려준다.
        /// </summary>
        public async Task<List<LeagueInfo>> FetchAvailableLeaguesAsync()
        {
            try
            {
                using var response = await _http.GetAsync($"{ApiBase}/data/index-state");
                response.EnsureSuccessStatusCode();
                var state = JsonSerializer.Deserialize<IndexState>(await response.Content.ReadAsStringAsync(), JsonOptions);
                var leagues = (state?.EconomyLeagues ?? new List<EconomyLeague>())
                    .Where(l => !string.IsNullOrEmpty(l.Name))
                    .Select(l => new LeagueInfo
                    {
                        Name = l.Name!,
                        DisplayName = string.IsNullOrEmpty(l.DisplayName) ? l.Name! : l.DisplayName
                    })
                    .ToList();
                if (leagues.Count > 0)
                {
                    LastError = null;
                    return leagues;
                }
                LastError = "poe.ninja 리그 목록이 비어 있습니다";
            }
            catch (Exception ex)
            {
                LastError = "리그 목록 조회 실패: " + ex.Message;
            }

            // The fallback keeps the current league selectable when the list cannot be read.
            return new List<LeagueInfo> { new LeagueInfo { Name = League, DisplayName = League } };
        }

        /// <summary>
        /// force가 아니면 현재 리그의 시세를 이미 가지고 있을 때 다시 받지 않는다.
        /// 응답한 카테고리의 시세로 전부 교체하며, 하나도 응답하지 않으면 이전 시세를 유지하고 false.
        /// </summary>
        public async Task<bool> RefreshAsync(bool force = false)
        {
            // League is read once, so every request and the stored tag use the same league even if
            // League changes during an await.
            string league = League;
            if (!force && _pricesLeague == league)
                return true;

            // Prices are built into a fresh table, so a refresh that gets no answers leaves the
            // old table untouched.
            var prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Rates start from the current values, so a category without rates keeps the last
            // known ones.
            decimal exaltedPerDivine = _exaltedPerDivine, chaosPerDivine = _chaosPerDivine;
            int answered = 0;
            string? error = null;

            // Categories are fetched one after another. A failing category is just absent from the
            // new table. If any category answers, LastError is cleared and earlier failures are
            // not reported.
            foreach (var category in Categories)
            {
                try
                {
                    var url = $"{ApiBase}/economy/exchange/current/overview?league={Uri.EscapeDataString(league)}&type={category}";
                    using var response = await _http.GetAsync(url);
                    if (!response.IsSuccessStatusCode)
                    {
                        error = $"{category}: HTTP {(int)response.StatusCode}";
                        continue;
                    }
                    var overview = JsonSerializer.Deserialize<ExchangeOverview>(await response.Content.ReadAsStringAsync(), JsonOptions);
                    if (overview?.Lines == null)
                    {
                        error = $"{category}: 응답 형식 오류";
                        continue;
                    }

                    // 이름은 items[]에서 id로 찾는다
                    var names = (overview.Items ?? new List<ExchangeItem>())
                        .Where(i => i.Id != null && i.Name != null)
                        .GroupBy(i => i.Id!)
                        .ToDictionary(g => g.Key, g => g.First().Name!);
                    // Lines whose id has no named item are dropped. For duplicate item ids, the
                    // first name wins. A name seen in a later category overwrites an earlier
                    // price.
                    foreach (var line in overview.Lines)
                    {
                        if (line.Id != null && names.TryGetValue(line.Id, out var name))
                            prices[name] = line.PrimaryValue;
                    }

                    var rates = overview.Core?.Rates;
                    // A later category's rates replace an earlier one's.
                    if (rates != null && rates.TryGetValue("exalted", out var ex)) exaltedPerDivine = ex;
                    if (rates != null && rates.TryGetValue("chaos", out var chaos)) chaosPerDivine = chaos;
                    answered++;
                }
                catch (Exception ex)
                {
                    error = $"{category}: {ex.Message}";
                }
            }

            if (answered == 0)
            {
                LastError = error;
                return false;
            }

            // The table is replaced wholesale, so items from categories that failed this time drop
            // out until the next refresh.
            _divinePrices = prices;
            _pricesLeague = league;
            _exaltedPerDivine = exaltedPerDivine;
            _chaosPerDivine = chaosPerDivine;
            LastError = null;
            return true;
        }

        /// <summary>
        /// 한글명(레벨 포함)을 poe.ninja 이름으로 바꿔 count개의 가격을 돌려준다.
        /// 실시간 시세 → 내장 추정 시세표 → 정보 없음("-") 순서.
        /// </summary>
        public PriceInfo GetPrice(string itemNameKo, int count, int? level)
        {
            // KoreanTextRecognizer의 NinjaKey와 같은 규칙
            string ninjaName = itemNameKo;
            // An exact "name (N레벨)" entry wins. Otherwise the mapped base name gets " (Level N)".
            // An unmapped name is looked up as written.
            if (level != null && _itemsKoToNinja.TryGetValue($"{itemNameKo} ({level}레벨)", out var levelName))
                ninjaName = levelName;
            else if (_itemsKoToNinja.TryGetValue(itemNameKo, out var baseName))
                ninjaName = level != null ? $"{baseName} (Level {level})" : baseName;

            var price = new PriceInfo();
            if (_divinePrices.TryGetValue(ninjaName, out var divine))
            {
                price.DivineValue = divine * count;
                // Example: 0.0125 div × 320.5 ex/div × 3 = 12.01875 ex.
                price.ExaltedValue = divine * _exaltedPerDivine * count;
                price.ChaosValue = divine * _chaosPerDivine * count;
            }
            else if (EstimatedExalted.TryGetValue(itemNameKo, out var exalted))
            {
                price.IsEstimate = true;
                price.ExaltedValue = exalted * count;
                // Without a known rate, divine and chaos stay 0, and the price is shown in
                // exalted.
                if (_exaltedPerDivine > 0)
                {
                    price.DivineValue = price.ExaltedValue / _exaltedPerDivine;
                    price.ChaosValue = price.DivineValue * _chaosPerDivine;
                }
            }
            else
            {
                price.IsUnknown = true;
                // Value fields keep their defaults of 0 for unknown items.
                price.FormattedPrice = "-";
                return price;
            }

            // "0.##" drops trailing zeros and rounds to two places: 12.01875 prints as "12.02".
            string amount = price.IsValuable && price.DivineValue > 0
                ? price.DivineValue.ToString("0.##", CultureInfo.InvariantCulture) + " div"
                : price.ExaltedValue.ToString("0.##", CultureInfo.InvariantCulture) + " ex";
            // A leading "~" marks values taken from the estimate table.
            price.FormattedPrice = (price.IsEstimate ? "~" : "") + amount;
            return price;
        }

        private sealed class IndexState
        {
            public List<EconomyLeague>? EconomyLeagues { get; set; }
        }

        private sealed class EconomyLeague
        {
            public string? Name { get; set; }
            public string? DisplayName { get; set; }
        }

        private sealed class ExchangeOverview
        {
            public ExchangeCore? Core { get; set; }
            public List<ExchangeLine>? Lines { get; set; }
            public List<ExchangeItem>? Items { get; set; }
        }

        private sealed class ExchangeCore
        {
            public Dictionary<string, decimal>? Rates { get; set; }
        }

        private sealed class ExchangeLine
        {
            public string? Id { get; set; }
            public decimal PrimaryValue { get; set; }
        }

        private sealed class ExchangeItem
        {
            public string? Id { get; set; }
            public string? Name { get; set; }
        }
    }
}
