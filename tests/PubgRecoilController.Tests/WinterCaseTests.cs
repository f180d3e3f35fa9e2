/*
 * Drives WinterCaseViewModel through FakeApi: the spin, the review claim that releases a gift key,
 * Telegram link checks and the review length rules. ReadyAsync builds a model and loads its first
 * state with RefreshAsync, so each test starts from a known server state before it swaps API
 * replies. State derives the flags: a spin is allowed only when there is no result, and a result
 * can be claimed while its ClaimedAt is null.
 */
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.Utils;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

// WinterCaseViewModel touches no WPF type, so it runs here as the program runs it.
public class WinterCaseTests
{
    /// <summary>
    /// The weights 7500 and 2500 add up to 10000 and give the shown chances of 75% and 25%.
    /// </summary>
    private static readonly WinterCasePrize[] Prizes = [new("days", 1, 7500), new("money", 500, 2500)];

    /// <summary>
    /// Passing a result turns canSpin off; the next flag is true only for a result that is not yet
    /// claimed.
    /// </summary>
    private static WinterCaseDto State(WinterCaseReceiptDto? result = null, bool canSpin = false) =>
        new(new(true), new("guest"), result, canSpin && result is null, result is { ClaimedAt: null }, Prizes);

    /// <summary>
    /// An unclaimed one-day prize whose receipt already holds the gift key; the model must still
    /// hide the key until the claim.
    /// </summary>
    private static WinterCaseReceiptDto Reserved => new("days", 1, null, "GIFT-KEY");

    private static async Task<(WinterCaseViewModel Model, FakeApi Api)> ReadyAsync(WinterCaseDto state)
    {
        var api = new FakeApi();
        api.On[nameof(IApiClient.GetWinterCaseAsync)] = _ => state;
        var model = new WinterCaseViewModel(api);
        await model.RefreshAsync();
        return (model, api);
    }

    [Fact]
    public async Task SpinRaisesPrizeOnlyForAFreshUnclaimedResult()
    {
        var (model, api) = await ReadyAsync(State(canSpin: true));
        Assert.Equal(["75%", "25%"], model.Prizes.Select(p => p.Chance.Replace(',', '.')));
        var received = new List<WinterCaseReceiptDto>();
        model.PrizeReceived += (_, r) => received.Add(r);
        api.On[nameof(IApiClient.OpenWinterCaseAsync)] = _ => State(Reserved);

        // A fresh unclaimed result raises PrizeReceived once and starts the reel; the review
        // unlocks only after CompleteSpin.
        await model.SpinAsync();
        Assert.Single(received);
        // The form waits for the reel to stop.
        Assert.True(model.IsRolling);
        Assert.False(model.CanReview);
        model.CompleteSpin();
        Assert.True(model.CanReview);

        (model, api) = await ReadyAsync(State(canSpin: true));
        model.PrizeReceived += (_, r) => received.Add(r);
        // A result that is already claimed raises nothing, starts no reel and shows as a result at
        // once.
        api.On[nameof(IApiClient.OpenWinterCaseAsync)] = _ => State(Reserved with { ClaimedAt = DateTimeOffset.UtcNow });
        await model.SpinAsync();
        Assert.Single(received);
        Assert.False(model.IsRolling);
        Assert.True(model.HasResult);
    }

    [Fact]
    public async Task FailedOpenRefetchesStateAndStopsTheReel()
    {
        var (model, api) = await ReadyAsync(State(canSpin: true));
        api.On[nameof(IApiClient.OpenWinterCaseAsync)] = _ => throw new ApiException("down", null);
        // The case opened on the server despite the error.
        api.On[nameof(IApiClient.GetWinterCaseAsync)] = _ => State(Reserved);

        // The failed open leads to a refetch, the second GetWinterCaseAsync after the one in
        // ReadyAsync, and its unclaimed result makes the review available.
        await model.SpinAsync();
        Assert.Equal(2, api.Count(nameof(IApiClient.GetWinterCaseAsync)));
        Assert.False(model.IsRolling);
        Assert.True(model.CanReview);
    }

    [Fact]
    public async Task ClaimRefusesAnInvalidBodyAndKeepsTheDraftAfterAFailure()
    {
        var (model, api) = await ReadyAsync(State(Reserved));
        model.Body = "too short";
        // Nine characters fail validation, so the claim never reaches the API.
        await model.ClaimAsync();
        Assert.Equal(0, api.Count(nameof(IApiClient.ClaimWinterCaseReviewAsync)));

        model.Body = "An honest review of the campaign.";
        model.Rating = 4;
        api.On[nameof(IApiClient.ClaimWinterCaseReviewAsync)] = _ => throw new HttpRequestException("lost");
        api.On[nameof(IApiClient.GetWinterCaseAsync)] = _ => throw new HttpRequestException("lost");
        // With both the claim and the refetch failing, the typed body stays, the review stays open
        // and a status is set.
        await model.ClaimAsync();
        Assert.Equal("An honest review of the campaign.", model.Body);
        Assert.True(model.CanReview);
        Assert.NotEmpty(model.Status);
    }

    [Fact]
    public async Task GiftKeyAppearsOnlyAfterTheClaim()
    {
        var (model, api) = await ReadyAsync(State(Reserved));
        // GiftKey stays empty while the receipt is unclaimed, even though the receipt carries the
        // key.
        Assert.Equal("", model.GiftKey);
        model.Body = "An honest review of the campaign.";
        model.Rating = 5;
        api.On[nameof(IApiClient.ClaimWinterCaseReviewAsync)] = args =>
        {
            // The body and rating reach the API as its first two arguments.
            Assert.Equal(("An honest review of the campaign.", 5), ((string)args[0]!, (int)args[1]!));
            return State(Reserved with { ClaimedAt = DateTimeOffset.UtcNow });
        };
        await model.ClaimAsync();
        Assert.Equal("GIFT-KEY", model.GiftKey);
        Assert.False(model.CanReview);
    }

    /// <summary>
    /// Only an https link to exactly t.me, with no port and no user part, and a start value
    /// beginning "winter_" passes; null is refused.
    /// </summary>
    [Theory]
    [InlineData("https://t.me/SomeBot?start=winter_123456", true)]
    [InlineData("http://t.me/SomeBot?start=winter_123456", false)]
    [InlineData("https://t.me.evil.example/SomeBot?start=winter_1", false)]
    [InlineData("https://t.me:8443/SomeBot?start=winter_1", false)]
    [InlineData("https://user@t.me/SomeBot?start=winter_1", false)]
    [InlineData("https://t.me/SomeBot?start=promo_1", false)]
    [InlineData(null, false)]
    public void TelegramLinkMustBeTheWinterStartLink(string? link, bool accepted) =>
        Assert.Equal(accepted, WinterCaseViewModel.TryTelegramLink(link, out _));

    [Fact]
    public void ReviewLengthMustBe10To2000Characters()
    {
        // 10 and 2000 are inclusive bounds; each failure names its bound in the error, and success
        // leaves the error null.
        Assert.False(EnglishReviewValidator.TryValidate(new string('a', 9), out var error));
        Assert.Contains("at least 10", error);
        Assert.True(EnglishReviewValidator.TryValidate(new string('a', 10), out error));
        Assert.Null(error);
        Assert.True(EnglishReviewValidator.TryValidate(new string('a', 2000), out _));
        Assert.False(EnglishReviewValidator.TryValidate(new string('a', 2001), out error));
        Assert.Contains("at most 2000", error);
        // Blanks around the text are not counted.
        Assert.False(EnglishReviewValidator.TryValidate("  " + new string('a', 9) + "  ", out _));
    }
}
