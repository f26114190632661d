/*
 * Lays out equally sized item containers in rows, as many per row as fit the width, and scrolls
 * vertically. It keeps containers only for rows near the viewport. MeasureOverride drives the
 * work: it derives the item size, items per row and scroll extent, realizes the visible index
 * range and removes containers outside it. ArrangeOverride places each realized child from its
 * item index and the current offset. The scroll members change offset.Y and invalidate measure,
 * which runs that cycle again.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZalveLix.Foundation.Controls;

/// <summary>
/// 虚拟化换行面板：子项等大（ItemWidth × ItemHeight，未设置时取第一项的大小），只生成可见行，纵向滚动
/// </summary>
public class VVirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Pixels moved by one line step and by each wheel line.
    /// </summary>
    private const double LineStep = 20;

    public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(
        nameof(ItemWidth), typeof(double), typeof(VVirtualizingWrapPanel),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register(
        nameof(ItemHeight), typeof(double), typeof(VVirtualizingWrapPanel),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Total scrollable size: panel width by row count times item height.
    /// </summary>
    private Size extent;
    private Size viewport;
    /// <summary>
    /// Scroll position. Only Y ever changes, so X stays 0.
    /// </summary>
    private Point offset;
    private Size itemSize;
    /// <summary>
    /// Items per row from the last measure, used by ItemRect to turn an index into a row and
    /// column. It starts at 1 so it is never a zero divisor.
    /// </summary>
    private int perRow = 1;

    /// <summary>
    /// 子项宽度
    /// </summary>
    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    /// <summary>
    /// 子项高度
    /// </summary>
    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    /// <summary>
    /// 回到顶部并重新生成可见项（列表整体更换后调用）
    /// </summary>
    public void Reset()
    {
        offset = new Point();
        // Drops every realized child and all generator state, so containers are built fresh for
        // the new items instead of being reused.
        RemoveInternalChildRange(0, InternalChildren.Count);
        ItemContainerGenerator?.RemoveAll();
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        int count = owner?.Items.Count ?? 0;
        var generator = ItemContainerGenerator;
        if (generator == null) return new Size();

        // When a size is unset and no children exist yet, the first container is realized and
        // measured at infinite size. Its DesiredSize then supplies the missing dimension.
        if (count > 0 && (double.IsNaN(ItemWidth) || double.IsNaN(ItemHeight)) && InternalChildren.Count == 0)
        {
            // 先生成第一项以得到子项大小
            RealizeRange(generator, 0, 0);
        }
        itemSize = new Size(
            double.IsNaN(ItemWidth) ? (InternalChildren.Count > 0 ? InternalChildren[0].DesiredSize.Width : 0) : ItemWidth,
            double.IsNaN(ItemHeight) ? (InternalChildren.Count > 0 ? InternalChildren[0].DesiredSize.Height : 0) : ItemHeight);

        // With unbounded width the panel asks for one row holding all items, e.g. 10 items 120
        // wide request 1200.
        double width = double.IsInfinity(availableSize.Width) ? Math.Max(itemSize.Width, 1) * Math.Max(count, 1) : availableSize.Width;
        // Unbounded height gives a viewport height of 0.
        double height = double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height;
        // Example: width 500 and item width 120 give 4 per row. A zero item width falls back to 1
        // per row.
        perRow = itemSize.Width > 0 ? Math.Max(1, (int)(width / itemSize.Width)) : 1;
        // Ceiling division: 10 items at 4 per row gives 3 rows.
        int rows = (count + perRow - 1) / perRow;
        UpdateScrollInfo(new Size(width, rows * itemSize.Height), new Size(width, height));

        int first = 0, last = -1;
        if (count > 0 && itemSize.Height > 0)
        {
            // The range starts at the row containing offset.Y and runs one extra row past the
            // viewport bottom, capped at count-1. Example: item height 100, offset 250, viewport
            // 300, 4 per row gives first=8 and
            // last=min(count-1,(ceil(5.5)+1)*4-1)=min(count-1,27).
            first = (int)(offset.Y / itemSize.Height) * perRow;
            last = Math.Min(count - 1, ((int)Math.Ceiling((offset.Y + viewport.Height) / itemSize.Height) + 1) * perRow - 1);
        }
        else if (count > 0)
        {
            // With zero item height only item 0 is realized, so a size can still be measured from
            // it.
            last = Math.Min(count - 1, 0);
        }
        if (last >= first) RealizeRange(generator, first, last);
        // Also runs when nothing is realized (last = -1): then every index is out of range and all
        // children are removed.
        CleanUp(generator, first, last);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var generator = ItemContainerGenerator;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            // Maps child position i back to its item index through the generator, because children
            // hold only the realized slice of items.
            int index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            InternalChildren[i].Arrange(ItemRect(index));
        }
        return finalSize;
    }

    /// <summary>
    /// Removes the children whose items were removed, replaced or moved, keeping InternalChildren
    /// aligned with generator positions. Other actions change no children here.
    /// </summary>
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Move:
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
        }
    }

    /// <summary>
    /// Example: 4 per row, item 120×100, index 6 gives row 1, column 2, so the rect is at (240, 100
    /// - offset.Y).
    /// </summary>
    private Rect ItemRect(int index)
    {
        int row = index / perRow, col = index % perRow;
        return new Rect(col * itemSize.Width - offset.X, row * itemSize.Height - offset.Y, itemSize.Width, itemSize.Height);
    }

    private void RealizeRange(IItemContainerGenerator generator, int first, int last)
    {
        var start = generator.GeneratorPositionFromIndex(first);
        // Offset 0 means the item already has a child at Index. Otherwise Index names the
        // preceding realized child, so the new child goes right after it.
        int childIndex = start.Offset == 0 ? start.Index : start.Index + 1;
        // Passing true lets generation walk over containers that are already realized; those come
        // back with isNew false and are only re-measured.
        using (generator.StartAt(start, GeneratorDirection.Forward, true))
        {
            for (int i = first; i <= last; i++, childIndex++)
            {
                var child = (UIElement)generator.GenerateNext(out bool isNew);
                if (isNew)
                {
                    // Inserting at the matching position keeps InternalChildren in item order,
                    // which IndexFromGeneratorPosition relies on.
                    if (childIndex >= InternalChildren.Count) AddInternalChild(child);
                    else InsertInternalChild(childIndex, child);
                    generator.PrepareItemContainer(child);
                }
                // Measures at the fixed item size once it is known. Before that it measures at
                // infinite size, so the first item reports its natural size.
                child.Measure(itemSize.Width > 0 && itemSize.Height > 0 ? itemSize : new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
        }
    }

    private void CleanUp(IItemContainerGenerator generator, int first, int last)
    {
        // Walks backward so that removing child i does not shift the children still to be visited.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            int index = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            if (index < first || index > last)
            {
                // Generator entry and child are removed together so child positions and generator
                // positions stay aligned.
                generator.Remove(new GeneratorPosition(i, 0), 1);
                RemoveInternalChildRange(i, 1);
            }
        }
    }

    private void UpdateScrollInfo(Size newExtent, Size newViewport)
    {
        // Returns early when nothing changed, so a measure that finds the same sizes does not
        // invalidate the scroll owner again.
        if (newExtent == extent && newViewport == viewport) return;
        extent = newExtent;
        viewport = newViewport;
        // Keeps the offset within the new content, e.g. after the content shrinks. When the extent
        // is shorter than the viewport the offset becomes 0.
        offset.Y = Math.Max(0, Math.Min(offset.Y, extent.Height - viewport.Height));
        ScrollOwner?.InvalidateScrollInfo();
    }

    #region IScrollInfo

    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => extent.Width;
    public double ExtentHeight => extent.Height;
    public double ViewportWidth => viewport.Width;
    public double ViewportHeight => viewport.Height;
    public double HorizontalOffset => offset.X;
    public double VerticalOffset => offset.Y;
    public ScrollViewer? ScrollOwner { get; set; }

    public void SetVerticalOffset(double value)
    {
        // Same clamp as UpdateScrollInfo: the offset ranges from 0 to extent height minus viewport
        // height.
        value = Math.Max(0, Math.Min(value, extent.Height - viewport.Height));
        if (value == offset.Y) return;
        offset.Y = value;
        ScrollOwner?.InvalidateScrollInfo();
        // The new measure realizes the rows for the new offset and drops the rows that scrolled
        // away.
        InvalidateMeasure();
    }

    public void LineUp() => SetVerticalOffset(VerticalOffset - LineStep);
    public void LineDown() => SetVerticalOffset(VerticalOffset + LineStep);
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
    /// <summary>
    /// Example: with 3 wheel lines, one notch moves 60 pixels.
    /// </summary>
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - SystemParameters.WheelScrollLines * LineStep);
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + SystemParameters.WheelScrollLines * LineStep);

    // 只纵向滚动：横向偏移固定为 0
    public void SetHorizontalOffset(double value) { }
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }

    /// <summary>
    /// Scrolls just enough to show a realized child: up by how far its top sits above 0, or down by
    /// how far its bottom passes the viewport. Non-children are ignored, and the rectangle is
    /// returned unchanged either way.
    /// </summary>
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        int i = visual is UIElement element ? InternalChildren.IndexOf(element) : -1;
        if (i < 0) return rectangle;
        var rect = ItemRect(ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0)));
        if (rect.Top < 0) SetVerticalOffset(offset.Y + rect.Top);
        else if (rect.Bottom > viewport.Height) SetVerticalOffset(offset.Y + rect.Bottom - viewport.Height);
        return rectangle;
    }

    #endregion
}
