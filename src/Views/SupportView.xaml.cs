using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Views;

public partial class SupportView : UserControl
{
    // Chat images by address: every poll brings new ticket objects, which rebuilds the message items.
    private readonly Dictionary<string, ImageSource> _images = [];
    private (long? Id, int? Count) _shown;

    public SupportView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is SupportViewModel model) model.PropertyChanged += OnModelChanged;
        };
    }

    private SupportViewModel Model => (SupportViewModel)DataContext;

    // CachedPageHost keeps this view, so Loaded runs each time the page is shown; InitializeAsync
    // reloads and keeps a single poll running.
    private async void OnLoaded(object sender, RoutedEventArgs e) => await Model.InitializeAsync();

    // Scrolls to the newest message when a chat opens or messages arrive, not on every poll.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        var ticket = Model.SelectedTicket;
        var shown = (ticket?.Id, ticket?.Messages.Count);
        if (e.PropertyName == nameof(SupportViewModel.IsChatOpen) && Model.IsChatOpen ||
            e.PropertyName == nameof(SupportViewModel.SelectedTicket) && shown != _shown)
        {
            _shown = shown;
            Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd, DispatcherPriority.Loaded);
        }
    }

    private async void OnChatImageLoaded(object sender, RoutedEventArgs e)
    {
        var image = (Image)sender;
        if (image.Source is not null || image.DataContext is not string url) return;
        if (!_images.TryGetValue(url, out var source))
        {
            try
            {
                _images[url] = source = AwardImageCache.Decode(await Model.ReadImageAsync(url, CancellationToken.None));
            }
            // An image that cannot be fetched or decoded stays empty; the text of the message still shows.
            catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException
                                           or NotSupportedException or FileFormatException or ArgumentException or ExternalException)
            {
                return;
            }
        }
        image.Source = source;
    }

    // Ctrl+V with a picture on the clipboard attaches it; text pastes as usual.
    private void OnPasteKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        try
        {
            if (!Clipboard.ContainsImage() || Clipboard.GetImage() is not { } bitmap) return;
            Model.AttachBitmap(bitmap);
            e.Handled = true;
        }
        catch (ExternalException)
        {
            // The clipboard is held by another program: nothing is pasted.
        }
    }

    // Only file drops are taken over, so dragging text inside the boxes works as before.
    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = Model.CanAttachImages ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        Model.AttachFiles(files);
        e.Handled = true;
    }
}
