/*
 * Walks a sequence either to run a callback on each item or to copy the items into a new
 * ObservableCollection. Null or empty input returns early, and the methods that return a
 * collection give an empty one. Count() enumerates the source once before the foreach enumerates
 * it again.
 */
using System.Collections.ObjectModel;

namespace ZalveLix.Foundation.Extensions;

public static class IEnumerableExtension
{
    /// <summary>
    /// This overload returns nothing and only invokes action on each item, so with a null action
    /// the loop does nothing.
    /// </summary>
    public static void AddRange<T>(this IEnumerable<T> collection, Action<T> action)
    {
        if (collection == null || collection.Count() == 0)
            return;
        foreach (var item in collection)
        {
            action?.Invoke(item);
        }
    }

    /// <summary>
    /// 可监听的内容
    /// </summary>
    public static ObservableCollection<T> AddRange<T>(this IEnumerable<T> collection, Action<T, int> action = null)
    {
        if (collection == null || collection.Count() == 0)
            return [];
        ObservableCollection<T> result = [];
        int i = 0;
        foreach (var item in collection)
        {
            // The callback receives each item with its zero-based position before the item is
            // added, so the third item gets index 2.
            action?.Invoke(item, i);
            result.Add(item);
            i++;
        }
        return result;
    }

    /// <summary>
    /// 不可监听的内容
    /// </summary>
    public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> collection)
    {
        if (collection == null || collection.Count() == 0)
            return [];
        ObservableCollection<T> result = [];
        foreach (var item in collection)
        {
            result.Add(item);
        }
        return result;
    }
}
