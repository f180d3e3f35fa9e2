using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

public class ReviewTests
{
    private readonly FakeApi _api = new();
    private readonly ClientSettingsService _settings = new(Directory.CreateTempSubdirectory("pubgrc-review").FullName);

    private static AppReviewStateDto State(bool canReview = true) => new(canReview, null, 0, false, null, null);

    private async Task<ReviewViewModel> ActiveReview()
    {
        _api.On[nameof(IApiClient.GetReviewStateAsync)] = _ => State();
        _api.On[nameof(IApiClient.PostponeReviewAsync)] = _ => State();
        return new ReviewViewModel(_api, await TestLicense.ActiveAsync(_api), _settings);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task SubmitChecksTrimmedLengthAndCutsOverlongText()
    {
        var review = new ReviewViewModel(_api, TestLicense.Create(_api).License, _settings);
        _api.On[nameof(IApiClient.SubmitReviewAsync)] = _ => State(false);
        review.Body = "  too short  ";
        await review.SubmitCommand.ExecuteAsync(null);
        Assert.NotEmpty(review.Error);
        Assert.Empty(_api.Calls);

        review.Body = "  Works great for me  ";
        await review.SubmitCommand.ExecuteAsync(null);
        review.Body = " " + new string('a', 2100);
        await review.SubmitCommand.ExecuteAsync(null);
        var bodies = _api.Calls.Select(c => (string)c.Args[1]!).ToList();
        Assert.Equal(["Works great for me", new string('a', ReviewViewModel.MaxLength)], bodies);
        Assert.Equal("done", review.Stage);
    }

    [Fact]
    public async Task LaterSetsUtcHoldAndPostpones()
    {
        var review = await ActiveReview();
        await review.LaterCommand.ExecuteAsync(null);
        var hold = _settings.Current.ReviewRemindAfter!.Value;
        Assert.Equal(TimeSpan.Zero, hold.Offset);
        Assert.InRange(hold - DateTimeOffset.UtcNow, TimeSpan.FromDays(3) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(3));
        Assert.Equal(1, _api.Count(nameof(IApiClient.PostponeReviewAsync)));
    }

    [Fact]
    public async Task CloseOfAnOfferPostponesButCloseOfAHandOpenedCardDoesNot()
    {
        var review = await ActiveReview();
        await review.OpenCommand.ExecuteAsync(null);
        Assert.Equal("form", review.Stage);
        review.CloseCommand.Execute(null);
        Assert.False(review.IsOpen);
        Assert.Equal(0, _api.Count(nameof(IApiClient.PostponeReviewAsync)));

        review.Start(); // the automatic offer comes after the first-check delay
        await Until(() => review.IsOpen);
        Assert.Equal("offer", review.Stage);
        review.CloseCommand.Execute(null);
        await Until(() => _api.Count(nameof(IApiClient.PostponeReviewAsync)) == 1);
        Assert.NotNull(_settings.Current.ReviewRemindAfter);
    }

    [Fact]
    public void ShouldOfferHonoursServerAndHold()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.True(ReviewViewModel.ShouldOffer(State(), null, now));
        Assert.True(ReviewViewModel.ShouldOffer(State(), now.AddMinutes(-1), now));
        Assert.False(ReviewViewModel.ShouldOffer(State(), now.AddMinutes(1), now));
        Assert.False(ReviewViewModel.ShouldOffer(State(false), null, now));
    }

    // Russian is the default language.
    [Theory]
    [InlineData(0, "")]
    [InlineData(60, "1 час")]
    [InlineData(180, "3 часа")]
    [InlineData(660, "11 часов")]
    [InlineData(1260, "21 час")]
    [InlineData(1440, "24 часа")]
    [InlineData(2160, "36 часов")]
    [InlineData(2880, "2 дня")]
    [InlineData(30240, "21 день")]
    [InlineData(7200, "5 дней")]
    public void RewardTextUsesRussianPlurals(int minutes, string text) =>
        Assert.Equal(text, ReviewViewModel.RewardText(minutes));
}
