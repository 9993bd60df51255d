/*
 * Runs Windows OCR over a captured bitmap and maps each Korean text line to the closest known item
 * name, returning one row per screen row with count, optional level, lookup key and position. The
 * constructor loads a Korean-to-key JSON map and precomputes space-free and jamo-decomposed forms
 * of each distinct base name. RecognizeAsync strips count and level text from each OCR line, then
 * scores it against every precomputed name with StringSimilarity, which blends Levenshtein
 * distance over characters and over DecomposeHangul jamo. It keeps matches scoring 0.50 or more,
 * then reduces matches that lie close together vertically to the most confident one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Poe2PriceHelperKR.Matcher;

/// <summary>
/// Uses Windows native OCR and matches string similarity against Korean items JSON
/// to return the actual Korean base items.
/// </summary>
public class KoreanTextRecognizer
{
    /// <summary>
    /// Full JSON map, level-suffixed keys included; consulted only after matching, to resolve the
    /// lookup key.
    /// </summary>
    private readonly Dictionary<string, string> _itemsKoToNinja = new(StringComparer.OrdinalIgnoreCase);
    private readonly OcrEngine _ocrEngine;

    // Hangul character decomposition helpers for Jamo similarity
    private static readonly string[] CHO = new[]
    {
        "ㄱ", "ㄲ", "ㄴ", "ㄷ", "ㄸ", "ㄹ", "ㅁ", "ㅂ", "ㅃ", "ㅅ", "ㅆ", "ㅇ", "ㅈ", "ㅉ", "ㅊ", "ㅋ", "ㅌ", "ㅍ", "ㅎ"
    };
    /// <summary>
    /// The 21 vowels in Unicode order; the index is (code % 588) / 28.
    /// </summary>
    private static readonly string[] JUNG = new[]
    {
        "ㅏ", "ㅐ", "ㅑ", "ㅒ", "ㅓ", "ㅔ", "ㅕ", "ㅖ", "ㅗ", "ㅘ", "ㅙ", "ㅚ", "ㅛ", "ㅜ", "ㅝ", "ㅞ", "ㅟ", "ㅠ", "ㅡ", "ㅢ", "ㅣ"
    };
    /// <summary>
    /// The 28 finals; index 0 is empty for syllables without a final consonant.
    /// </summary>
    private static readonly string[] JONG = new[]
    {
        "", "ㄱ", "ㄲ", "ㄳ", "ㄴ", "ㄵ", "ㄶ", "ㄷ", "ㄹ", "ㄺ", "ㄻ", "ㄼ", "ㄽ", "ㄾ", "ㄿ", "ㅀ", "ㅁ", "ㅂ", "ㅄ", "ㅅ", "ㅆ", "ㅇ", "ㅈ", "ㅊ", "ㅋ", "ㅌ", "ㅍ", "ㅎ"
    };

    /// <summary>
    /// The containment bonus needs the shorter string to have at least 3 characters and at least
    /// 60% of the longer one's length.
    /// </summary>
    private const int SubstringBonusMinLength = 3;
    private const double SubstringBonusMinRatio = 0.6;

    /// <summary>
    /// BaseItem is the level-stripped display name; CleanBase drops its spaces and JamoBase
    /// decomposes CleanBase, and both are compared against OCR text.
    /// </summary>
    private sealed record PrecomputedItem(string BaseItem, string CleanBase, string JamoBase);
    private readonly List<PrecomputedItem> _precomputedItems = new();

    /// <summary>
    /// Prefers Korean OCR, falls back to the user's profile languages, and throws if neither is
    /// available. JSON comes from itemsJsonPath if that file exists, else items_ko.json in the app
    /// base directory, else the first embedded resource ending in that name; with none, nothing can
    /// match.
    /// </summary>
    public KoreanTextRecognizer(string? itemsJsonPath = null)
    {
        // Initialize OCR engine with Korean language support
        _ocrEngine = OcrEngine.TryCreateFromLanguage(new Language("ko")) 
                     ?? OcrEngine.TryCreateFromUserProfileLanguages() 
                     ?? throw new InvalidOperationException("Windows OCR engine could not be initialized.");

        // Load Korean items dictionary
        string? json = null;
        if (!string.IsNullOrEmpty(itemsJsonPath) && File.Exists(itemsJsonPath))
        {
            json = File.ReadAllText(itemsJsonPath);
        }
        else
        {
            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items_ko.json");
            if (File.Exists(localPath))
            {
                json = File.ReadAllText(localPath);
            }
            else
            {
                var baseAssembly = typeof(KoreanTextRecognizer).Assembly;
                var resourceName = baseAssembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("items_ko.json", StringComparison.OrdinalIgnoreCase));
                
                if (resourceName != null)
                {
                    using var stream = baseAssembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream, Encoding.UTF8);
                        json = reader.ReadToEnd();
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(json))
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict != null)
            {
                var seenClean = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (ko, ninja) in dict)
                {
                    _itemsKoToNinja[ko] = ninja;
                    // Stripping "(N레벨)" lets all level variants share one precomputed entry;
                    // seenClean drops the repeats case-insensitively.
                    var baseItem = Regex.Replace(ko, @"\s*\(\d+레벨\)", "").Trim();
                    if (seenClean.Add(baseItem))
                    {
                        var cleanBase = baseItem.Replace(" ", "");
                        var jamoBase = DecomposeHangul(cleanBase);
                        _precomputedItems.Add(new PrecomputedItem(baseItem, cleanBase, jamoBase));
                    }
                }
            }
        }
    }

    public async Task<List<RecognizedItemRow>> RecognizeAsync(SoftwareBitmap bitmap, int offsetX = 0, int offsetY = 0, bool isCustomRegion = false, int screenHeight = 0, int sourceWidth = 0)
    {
        var result = await _ocrEngine.RecognizeAsync(bitmap);
        var rawItems = new List<RecognizedItemRow>();

        int effectiveWidth = sourceWidth > 0 ? sourceWidth : bitmap.PixelWidth;
        // On full-screen captures at least 800 px wide, a line whose left edge lies past 45% of
        // the width is skipped; at 1920 px that means past x = 864.
        bool ignoreMarketSidebar = !isCustomRegion && effectiveWidth >= 800;
        int marketCardThreshold = (int)(effectiveWidth * 0.45);

        foreach (var line in result.Lines)
        {
            var text = line.Text.Trim();
            if (!Regex.IsMatch(text, @"[가-힣]"))
                continue;

            // Union of the word rectangles in bitmap coordinates; if there are no words the
            // sentinels remain and are handled when the row is built.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = 0, maxY = 0;
            foreach (var word in line.Words)
            {
                minX = Math.Min(minX, (int)word.BoundingRect.X);
                minY = Math.Min(minY, (int)word.BoundingRect.Y);
                maxX = Math.Max(maxX, (int)(word.BoundingRect.X + word.BoundingRect.Width));
                maxY = Math.Max(maxY, (int)(word.BoundingRect.Y + word.BoundingRect.Height));
            }

            if (ignoreMarketSidebar && minX > marketCardThreshold)
            {
                continue;
            }

            // 1. Extract count and level if present in text
            int count = 1;
            var countMatch = Regex.Match(text, @"^([0-9lI]+)\s*[xX×\)\(]\s*");
            if (countMatch.Success)
            {
                var numStr = countMatch.Groups[1].Value.Replace("l", "1").Replace("I", "1");
                if (int.TryParse(numStr, out var parsedCount))
                {
                    count = Math.Max(1, parsedCount);
                }
            }
            else if (Regex.Match(text, @"([0-9lI]+)개") is { Success: true } gaeMatch
                     && int.TryParse(gaeMatch.Groups[1].Value.Replace("l", "1").Replace("I", "1"), out var parsedGae))
            {
                count = Math.Max(1, parsedGae);
            }

            int? level = null;
            // Accepts "N레벨", "스킬 레벨 N" or "Lv. N"; the first non-empty group supplies the digits.
            var lvlMatch = Regex.Match(text, @"(?:([0-9lI]+)\s*레벨|스킬\s*레벨\s*([0-9lI]+)|Lv\.?\s*([0-9lI]+))", RegexOptions.IgnoreCase);
            if (lvlMatch.Success)
            {
                var lvlStr = !string.IsNullOrEmpty(lvlMatch.Groups[1].Value) ? lvlMatch.Groups[1].Value :
                             !string.IsNullOrEmpty(lvlMatch.Groups[2].Value) ? lvlMatch.Groups[2].Value :
                             lvlMatch.Groups[3].Value;
                lvlStr = lvlStr.Replace("l", "1").Replace("I", "1");
                if (int.TryParse(lvlStr, out var parsedLv))
                {
                    level = parsedLv;
                }
            }

            // 2. Extract base name: strip count prefix, level patterns, and clean spaces
            var baseOcr = Regex.Replace(text, @"^[0-9lI]+\s*[xX×\)\(]\s*", "");
            // These removals mirror the count and level patterns so only the name remains; spaces
            // go last to match the space-free CleanBase.
            baseOcr = Regex.Replace(baseOcr, @"\(\s*[0-9lI]+\s*레벨\s*\)", "").Trim();
            baseOcr = Regex.Replace(baseOcr, @"[0-9lI]+\s*레벨", "").Trim();
            baseOcr = Regex.Replace(baseOcr, @"스킬\s*레벨\s*[0-9lI]+\s*:\s*", "").Trim();
            baseOcr = Regex.Replace(baseOcr, @"(?:스킬|보조)\s*:\s*", "").Trim();
            baseOcr = Regex.Replace(baseOcr, @"[0-9lI]+개", "").Trim();
            baseOcr = baseOcr.Replace(" ", "");

            var jamoOcr = DecomposeHangul(baseOcr);

            // 3. Find best match in precomputed list
            string bestMatchBase = "";
            double bestScore = 0;

            // Linear scan over all items; strict greater-than keeps the earliest item on a tie.
            foreach (var item in _precomputedItems)
            {
                double sim = StringSimilarity(baseOcr, jamoOcr, item.CleanBase, item.JamoBase);
                if (sim > bestScore)
                {
                    bestScore = sim;
                    bestMatchBase = item.BaseItem;
                }
            }

            // Minimum confidence threshold (0.50)
            if (bestScore >= 0.50 && !string.IsNullOrEmpty(bestMatchBase))
            {
                // With a level the order is: the exact "base (N레벨)" key, then the base's key with
                // " (Level N)" appended, else the Korean name itself. Without a level it is the
                // base's key or the Korean name.
                string ninjaKey = bestMatchBase;
                if (level != null)
                {
                    var keyWithLevel = $"{bestMatchBase} ({level}레벨)";
                    if (_itemsKoToNinja.TryGetValue(keyWithLevel, out var foundNinjaKey))
                    {
                        ninjaKey = foundNinjaKey;
                    }
                    else if (_itemsKoToNinja.TryGetValue(bestMatchBase, out var baseNinjaKey))
                    {
                        ninjaKey = $"{baseNinjaKey} (Level {level})";
                    }
                }
                else
                {
                    if (_itemsKoToNinja.TryGetValue(bestMatchBase, out var baseNinjaKey))
                    {
                        ninjaKey = baseNinjaKey;
                    }
                }

                // The offsets turn bitmap coordinates into screen coordinates; a line with no
                // words falls back to the bare offset and a 10 px box.
                rawItems.Add(new RecognizedItemRow
                {
                    ItemNameKo = bestMatchBase,
                    NinjaKey = ninjaKey,
                    Count = count,
                    Level = level,
                    Confidence = bestScore,
                    ScreenX = offsetX + (minX == int.MaxValue ? 0 : minX),
                    ScreenY = offsetY + (minY == int.MaxValue ? 0 : minY),
                    Width = Math.Max(10, maxX - minX),
                    Height = Math.Max(10, maxY - minY),
                    RawText = text
                });
            }
        }

        // Group items in vertical rows (y difference < threshold)
        var results = new List<RecognizedItemRow>();
        int effectiveHeight = screenHeight > 0 ? screenHeight : bitmap.PixelHeight;
        // About 2.6% of the height, clamped to 12–80 px; 1080 gives round(28.08) = 28.
        int rowGapThreshold = Math.Clamp((int)Math.Round(effectiveHeight * 0.026), 12, 80);
        foreach (var item in rawItems.OrderBy(i => i.ScreenY))
        {
            // Items arrive in ascending Y and are checked against every kept row; a row nearer
            // than the threshold is replaced only by a strictly more confident item, whose Y then
            // serves as that row's reference.
            var existing = results.FirstOrDefault(u => Math.Abs(u.ScreenY - item.ScreenY) < rowGapThreshold);
            if (existing == null)
            {
                results.Add(item);
            }
            else
            {
                // Keep the one with higher confidence
                if (item.Confidence > existing.Confidence)
                {
                    results.Remove(existing);
                    results.Add(item);
                }
            }
        }

        // A replacement is appended at the end, so the list is sorted by Y again.
        return results.OrderBy(i => i.ScreenY).ToList();
    }

    /// <summary>
    /// Splits each precomposed syllable U+AC00–U+D7A3 into initial, vowel and final jamo, where 588
    /// = 21 vowels × 28 finals; other characters pass through. Example: '한' (0xD55C) gives code
    /// 10588, cho 18 (ㅎ), jung 0 (ㅏ), jong 4 (ㄴ).
    /// </summary>
    private static string DecomposeHangul(string str)
    {
        var sb = new StringBuilder(str.Length * 3);
        foreach (char c in str)
        {
            if (c >= '\xAC00' && c <= '\xD7A3')
            {
                var code = c - '\xAC00';
                int cho = code / 588;
                int jung = (code % 588) / 28;
                int jong = code % 28;
                sb.Append(CHO[cho]);
                sb.Append(JUNG[jung]);
                sb.Append(JONG[jong]);
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Identical strings score 1 and an empty side scores 0. Otherwise the score is 40% character
    /// similarity plus 60% jamo similarity, each 1 − distance / longer length, so a one-jamo OCR
    /// slip costs less than a whole wrong character. Containment lifts the score to at least 0.7 +
    /// 0.3 × ratio: 6 characters inside 8 give ratio 0.75 and a floor of 0.925, while 2 inside 3
    /// get nothing because of the length minimum.
    /// </summary>
    private static double StringSimilarity(string s, string jamoS, string t, string jamoT)
    {
        if (s == t) return 1.0;
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(t)) return 0.0;

        var sLen = s.Length;
        var tLen = t.Length;

        int levDist = LevenshteinDistance(s, t);
        double maxLen = Math.Max(sLen, tLen);
        double charSim = 1.0 - (levDist / maxLen);

        int jamoLevDist = LevenshteinDistance(jamoS, jamoT);
        double jamoMaxLen = Math.Max(jamoS.Length, jamoT.Length);
        double jamoSim = 1.0 - (jamoLevDist / jamoMaxLen);

        double finalScore = (charSim * 0.4) + (jamoSim * 0.6);

        // Substring bonus match: treat substring bonus if one string contains the other
        if (s.Contains(t) || t.Contains(s))
        {
            var overlap = Math.Min(sLen, tLen);
            var ratio = overlap / maxLen;
            if (overlap >= SubstringBonusMinLength && ratio >= SubstringBonusMinRatio)
            {
                finalScore = Math.Max(finalScore, 0.7 + (0.3 * ratio));
            }
        }

        return Math.Max(0.0, Math.Min(1.0, finalScore));
    }

    /// <summary>
    /// Two-row dynamic programming: prev holds the distances from the first i characters of s to
    /// every prefix of t, and curr builds the row for i + 1. Buffers for t up to 128 characters are
    /// stack-allocated, longer ones go on the heap.
    /// </summary>
    private static int LevenshteinDistance(string s, string t)
    {
        var sLen = s.Length;
        var tLen = t.Length;
        if (sLen == 0) return tLen;
        if (tLen == 0) return sLen;

        const int StackAllocThreshold = 128;
        Span<int> prevStack = stackalloc int[0];
        Span<int> currStack = stackalloc int[0];
        int[]? prevHeap = null;
        int[]? currHeap = null;

        if (tLen <= StackAllocThreshold)
        {
            prevStack = stackalloc int[tLen + 1];
            currStack = stackalloc int[tLen + 1];
        }
        else
        {
            prevHeap = new int[tLen + 1];
            currHeap = new int[tLen + 1];
        }

        // tLen is at least 1 here, so a non-empty stack span shows which pair of buffers was
        // allocated.
        var prev = prevStack.Length > 0 ? prevStack : prevHeap!;
        var curr = currStack.Length > 0 ? currStack : currHeap!;

        for (int j = 0; j <= tLen; j++) prev[j] = j;

        for (int i = 0; i < sLen; i++)
        {
            curr[0] = i + 1;
            for (int j = 0; j < tLen; j++)
            {
                int cost = (t[j] == s[i]) ? 0 : 1;
                curr[j + 1] = Math.Min(
                    Math.Min(curr[j] + 1, prev[j + 1] + 1),
                    prev[j] + cost
                );
            }
            // Moves the finished row into prev so curr can be overwritten; the final distance ends
            // up in prev[tLen].
            curr.CopyTo(prev);
        }

        return prev[tLen];
    }
}
