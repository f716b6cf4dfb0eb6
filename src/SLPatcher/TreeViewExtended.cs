using System;
using System.Windows;
using System.Windows.Controls;

namespace SLPatcher
{
    /// <summary>
    /// A TreeView that tells when it has prepared an item container, at any depth.
    /// </summary>
    public class TreeViewExtended : TreeView
    {
        public event EventHandler<ContainerPreparedEventArgs> ContainerPrepared;

        /// <summary>
        /// Joins a container, at any depth, to this tree and reports it.
        /// </summary>
        internal void Prepared(DependencyObject element, object item)
        {
            TreeViewItemExtended container = element as TreeViewItemExtended;
            if (container == null)
                return;
            container.Tree = this;
            if (ContainerPrepared != null)
                ContainerPrepared(this, new ContainerPreparedEventArgs(container, item));
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeViewItemExtended();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeViewItemExtended;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            Prepared(element, item);
        }
    }

    /// <summary>
    /// The item container of a TreeViewExtended; its own child containers report to the same
    /// tree.
    /// </summary>
    public class TreeViewItemExtended : TreeViewItem
    {
        internal TreeViewExtended Tree;

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeViewItemExtended();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeViewItemExtended;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (Tree != null)
                Tree.Prepared(element, item);
        }
    }
}
