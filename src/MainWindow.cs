/*
 * Provides the items shown in the country and group pickers, plus two visual-tree search helpers
 * for MainWindow. FindAncestor walks up from an element, and FindDescendant searches down from one
 * breadth first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BeastXtreamPlayer;

public sealed record CountryItem(string Code, string Label, int Count);
public sealed record GroupItem(string Name, int Count, string Label = "")
{
    /// <summary>
    /// Title uses Label when it is not empty, then Name, then "All" when Name is null.
    /// </summary>
    public string Title => Label.Length > 0 ? Label : Name ?? "All";
    /// <summary>
    /// A null Name marks the catch-all entry, e.g. Count 1234 gives "All groups (1,234)" under a
    /// culture that uses commas; N0 adds group separators.
    /// </summary>
    public string Display => Name == null ? $"All groups ({Count:N0})" : $"{Title}  ·  {Count:N0}";
    public override string ToString() => Display;
}

public partial class MainWindow
{
    /// <summary>The nearest T at or above d in the visual tree.</summary>
    static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        // The walk uses the visual parent for Visual elements and the logical parent otherwise, so
        // it can climb out of non-visual content such as text elements.
        for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T t) return t;
        return null;
    }

    /// <summary>The first T below d in the visual tree, breadth first.</summary>
    static T? FindDescendant<T>(DependencyObject d) where T : DependencyObject
    {
        // d itself is never tested; only its descendants are checked, level by level, and null is
        // returned when none matches.
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(d);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(cur); i++)
            {
                var child = VisualTreeHelper.GetChild(cur, i);
                if (child is T t) return t;
                queue.Enqueue(child);
            }
        }
        return null;
    }
}
