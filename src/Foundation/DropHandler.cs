/*
 * Adds drag-and-drop reordering to one ItemsControl of groups. A left press records the item under
 * the pointer unless the press lands inside a Button. Once the mouse moves past the system drag
 * distance, that item is sent under a private data format. DragOver accepts only that format. Drop
 * finds the item under the pointer, asks the list's MultiWinMonitorViewModel to reorder, then
 * raises OnDropChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZalveLix.ViewModels.CloudPhone;

namespace ZalveLix.Foundation;

/// <summary>
/// 分组列表拖拽排序（WPF 原生拖放）
/// </summary>
public class DropHandler
{
    /// <summary>
    /// A private format name, so DragOver refuses data from other sources and Drop ignores it.
    /// </summary>
    private const string DataFormat = "ZalveLix.DropHandler.Group";

    private ItemsControl? list;
    private Point dragStartPoint;
    private object? dragItem;

    /// <summary>
    /// 拖放排序完成
    /// </summary>
    public Action? OnDropChanged { get; set; }

    /// <summary>
    /// 让分组列表可拖动排序
    /// </summary>
    public void Attach(ItemsControl itemsControl)
    {
        // Attaching the same control again returns early, so its handlers are not subscribed a
        // second time.
        if (ReferenceEquals(list, itemsControl))
        {
            return;
        }

        list = itemsControl;
        itemsControl.AllowDrop = true;
        itemsControl.PreviewMouseLeftButtonDown += List_PreviewMouseLeftButtonDown;
        itemsControl.PreviewMouseMove += List_PreviewMouseMove;
        itemsControl.DragOver += List_DragOver;
        itemsControl.Drop += List_Drop;
    }

    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        dragItem = null;
        // Presses that start on a Button never begin a drag, so clicks on buttons inside an item
        // stay clicks.
        if (e.OriginalSource is not DependencyObject source || FindAncestor<Button>(source) != null)
        {
            return;
        }

        dragItem = ItemAt(source);
        dragStartPoint = e.GetPosition(list);
    }

    private void List_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (dragItem == null || list == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var pos = e.GetPosition(list);
        if (Math.Abs(pos.X - dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // dragItem is cleared before DoDragDrop, which blocks until the drop ends, so later mouse
        // moves cannot start a second drag.
        var item = dragItem;
        dragItem = null;
        DragDrop.DoDragDrop(list, new DataObject(DataFormat, item), DragDropEffects.Move);
    }

    private void List_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void List_Drop(object sender, DragEventArgs e)
    {
        // If any check fails the drop ends without reordering: wrong DataContext, foreign data,
        // pointer not over an item, or an item dropped onto itself.
        if (list?.DataContext is not MultiWinMonitorViewModel vm
            || e.Data.GetData(DataFormat) is not MultiWinMonitorGroupViewModel sourceItem
            || e.OriginalSource is not DependencyObject target
            || ItemAt(target) is not MultiWinMonitorGroupViewModel targetItem
            || sourceItem == targetItem)
        {
            return;
        }

        vm.ReorderGroups(sourceItem, targetItem);
        e.Handled = true;
        OnDropChanged?.Invoke();
    }

    /// <summary>
    /// 鼠标所在的列表项
    /// </summary>
    private object? ItemAt(DependencyObject source)
    {
        // Walks up from the hit element and stops at the list itself. It returns the first
        // DataContext that is one of the list's items, and since elements inside a container
        // inherit that DataContext, any point within an item resolves to it.
        for (var current = source; current != null && !ReferenceEquals(current, list); current = Parent(current))
        {
            if (current is FrameworkElement { DataContext: { } data } && list!.Items.Contains(data))
            {
                return data;
            }
        }
        return null;
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        for (; current != null; current = Parent(current))
        {
            if (current is T found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the visual tree when possible and falls back to the logical tree for non-visual
    /// elements such as text runs, which have no visual parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject child)
        => child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
}
