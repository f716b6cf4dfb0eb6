/*
 * Patch node whose user expression names outputs that are bound to the value from its input.
 * Building from an output socket writes one assignment line into the shared state and records a
 * name for each output socket in KnownExpressions, so later requests reuse it. When the input
 * evaluates to "arg" and the argument tie is unclaimed or equal to this node's expression, the
 * outputs become function parameters and no assignment is written. UserExpr is saved as an
 * attribute before the base data.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Xml;

namespace SLPatcher
{
    public class TieNode : PatchNode, ExpressionBuilder
    {
        public string UserExpr = "";

        public override string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from = null)
        {
            // With no caller socket the raw user expression is returned.
            if (from == null)
                return UserExpr;

            PatchSocket fromSocket = from as PatchSocket;

            if (fromSocket == null)
                return "\"Can't evaluate utility nodes directly\"";

            // The first connection's first item is the cache key; a hit means this node has
            // already written its line.
            PatchSocket rootNode = fromSocket.Connections[0].Item1;

            // Already exists?
            if (state.KnownExpressions.ContainsKey(rootNode))
                return state.KnownExpressions[rootNode];

            string Program = UserExpr;

            int uid = state.GetUID();
            bool UseArgs = false;

            string exp = RootNode.BuildExpression(state, this);

            // Is this the tie node we're looking for?
            if (exp == "arg")
            {
                // The first tie node whose input is "arg" claims the argument list while it is
                // still "()".
                if (state.ArgumentTie == "()")
                    state.ArgumentTie = UserExpr;

                if (state.ArgumentTie == UserExpr)
                    UseArgs = true;
            }

            // Rewrite references
            foreach (PatchSocket socket in OutputSockets.Children.OfType<PatchSocket>().Where(s => s.Type == PatchSocket.SocketType.Output))
            {
                Regex labelRegex = new Regex(@"\b" + Regex.Escape(socket.Label) + @"\b");
                // With UID 5, label "x" becomes "tie5-x"; word-boundary matching leaves a name
                // like "xy" alone.
                string sockExpr = UseArgs ? socket.Label : String.Format("tie{0}-{1}", uid, socket.Label);

                Program = labelRegex.Replace(Program, (s) => { return sockExpr; });
                Program.Replace(socket.Label, sockExpr);

                state.KnownExpressions[socket] = sockExpr;
            }

            // For UserExpr "x, y" and input "f", this writes "tie5-x, tie5-y = f".
            if(!UseArgs)
                state.Program.AppendFormat("{0} = {1}\n", Program, exp);

            return state.KnownExpressions[rootNode];
        }
        public override void Serialize(PatchToXML xml)
        {
            xml.Writer.WriteAttributeString("UserExpr", UserExpr);
            base.Serialize(xml);
        }

        public override void Restore(XMLToPatch archive, XmlReader node)
        {
            UserExpr = node.GetAttribute("UserExpr");
            base.Restore(archive, node);
        }
    }
}
