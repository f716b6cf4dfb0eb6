/*
 * Declares a callback that receives entered code text together with a name-keyed table of known
 * nodes, and an event-argument type that pairs a prepared tree container with the item it holds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;

using System.Windows.Resources;
using System.Windows.Controls.Primitives;

namespace SLPatcher
{
    public interface CodeEntryClient {
        void CodeEntered(string entry, Dictionary<string, object> knownNodes);
    }

    public class ContainerPreparedEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are stored exactly as passed; neither is checked for null.
        /// </summary>
        public ContainerPreparedEventArgs(TreeViewItemExtended container, object item)
        {
            Container = container;
            Item      = item;
        }

        public TreeViewItemExtended Container { get; set; }
        public object               Item      { get; set; }
    }
}
