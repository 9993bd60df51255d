/*
 * Tests the poe.ninja price client against a file-backed HTTP handler. The handler's Fail flag
 * simulates outages, and its Requests list records every URL. Each test builds clients over the
 * same handler, so request counts show when prices are fetched and when held ones are reused.
 * Setting Fail mid-test shows what the client keeps after errors. Pricing checks trace quantities
 * and gem levels through live rates, estimates and the unknown case.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Poe2PriceHelperKR.Ninja;
using Xunit;

namespace Poe2PriceHelperKR.Tests;

public class PoeNinjaClientTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own handler and
    /// request log.
    /// </summary>
    private readonly FileHttpHandler _handler = new();

    private PoeNinjaClient NewClient() => new("Runes of Aldur", new HttpClient(_handler));

    [Fact]
    public async Task LeagueList_IsParsed_AndFallsBackToCurrentLeagueOnFailure()
    {
        var client = NewClient();

        var leagues = await client.FetchAvailableLeaguesAsync();

        // Fetching the league list costs exactly one request.
        Assert.Equal("https://poe.ninja/poe2/api/data/index-state", _handler.Requests.Single());
        Assert.Equal(new[] { "Runes of Aldur", "Standard" }, leagues.Select(l => l.Name));
        Assert.Equal(new[] { "Runes of Aldur (PL1)", "Standard" }, leagues.Select(l => l.DisplayName));
        Assert.Null(client.LastError);

        _handler.Fail = true;
        leagues = await client.FetchAvailableLeaguesAsync();

        // When the request fails, the list falls back to the configured league alone, and
        // LastError holds the failure.
        Assert.Equal("Runes of Aldur", Assert.Single(leagues).Name);
        Assert.NotNull(client.LastError);
    }

    [Fact]
    public async Task Refresh_ThenRowsArePricedFromLiveRates()
    {
        var client = NewClient();

        Assert.True(await client.RefreshAsync());

        Assert.Contains("https://poe.ninja/poe2/api/economy/exchange/current/overview?league=Runes%20of%20Aldur&type=Runes", _handler.Requests);
        // One refresh issues four requests, one per economy type fetched. The league name is
        // URL-encoded, so its spaces become %20.
        Assert.Equal(4, _handler.Requests.Count);
        Assert.Equal(5, client.PriceCount);
        Assert.True(client.DictionaryCount > 0);
        Assert.Null(client.LastError);

        // 3x 상급 철 룬: 0.0125 div each, shown in exalted
        var runes = client.GetPrice("상급 철 룬", 3, null);
        Assert.Equal(0.0375m, runes.DivineValue);
        // 12.01875 / 0.0375 implies 320.5 exalted per divine. The formatted text rounds this to
        // two decimals.
        Assert.Equal(12.01875m, runes.ExaltedValue);
        Assert.Equal("12.02 ex", runes.FormattedPrice);
        Assert.False(runes.IsEstimate);

        // "(20레벨)" entry → "Uncut Skill Gem (Level 20)", valuable → divines
        Assert.Equal("0.5 div", client.GetPrice("미가공 스킬 젬", 1, 20).FormattedPrice);
        // No "(17레벨)" entry: base name + " (Level 17)"
        Assert.Equal(0.02m, client.GetPrice("미가공 스킬 젬", 1, 17).DivineValue);

        var divines = client.GetPrice("신성한 오브", 2, null);
        Assert.True(divines.IsValuable);
        // 56.2 chaos for two divines means 28.1 chaos each, and a whole divine amount prints
        // without decimals.
        Assert.Equal(56.2m, divines.ChaosValue);
        Assert.Equal("2 div", divines.FormattedPrice);
    }

    [Fact]
    public async Task FailedRefresh_FallsBackToEstimatesAndUnknown()
    {
        _handler.Fail = true;
        var client = NewClient();

        Assert.False(await client.RefreshAsync());
        Assert.NotNull(client.LastError);
        Assert.Equal(0, client.PriceCount);

        var estimate = client.GetPrice("상급 철 룬", 2, null);
        Assert.True(estimate.IsEstimate);
        // With no fetched rates, the rune is priced from an estimate of 3 ex each, and the tilde
        // marks it as approximate.
        Assert.Equal(6m, estimate.ExaltedValue);
        Assert.Equal("~6 ex", estimate.FormattedPrice);

        var unknown = client.GetPrice("하급 시야 룬", 1, null);
        Assert.True(unknown.IsUnknown);
        Assert.Equal("-", unknown.FormattedPrice);
        Assert.Equal(0m, unknown.ExaltedValue);
    }

    [Fact]
    public async Task Refresh_UsesHeldPricesUnlessForcedOrLeagueChanged_AndKeepsThemOnFailure()
    {
        var client = NewClient();
        Assert.True(await client.RefreshAsync());
        // This is the request count of one full refresh, and the later assertions expect whole
        // multiples of it.
        int fetched = _handler.Requests.Count;

        Assert.True(await client.RefreshAsync());
        Assert.Equal(fetched, _handler.Requests.Count);

        Assert.True(await client.RefreshAsync(force: true));
        Assert.Equal(2 * fetched, _handler.Requests.Count);

        // Changing League drops the held prices, so even an unforced refresh fetches again.
        client.League = "Standard";
        Assert.True(await client.RefreshAsync());
        Assert.Equal(3 * fetched, _handler.Requests.Count);

        // 전부 실패하면 이전 시세와 환율을 그대로 쓴다
        _handler.Fail = true;
        Assert.False(await client.RefreshAsync(force: true));
        Assert.NotNull(client.LastError);
        Assert.Equal("2 div", client.GetPrice("신성한 오브", 2, null).FormattedPrice);
    }
}
