/*
 * Tuple node whose input row grows on demand. Each input socket in Tokens reports connection
 * changes, and each change queues a scan. The scan removes every socket without connections and
 * appends one fresh, semi-transparent socket, so exactly one empty socket stays at the end.
 * Example: with [a connected, b empty], connecting b leaves [a, b, c]. If a is then disconnected,
 * a and c are removed and d is added, giving [b, d]. The template name gives the label of the
 * socket a rebuild starts from, and it is saved and restored with the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Resources;

using System.Xml;

namespace SLPatcher
{
    public class TupleNode : ExpressionNode
    {
        public string templateName = "elem";

        public TupleNode()
            : base()
        {
        }

        void SocketConnectionChangeListener(PatchSocket src, bool isConnect) {
            // Queues the scan on the dispatcher instead of running it inside the change
            // notification, so Tokens is rebuilt only after the notifying code has returned.
            Dispatcher.BeginInvoke(() => {
                ExtendingSocketScan(src);
            });
        }

        public PatchSocket AddExtendingInputSocket(string label) {
            // The enclosing PatchNode is actually one scope up
            PatchNode enclosing = this.VisualAncestors().OfType<PatchNode>().First();

            // The socket is created against the enclosing PatchNode, because that node owns the
            // connection logic, but it is shown in this node's Tokens panel.
            PatchSocket extra = MainPage.AddInputSocket(enclosing, label);

            Tokens.Children.Add(extra);

            // Dimmed while it is the empty placeholder; the scan restores full opacity on the
            // socket whose connection changed.
            extra.Opacity = 0.25;

            extra.SetupCanvasListener((enclosing.Parent as Canvas), enclosing);

            // Removing the handler before adding it keeps the click handler from being attached
            // twice.
            extra.MouseLeftButtonDown -= PatchCanvas.Socket_Click;
            extra.MouseLeftButtonDown += PatchCanvas.Socket_Click;

            extra.ConnectionChange += SocketConnectionChangeListener;
            return extra;
        }

        /** Removes stale infinite sockets and ensures there's one infinite socket left, should
         * only be invoked on a socket if it had at least one connection before. */
        public void ExtendingSocketScan(PatchSocket src) {
            // Does nothing while the node is detached from the tree.
            if (this.Parent == null)
                return;
                
            src.Opacity = 1;
            // At any time, there's at most one empty socket,
            // so any extra empty socket is stale

            foreach (PatchSocket child in new List<PatchSocket>(Tokens.Children.OfType<PatchSocket>().Where(child => child.Connections.Count < 1))) {
                // The matches are copied into a list first because removing children while the
                // lazy query still reads Children would change the collection during enumeration.
                Tokens.Children.Remove(child);
                child.ClearCanvasListener();
            }
            
            // Re-setup the remaining listener
            foreach (PatchSocket child in Tokens.Children.OfType<PatchSocket>()) {
                // Removing before adding leaves exactly one of these listeners on each remaining
                // socket, however many scans have run.
                child.ConnectionChange -= SocketConnectionChangeListener;
                child.ConnectionChange += SocketConnectionChangeListener;
            }
            
            AddExtendingInputSocket(src.Label);
        }

        #region serialization

        public override void Serialize(PatchToXML archivist)
        {
            // Written before base.Serialize because XmlWriter accepts attributes only before any
            // child content is written.
            archivist.Writer.WriteAttributeString("template", templateName);
            base.Serialize(archivist);
        }

        public override void Restore(XMLToPatch archive, XmlReader node)
        {
            string tName = node.GetAttribute("template");
            // When the attribute is absent, the default "elem" is kept.
            if (tName != null)
                templateName = tName;
            base.Restore(archive, node);
        }

        public override void RestoreComplete(XMLToPatch restorer)
        {
            // Sockets left without connections after loading are dropped; the scan below adds the
            // single empty socket back.
            foreach (PatchSocket disc in new List<PatchSocket>(Tokens.Children.OfType<PatchSocket>().Where(s => !s.Connections.Any())))
                Tokens.Children.Remove(disc);
            
            foreach (PatchSocket socket in Tokens.Children.OfType<PatchSocket>()) {
                socket.ConnectionChange += delegate(PatchSocket src, bool isConnect) {
                    Dispatcher.BeginInvoke(() => {
                        ExtendingSocketScan(socket);
                    });
                };
            }
            
            IEnumerable<PatchSocket> ps = Tokens.Children.OfType<PatchSocket>();
            // With no sockets left, a detached socket labelled with the template name serves as
            // the label source for the new socket.
            ExtendingSocketScan(ps.Any()? ps.First() : new PatchSocket() {Label = templateName});
        }

        public override void ContentsChanged() {
            // A detached socket supplies only the label, so the rebuild uses the template name.
            ExtendingSocketScan(new PatchSocket(){Label = templateName});
        }
        #endregion
    }
}
