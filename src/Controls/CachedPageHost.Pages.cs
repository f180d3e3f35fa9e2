using System.Windows;

namespace PubgRecoilController.Controls;

public sealed partial class CachedPageHost
{
    /// <summary>
    /// Builds a page's view once, from the DataTemplate App.xaml maps to the page's type, so a page
    /// that returns keeps its scroll position and control state.
    /// </summary>
    private static void OnPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (CachedPageHost)d;
        if (e.NewValue is not { } page)
        {
            host.Content = null;
            return;
        }

        if (!host._pages.TryGetValue(page, out var view))
        {
            var template = (DataTemplate)host.FindResource(new DataTemplateKey(page.GetType()));
            view = (FrameworkElement)template.LoadContent();
            view.DataContext = page;
            host._pages[page] = view;
        }

        host.Content = view;
    }
}
