/*
 * Declares hooks for nodes told when they are added to or removed from a patch canvas, and for
 * providers that give a label and format a function name into a list of strings.
 */
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Documents;
using System.Windows.Media.Animation;

using System.Windows.Interop;

using System.Windows.Browser;
using System.Windows.Resources;

using System.Xml.Serialization;

namespace SLPatcher
{
    public interface SideEffectNode {
        void Added(PatchCanvas canvas);
        void Removed(PatchCanvas canvas);
    }

    public interface ReactiveGraphProvider {
        string Label();
        List<string> Format(string function);
    }
}
