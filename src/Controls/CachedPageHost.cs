using System.Windows;
using System.Windows.Controls;

namespace PubgRecoilController.Controls;

// `ReferenceEqualityComparer` keys on the page instance itself for the cache lookup, so it is
// independent of any particular page's (possibly not overridden) `Equals`/`GetHashCode`.
public sealed partial class CachedPageHost : ContentControl
{
    /// <summary>
    /// Defaults to null. WPF calls OnPageChanged only when the new value differs from the old one,
    /// so setting the same page again does nothing.
    /// </summary>
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
        nameof(Page), typeof(object), typeof(CachedPageHost),
        new PropertyMetadata(null, OnPageChanged));

    public object? Page
    {
        get => GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    /// <summary>
    /// Holds one built view per page object.
    /// </summary>
    private readonly Dictionary<object, FrameworkElement> _pages = new(ReferenceEqualityComparer.Instance);
}
