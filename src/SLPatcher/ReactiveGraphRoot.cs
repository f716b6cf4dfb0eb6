/*
 * Turns the patch graph into one named function of generated script text and hands a call to it to
 * the provider. GenerateFunction lets each visualizer write into a shared build state, builds an
 * expression from every PatchSocket under SocketBorder, and resolves deferred pieces with
 * ProcessOutOfOrder. It then writes a header, the accumulated body and one assignment per
 * non-empty socket result into the caller's StringBuilder. GetReactiveExpression qualifies the
 * returned call with the namespace and passes it to GraphFormatter.Format. Serialize writes the
 * socket border's child, the provider and then each visualizer, and Restore reads them back in
 * that same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using System.Windows;
using System.Windows.Controls;

namespace SLPatcher
{
    public partial class ReactiveGraphRoot : UserControl, XmlSerializable, ExpressionBuilder
    {
        /// <summary>
        /// Maintains information about the final script output type and processes formatting,
        /// such as visualizer placement.
        /// </summary>
        public ReactiveGraphProvider GraphFormatter = null;

        /// <summary>
        /// Only loads the XAML, so GraphFormatter stays null until another constructor or Restore
        /// sets it; GenerateFunction calls its Label() when no function name is given.
        /// </summary>
        public ReactiveGraphRoot()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Create a graph root with the given formatter.
        /// </summary>
        /// <param name="typeTag">The tag for the provider type.</param>
        /// <param name="FormatterParams">Formatter class-specific parameters.</param>
        public ReactiveGraphRoot(string typeTag, params object[] FormatterParams)
            : this()
        {
            // The tag picks the provider type; only "@Plot" receives FormatterParams, and any
            // unknown tag throws, leaving no half-built root.
            switch (typeTag)
            {
                case "@Audio-Out":
                    GraphFormatter = new AudioGraphProvider();
                    break;
                case "@Console-Out":
                    GraphFormatter = new ConsoleOutProvider();
                    break;
                case "@Forms":
                    GraphFormatter = new UserFunctionProvider();
                    break;
                case "@Plot":
                    GraphFormatter = new CustomPlotProvider(FormatterParams);
                    break;
                default: throw new Exception("Not implemented");
            }
        }

        /// <summary>
        /// Create a graph root with the given formatter.
        /// </summary>
        public ReactiveGraphRoot(ReactiveGraphProvider formatter)
            : this()
        {
            GraphFormatter = formatter;
        }

        /// <summary>
        /// The root adds no expression text of its own here; its code is produced by
        /// GenerateFunction.
        /// </summary>
        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from)
        {
            return "";
        }

        protected string GenerateFunction(StringBuilder source, string Namespace, string functionName, List<Tuple<int, PatchNode>> DebugMap)
        {
            // Visualizers write into this state first, and the sockets then build against the same
            // state.
            ExpressionBuilderState program = new ExpressionBuilderState(Namespace, ExpressionBuildContext.Reactive);

            foreach (var node in Visualizers.Children.OfType<Visualizer>())
                node.Generate(program);
            // The list is filled right here, so every socket has built its expression before
            // ProcessOutOfOrder runs.
            var results = new List<string>(SocketBorder.VisualDescendants().OfType<PatchSocket>().Select(socket => socket.BuildExpression(program, null)));

            program.ProcessOutOfOrder();

            // With no name given, a label of "X" and a UID of 3 give "Patcher-Generated-X3".
            if (functionName == null)
                functionName = String.Format("Patcher-Generated-{0}{1}", GraphFormatter.Label(), program.GetUID());

            // ArgumentTie follows the name directly, so while it is still "()" the header reads
            // "name(){", and a tie node that claims arguments changes it.
            source.AppendFormat("{0}{1}{{\n", functionName, program.ArgumentTie);

            // The body's start offset within the whole source is kept so debug annotations point
            // into the full text, not into the program buffer alone.
            int StartsAt = source.Length;
            source.Append(program.Program.ToString());

            // Transcribe debug mapping
            if (DebugMap != null)
                DebugMap.AddRange(MainPage.AnnotateFunction(StartsAt, program));

            // Empty results are skipped; each other socket result becomes its own line assigning
            // to the function name.
            foreach (string expr in results)
                if (expr.Length > 0)
                    source.AppendFormat("{0} = {1} \n", functionName, expr);

            source.Append("}\n\n");

            // Returns only the call text; the definition itself has already been appended to
            // source.
            return String.Format("{0}()", functionName);
        }

        public List<string> GetReactiveExpression(string Namespace, StringBuilder source, string symbol = null,
            List<Tuple<int, PatchNode>> DebugMap = null)
        {
            // For namespace "ns" and function "f", the provider receives "ns:f()".
            return GraphFormatter.Format(Namespace + ":" + GenerateFunction(source, Namespace, symbol, DebugMap));
        }

        /// <summary>
        /// The write order here must match the read order in Restore.
        /// </summary>
        public void Serialize(PatchToXML archive)
        {
            archive.ProcessNode(SocketBorder.Child as XmlSerializable);

            archive.ProcessNode(GraphFormatter as XmlSerializable);

            foreach (UIElement visualElement in Visualizers.Children)
                archive.ProcessNode(visualElement as XmlSerializable);
        }

        public void Restore(XMLToPatch archive, XmlReader xml)
        {
            // Each Read steps to the next node before RestoreNode consumes it, so this relies on
            // the layout Serialize writes.
            xml.Read(); // socket borders

            SocketBorder.Child = archive.RestoreNode(xml) as UIElement;

            xml.Read(); // provider node

            GraphFormatter = (archive.RestoreNode(xml) as ReactiveGraphProvider);

            // A node that restores to something other than a provider is rejected here, before any
            // visualizer is read.
            if (GraphFormatter == null)
                throw new Exception("GraphFormatter is not a GraphFormatter");

            // Every remaining element is taken as a visualizer; non-element nodes such as end tags
            // are skipped.
            while (xml.Read())
            {
                if (xml.NodeType != XmlNodeType.Element)
                    continue;

                object node = archive.RestoreNode(xml);
                
                Visualizers.Children.Add(node as UIElement);
            }
        }

        /// <summary>
        /// Nothing needs linking once the archive has finished.
        /// </summary>
        public void RestoreComplete(XMLToPatch a)
        {
        }
    }
}
