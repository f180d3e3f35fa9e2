using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class WinterCaseView : UserControl
{
    // About 2.5 s of prize labels scrolling past before the reel settles on the prize.
    private const int ReelSteps = 30;
    private readonly DispatcherTimer _reel = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private int _step;

    public WinterCaseView()
    {
        InitializeComponent();
        _reel.Tick += OnReelTick;
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is WinterCaseViewModel old) old.PrizeReceived -= OnPrizeReceived;
            if (e.NewValue is WinterCaseViewModel model) model.PrizeReceived += OnPrizeReceived;
        };
        // The labels are plain view-model properties, so a language switch rebinds them.
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            var model = DataContext;
            DataContext = null;
            DataContext = model;
        };
    }

    private WinterCaseViewModel? Model => DataContext as WinterCaseViewModel;

    // The cached view is loaded again on each visit, which also picks up a confirmed pairing.
    private void OnLoaded(object sender, RoutedEventArgs e) => Model?.RefreshCommand.Execute(null);

    private void OnPrizeReceived(object? sender, Models.WinterCaseReceiptDto receipt)
    {
        _step = 0;
        _reel.Start();
    }

    private void OnReelTick(object? sender, EventArgs e)
    {
        if (Model is not { } model) return;
        if (++_step < ReelSteps && model.Prizes.Count > 0)
        {
            Reel.Text = model.Prizes[_step % model.Prizes.Count].Label;
            // The reel slows down towards its end.
            _reel.Interval = TimeSpan.FromMilliseconds(50 + _step * _step / 8);
            return;
        }
        _reel.Stop();
        _reel.Interval = TimeSpan.FromMilliseconds(50);
        Reel.Text = model.PrizeLabel;
        model.CompleteSpin();
    }

    private void OnCopyKey(object sender, RoutedEventArgs e)
    {
        if (Model is not { HasGiftKey: true } model) return;
        // The clipboard is shared with other programs; a busy one must not crash the page.
        try { Clipboard.SetText(model.GiftKey); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }
}
