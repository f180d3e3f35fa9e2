using System.Windows;
using System.Windows.Media;

namespace PubgRecoilController.Controls;

// Names a control for the guided walkthrough without hard-wiring the walkthrough's
// C# to the XAML element tree: a tutorial step can point at any tagged element on
// any page, present or future, with no code change.
public static class Coach
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(Coach), new PropertyMetadata(null));

    public static string GetKey(DependencyObject element) => (string)element.GetValue(KeyProperty);
    public static void SetKey(DependencyObject element, string value) => element.SetValue(KeyProperty, value);

    // First visible element in `root`'s visual tree tagged with `key`, or null.
    public static FrameworkElement? Find(DependencyObject root, string key)
    {
        // The match is ordinal and case-sensitive. A hidden element can't match, and neither can
        // its descendants, because they aren't visible either.
        if (root is FrameworkElement fe && fe.IsVisible && string.Equals(GetKey(fe), key, StringComparison.Ordinal))
            return fe;
        // Only Visual and Visual3D nodes have visual children. Any other object is treated as a
        // leaf.
        var count = root is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (var i = 0; i < count; i++)
        {
            // The search is depth-first in tree order, so an earlier sibling's subtree wins.
            if (Find(VisualTreeHelper.GetChild(root, i), key) is { } found) return found;
        }
        return null;
    }
}
