/*
 * Contract for plotter nodes: build UI elements against a context, and clone.
 */
using System.Windows;

namespace Plotter
{
    public interface Node
    {
        UIElement[] Construct(Context c);
        Node        Clone();
    }
}
