/*
 * Provides extension methods that walk the visual tree lazily through VisualTreeHelper:
 * descendants in depth-first pre-order, and ancestors from the parent upward. Each enumerable
 * creates a new enumerator on every GetEnumerator call, so a sequence can be iterated more than
 * once. The descendant walker does not recurse; it keeps a stack holding one next-child index per
 * level.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;


namespace SLPatcher
{
    internal class DescendantEnumerator : IEnumerator <UIElement>
    {
        UIElement root;
        UIElement current = null;
        /// <summary>
        /// Holds one entry per level from the start element down to current, each the index of the
        /// next child to visit at that level; the top entry belongs to current.
        /// </summary>
        Stack<int> IterationStack = new Stack<int>();

        public DescendantEnumerator(UIElement root) {
            current = this.root = root;
            IterationStack.Push(0);
        }

        public void Dispose() {}

        public bool MoveNext() {
            if (IterationStack.Count < 1)
                return false;
            
            // Climbs out of every level whose children are used up. Example with a root holding A
            // and B, where A holds C: the walk gives A (stack [1,0]), then C ([1,1,0]), then
            // climbs from C to A to root and gives B ([2,0]), and finally returns false.
            while (IterationStack.Peek() >= VisualTreeHelper.GetChildrenCount(current)) {
                current = VisualTreeHelper.GetParent(current) as UIElement;
                
                IterationStack.Pop();

                // The start element's own level has been popped, so the whole subtree is done; the
                // start element itself is never yielded.
                if (IterationStack.Count < 1)
                    return false;
            }
            
            current = VisualTreeHelper.GetChild(current, IterationStack.Peek()) as UIElement;
            // Moves the parent's index past the child just entered, then opens a fresh level for
            // that child's children.
            IterationStack.Push(IterationStack.Pop() + 1);
            IterationStack.Push(0);
            
            return true;
        }

        public void Reset() {
            IterationStack.Clear();
            current = root;
            IterationStack.Push(0);
        }

        public UIElement Current {
            get { return current; }
        }

        object System.Collections.IEnumerator.Current {
            get { return Current; }
        }
    }

    internal class DescendantEnumerable : IEnumerable <UIElement>
    {
        UIElement root;

        public DescendantEnumerable(UIElement r) {
            root = r;
        }

        public IEnumerator <UIElement> GetEnumerator() {
            return new DescendantEnumerator(root);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    internal class AncestorEnumerator : IEnumerator <UIElement>
    {
        UIElement root;
        UIElement current = null;

        public AncestorEnumerator(UIElement root) {
            current = this.root = root;
        }

        public void Dispose() {}

        public bool MoveNext() {
            // The start element is not yielded, and the walk stops at the first parent that is
            // null or not a UIElement.
            current = VisualTreeHelper.GetParent(current) as UIElement;
            return (current != null);
        }

        public void Reset() {
            current = root;
        }

        public UIElement Current {
            get { return current; }
        }

        object System.Collections.IEnumerator.Current {
            get { return Current; }
        }
    }

    internal class AncestorEnumerable : IEnumerable <UIElement>
    {
        UIElement root;

        public AncestorEnumerable(UIElement r) {
            root = r;
        }

        public IEnumerator <UIElement> GetEnumerator() {
            return new AncestorEnumerator(root);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    public static class VisualLinq 
    {
        /// <summary>
        /// Concatenates each element's descendants in sequence order, so overlapping subtrees yield
        /// the same element more than once.
        /// </summary>
        public static IEnumerable<UIElement> VisualDescendants (this IEnumerable<UIElement> root) {
            return root.SelectMany(item => item.VisualDescendants());
        }

        public static IEnumerable<UIElement> VisualAncestors (this IEnumerable<UIElement> root) {
            return root.SelectMany(item => item.VisualAncestors());
        }

        public static IEnumerable<UIElement> VisualDescendants (this UIElement root) {
            return new DescendantEnumerable(root);
        }

        public static IEnumerable<UIElement> VisualSelfAndDescendants (this UIElement root) {
            // Union yields root first and then its descendants, skipping any element it has
            // already yielded.
            return new UIElement[]{root}.Union(new DescendantEnumerable(root));
        }

        public static IEnumerable<UIElement> VisualAncestors (this UIElement root) {
            return new AncestorEnumerable(root);
        }

        public static IEnumerable<UIElement> VisualSelfAndAncestors (this UIElement root) {
            return new UIElement[]{root}.Union(new AncestorEnumerable(root));
        }
    }
}
