/*
 * Lays out children left to right and wraps to a new row when the next child would overflow the
 * width. Measure and arrange run the same wrapping rule on each child's desired size. Collapsed
 * children take no space. A row's height is its tallest child.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace RaldaVik.UI;

/// <summary>자식을 가로로 놓다가 폭을 넘으면 다음 줄로 넘기는 패널.</summary>
public sealed class WrapPanel : Panel {
    public double HorizontalSpacing { get; set; } = 6;
    public double VerticalSpacing { get; set; } = 6;

    protected override Size MeasureOverride(Size availableSize) {
        double maxWidth = availableSize.Width;
        double x = 0, y = 0, lineHeight = 0, usedWidth = 0;
        foreach (UIElement child in Children) {
            child.Measure(new Size(maxWidth, double.PositiveInfinity));
            if (child.Visibility == Visibility.Collapsed) continue;
            Size size = child.DesiredSize;
            // Wraps only when the row already holds a child, so an over-wide child still gets a
            // row of its own.
            if (x > 0 && x + size.Width > maxWidth) {
                y += lineHeight + VerticalSpacing;
                x = 0;
                lineHeight = 0;
            }
            x += size.Width + HorizontalSpacing;
            // Trailing spacing is excluded. With a width of 100, spacing 6 and three 40-wide
            // children, x goes 46, then 92; the third child would end at 132, so it wraps.
            usedWidth = Math.Max(usedWidth, x - HorizontalSpacing);
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        // Under unbounded width the panel reports the widest row; otherwise it takes the full
        // available width.
        return new Size(double.IsInfinity(maxWidth) ? usedWidth : maxWidth, y + lineHeight);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        double x = 0, y = 0, lineHeight = 0;
        foreach (UIElement child in Children) {
            if (child.Visibility == Visibility.Collapsed) continue;
            Size size = child.DesiredSize;
            if (x > 0 && x + size.Width > finalSize.Width) {
                y += lineHeight + VerticalSpacing;
                x = 0;
                lineHeight = 0;
            }
            child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width + HorizontalSpacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return finalSize;
    }
}
