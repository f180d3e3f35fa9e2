using System.Windows;
using System.Windows.Controls;

namespace PubgRecoilController.Controls;

// Like WrapPanel, but each row is centred horizontally instead of left-aligned.
// Panel itself has no wrapping/centring of its own, so this just re-arranges
// whole rows: total row width is measured first, then the row's starting X
// shifted by half the leftover space.
public sealed class CenteredWrapPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double rowWidth = 0, rowHeight = 0, height = 0, widest = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            c.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            Size s = c.DesiredSize;
            // The rowWidth > 0 check keeps a child wider than the panel alone on its row instead
            // of leaving an empty row before it.
            if (rowWidth > 0 && rowWidth + s.Width > availableSize.Width)
            {
                widest = Math.Max(widest, rowWidth);
                height += rowHeight;
                rowWidth = rowHeight = 0;
            }
            rowWidth += s.Width;
            rowHeight = Math.Max(rowHeight, s.Height);
        }
        // The last row never triggers a break, so it is added here.
        return new Size(Math.Max(widest, rowWidth), height + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var row = new List<UIElement>();
        double rowWidth = 0, rowHeight = 0, y = 0;

        void Flush()
        {
            // For example, width 300 and a row of 200 give x = 50. A row wider than the panel
            // clamps to 0 and aligns left.
            double x = Math.Max(0, (finalSize.Width - rowWidth) / 2);
            foreach (UIElement child in row)
            {
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, rowHeight));
                x += child.DesiredSize.Width;
            }
            y += rowHeight;
            row.Clear();
            rowWidth = rowHeight = 0;
        }

        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            // This uses the same break rule as measure, so the rows match the measured height.
            if (row.Count > 0 && rowWidth + c.DesiredSize.Width > finalSize.Width)
                Flush();
            row.Add(c);
            rowWidth += c.DesiredSize.Width;
            rowHeight = Math.Max(rowHeight, c.DesiredSize.Height);
        }
        // This places the last row. With no visible children it arranges nothing.
        Flush();
        return finalSize;
    }
}
