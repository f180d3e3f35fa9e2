/*
 * Lays children out in rows of equal-width columns, filled left to right, each row as tall as its
 * tallest child. Measure and arrange each recompute the column count from the width they get and
 * store it in _columns, which ColumnWidth reads, so Fit must run before ColumnWidth in both
 * passes. Columns is the upper limit, and MinColumnWidth lowers the count when the width is too
 * narrow.
 */
using System.Windows;
using System.Windows.Controls;

namespace PubgRecoilController.Controls;

public sealed class CardColumns : Panel
{
    /// <summary>
    /// The validator rejects zero or negative counts, so Fit's clamp always has a maximum of at
    /// least 1 and ColumnWidth never divides by zero.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(nameof(Columns), typeof(int), typeof(CardColumns), new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is int count && count > 0);
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(CardColumns), new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MinColumnWidthProperty = DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(CardColumns), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double MinColumnWidth { get => (double)GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    private int _columns = 1;

    private int Fit(double width)
    {
        if (MinColumnWidth <= 0 || width <= 0) return Columns;
        // Adding Spacing to the width accounts for n columns having only n-1 gaps. For example,
        // width 500, Spacing 12 and MinColumnWidth 150 give floor(512 / 162) = 3, which is then
        // clamped to between 1 and Columns.
        return Math.Clamp((int)Math.Floor((width + Spacing) / (MinColumnWidth + Spacing)), 1, Columns);
    }

    /// <summary>
    /// For example, width 500, two columns and Spacing 12 give (500 - 12) / 2 = 244.
    /// </summary>
    private double ColumnWidth(double width) => Math.Max(0, (width - Spacing * (_columns - 1)) / _columns);

    protected override Size MeasureOverride(Size available)
    {
        // An infinite width becomes 0. ColumnWidth then gives 0, children are measured
        // unconstrained, and the panel asks for the widest card (at least MinColumnWidth) in every
        // column, so arrange gets a width that fits the same columns.
        var width = double.IsInfinity(available.Width) ? 0 : available.Width;
        _columns = Fit(width);
        var cellWidth = ColumnWidth(width);
        double height = 0, widest = 0;
        for (var start = 0; start < InternalChildren.Count; start += _columns)
        {
            double rowHeight = 0;
            for (var i = start; i < Math.Min(start + _columns, InternalChildren.Count); i++)
            {
                InternalChildren[i].Measure(new Size(cellWidth > 0 ? cellWidth : double.PositiveInfinity, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
                widest = Math.Max(widest, InternalChildren[i].DesiredSize.Width);
            }
            // Spacing goes only between rows, not above the first one.
            height += (start > 0 ? Spacing : 0) + rowHeight;
        }
        return new Size(double.IsInfinity(available.Width) ? Math.Max(widest, MinColumnWidth) * _columns + Spacing * (_columns - 1) : width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        _columns = Fit(final.Width);
        var cellWidth = ColumnWidth(final.Width);
        double y = 0;
        for (var start = 0; start < InternalChildren.Count; start += _columns)
        {
            double rowHeight = 0;
            for (var i = start; i < Math.Min(start + _columns, InternalChildren.Count); i++) rowHeight = Math.Max(rowHeight, InternalChildren[i].DesiredSize.Height);
            // Each child fills its whole cell and the row's height. Its x is its column index
            // times the cell width plus spacing.
            for (var i = start; i < Math.Min(start + _columns, InternalChildren.Count); i++) InternalChildren[i].Arrange(new Rect((i - start) * (cellWidth + Spacing), y, cellWidth, rowHeight));
            y += rowHeight + Spacing;
        }
        return final;
    }
}
