using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Poe2PriceHelperKR.Matcher;
using Poe2PriceHelperKR.Ninja;
using Windows.Graphics.Imaging;
using Xunit;

namespace Poe2PriceHelperKR.Tests;

/// <summary>
/// data/reward-page.png: 1200×560 book page, rows drawn at x = 60 with NanumGothic Bold 30 pt:
/// "3x 상급 철 룬", "미가공 스킬 젬 (20레벨)", "신성한 오브", then "엑잘티드 오브" at x = 700
/// (market sidebar), "Reward 1200" (no Hangul) and "엑잘티드 오브 15개".
/// </summary>
public class KoreanTextRecognizerTests
{
    private static SoftwareBitmap Page() => new(Path.Combine(AppContext.BaseDirectory, "data", "reward-page.png"));

    [Fact]
    public async Task Scan_ReadsRewardRowsTopToBottom_AndPricesThem()
    {
        var recognizer = new KoreanTextRecognizer();

        var rows = await recognizer.RecognizeAsync(Page(), offsetX: 100, offsetY: 50);

        Assert.Equal(new[] { "상급 철 룬", "미가공 스킬 젬", "신성한 오브", "엑잘티드 오브" }, rows.Select(r => r.ItemNameKo));
        Assert.Equal(new[] { 3, 1, 1, 15 }, rows.Select(r => r.Count));
        Assert.Equal(new int?[] { null, 20, null, null }, rows.Select(r => r.Level));
        Assert.Equal("Uncut Skill Gem (Level 20)", rows[1].NinjaKey);
        // 글자 상단(약 y = 66)과 왼쪽(x = 60)에 오프셋이 더해진다
        Assert.All(rows, r => Assert.InRange(r.ScreenX, 155, 170));
        Assert.InRange(rows[0].ScreenY, 110, 125);

        var client = new PoeNinjaClient("Runes of Aldur", new HttpClient(new FileHttpHandler()));
        Assert.True(await client.RefreshAsync());
        Assert.Equal(new[] { "12.02 ex", "0.5 div", "1 div", "15 ex" },
            rows.Select(r => client.GetPrice(r.ItemNameKo, r.Count, r.Level).FormattedPrice));
    }

    [Fact]
    public async Task CustomRegion_KeepsSidebarLine()
    {
        var rows = await new KoreanTextRecognizer().RecognizeAsync(Page(), isCustomRegion: true);

        Assert.Equal(new[] { "상급 철 룬", "미가공 스킬 젬", "신성한 오브", "엑잘티드 오브", "엑잘티드 오브" }, rows.Select(r => r.ItemNameKo));
    }
}
