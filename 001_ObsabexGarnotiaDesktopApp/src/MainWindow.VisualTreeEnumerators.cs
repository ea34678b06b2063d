/*
 * Walks a XAML visual tree depth-first in pre-order, yielding a starting element and then every
 * descendant reached through VisualTreeHelper. All eight methods share the same body and return
 * the same sequence for the same start node, and each recurses only into itself. They are lazy
 * iterators, so no tree access happens until the caller enumerates. They keep no state between
 * calls.
 */
using System.Collections;
using System.Collections.Generic;

using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using WinRT.Interop;

namespace Obsabex.Garnotia.Desktop.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Yields the node before its children, so a root with children A and B, where A holds C, comes
    /// out as root, A, C, B.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisualTree(DependencyObject node)
    {
        yield return node;
        // The child count is read again on every pass and children are fetched lazily, so changes
        // to the tree made while the caller is mid-enumeration can shift which children are
        // visited.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            // Each level wraps a nested iterator, so a descendant at depth d passes through d
            // enumerators and the recursion depth follows the tree depth.
            foreach (DependencyObject descendant in EnumerateVisualTree(VisualTreeHelper.GetChild(node, i)))
            {
                yield return descendant;
            }
        }
    }

    private static IEnumerable<DependencyObject> EnumerateVisualItems(DependencyObject item)
    {
        yield return item;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
        {
            foreach (DependencyObject descendant in EnumerateVisualItems(VisualTreeHelper.GetChild(item, i)))
            {
                yield return descendant;
            }
        }
    }

    private static IEnumerable<DependencyObject> EnumerateItemTree(DependencyObject item)
    {
        yield return item;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
        {
            foreach (DependencyObject descendant in EnumerateItemTree(VisualTreeHelper.GetChild(item, i)))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Same pre-order sequence as EnumerateVisualTree, and the start node is always the first
    /// element.
    /// </summary>
    private static IEnumerable<DependencyObject> WalkVisualTree(DependencyObject node)
    {
        yield return node;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (DependencyObject descendant in WalkVisualTree(VisualTreeHelper.GetChild(node, i)))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Same traversal, and nothing is read from the tree until the caller starts enumerating.
    /// </summary>
    private static IEnumerable<DependencyObject> TraverseVisualTree(DependencyObject node)
    {
        yield return node;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (DependencyObject descendant in TraverseVisualTree(VisualTreeHelper.GetChild(node, i)))
            {
                yield return descendant;
            }
        }
    }

    private static IEnumerable<DependencyObject> EnumerateVisualNodes(DependencyObject node)
    {
        yield return node;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (DependencyObject descendant in EnumerateVisualNodes(VisualTreeHelper.GetChild(node, i)))
            {
                yield return descendant;
            }
        }
    }

    private static IEnumerable<DependencyObject> EnumerateItemDescendants(DependencyObject item)
    {
        yield return item;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
        {
            foreach (DependencyObject descendant in EnumerateItemDescendants(VisualTreeHelper.GetChild(item, i)))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Same traversal, and a node with no children yields only itself.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateNodeDescendants(DependencyObject node)
    {
        yield return node;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (DependencyObject descendant in EnumerateNodeDescendants(VisualTreeHelper.GetChild(node, i)))
            {
                yield return descendant;
            }
        }
    }
}
