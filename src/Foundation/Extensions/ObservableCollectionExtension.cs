/*
 * Appends many items to an ObservableCollection on the dispatcher thread. AddRange checks its
 * arguments, takes a list snapshot of the items, then runs AddRangeInternal directly or marshals
 * it through a blocking Invoke. AddRangeInternal registers the collection itself as the lock
 * object for WPF collection synchronization and adds items one at a time under that lock, so each
 * Add still raises its own change notification.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace ZalveLix.Foundation.Extensions;

public static class ObservableCollectionExtension
{
    /// <summary>
    /// 批量添加项到ObservableCollection中
    /// </summary>
    /// <typeparam name="T">集合元素类型</typeparam>
    /// <param name="collection">目标ObservableCollection</param>
    /// <param name="items">要添加的项集合</param>
    /// <exception cref="ArgumentNullException">当collection或items为null时抛出</exception>
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        if (collection == null) throw new ArgumentNullException(nameof(collection));
        if (items == null) throw new ArgumentNullException(nameof(items));

        // ToList enumerates once, so the emptiness check and the later loop see the same items
        // even when the items are computed lazily.
        var itemsList = items.ToList();
        if (!itemsList.Any())
            return;

        // Without a running Application, CurrentDispatcher belongs to the calling thread, so
        // CheckAccess is true and the add runs inline.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        if (dispatcher.CheckAccess())
        {
            AddRangeInternal(collection, itemsList);
        }
        else
        {
            dispatcher.Invoke(() => AddRangeInternal(collection, itemsList));
        }
    }

    private static void AddRangeInternal<T>(ObservableCollection<T> collection, IList<T> items)
    {
        try
        {
            object sync = collection;
            BindingOperations.EnableCollectionSynchronization(collection, sync);
            // 将项添加到内部集合中
            lock (sync)
            {
                foreach (var item in items)
                {
                    collection.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure during registration or adding surfaces as InvalidOperationException with
            // the original as inner exception, and items added before the failure stay in the
            // collection.
            throw new InvalidOperationException("Failed to add items to collection.", ex);
        }
    }
}
