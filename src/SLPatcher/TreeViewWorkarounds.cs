using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System;

namespace SLPatcher
{
    /// <summary>
    /// A container generator only knows its direct items, so these helpers walk each nested level.
    /// </summary>
    public static class TreeViewWorkarounds
    {
        /// <summary>
        /// Find a TreeViewItem that meets a given condition.
        /// </summary>
        /// <param name="treeView">The treeview.</param>
        /// <param name="condition">The lookup condition.</param>
        /// <returns>The container, or null if not found.</returns>
        public static TreeViewItem FindContainer(this TreeView treeView, Predicate<TreeViewItem> condition)
        {
            return FindContainer(treeView.ItemContainerGenerator, treeView.Items, condition);
        }
        /// <summary>
        /// Depth-first: an item is tested before its children and before later siblings.
        /// </summary>
        private static TreeViewItem FindContainer(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, Predicate<TreeViewItem> condition)
        {
            foreach (var item in itemCollection)
            {
                TreeViewItem root = (TreeViewItem)parentItemContainerGenerator.ContainerFromItem(item);
                // An item with no generated container ends the whole search with null, remaining
                // siblings included.
                if (root == null) return null;

                if (condition(root)) return root;

                // check the root's subnodes
                var visualFind = FindContainer(root.ItemContainerGenerator, root.Items, condition);
                if (visualFind != null) return visualFind;
            }

            return null;
        }

        /// <summary>
        /// Returns the TreeViewItem container corresponding to the given item.
        /// </summary>
        /// <param name="treeView">The treeview.</param>
        /// <param name="item">The item (not its Header).</param>
        /// <returns>The container, or null if not found.</returns>
        public static TreeViewItem ContainerFromItem(this TreeView treeView, object item)
        {
            // First attempt: Check if the item is part of the root nodes.
            TreeViewItem Root = (TreeViewItem)treeView.ItemContainerGenerator.ContainerFromItem(item);
            // Root-level items are resolved by the tree's own generator without walking.
            if (Root != null) return Root;

            // Second attempt: Check if the item is part of the child nodes.
            return ContainerFromItem(treeView.ItemContainerGenerator, treeView.Items, item);
        }
        private static TreeViewItem ContainerFromItem(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, object item)
        {
            foreach (var crItem in itemCollection)
            {
                TreeViewItem root = (TreeViewItem)parentItemContainerGenerator.ContainerFromItem(crItem);
                if (root == null) return null;

                // Each child level is checked directly before descending further.
                TreeViewItem subresult = (TreeViewItem)root.ItemContainerGenerator.ContainerFromItem(item);
                if (subresult != null) return subresult;

                subresult = ContainerFromItem(root.ItemContainerGenerator, root.Items, item);
                if (subresult != null) return subresult;
            }

            return null;
        }

        /// <summary>
        /// Returns the object that owns the given container.
        /// </summary>
        /// <param name="treeView">The treeview.</param>
        /// <param name="container">The container.</param>
        /// <returns>The object, or null if not found.</returns>
        public static object ItemFromContainer(this TreeView treeView, TreeViewItem container)
        {
            // First attempt: Check if the container is one of the root nodes.
            object Root = treeView.ItemContainerGenerator.ItemFromContainer(container);
            // A container at the root level resolves here without walking.
            if (Root != null) return Root;

            // Second attempt: Check if the container is part of the child nodes.
            return ItemFromContainer(treeView.ItemContainerGenerator, treeView.Items, container);
        }
        private static object ItemFromContainer(ItemContainerGenerator parentItemContainerGenerator, ItemCollection itemCollection, TreeViewItem container)
        {
            foreach (var item in itemCollection)
            {
                TreeViewItem root = (TreeViewItem)parentItemContainerGenerator.ContainerFromItem(item);
                // As in FindContainer, a missing container stops the search.
                if (root == null) return null;

                object subresult = root.ItemContainerGenerator.ItemFromContainer(container);
                if (subresult != null) return subresult;

                subresult = ItemFromContainer(root.ItemContainerGenerator, root.Items, container);
                if (subresult != null) return subresult;
            }

            return null;
        }
    }
}
