/*
 * Provides the patch editing surface: nodes with input and output sockets, cables between them,
 * and a pan/zoom view built from a translate-then-scale TransformGroup on View. A left-button
 * press picks one gesture from the modifier keys and the hit elements, mouse moves update that
 * gesture, and button-up commits it: rubber-band selection, embedding a dragged node into an input
 * socket, or cutting cables along a line. Cables are drawn with a two-click protocol whose pending
 * state lives in static fields shared by every instance, and each socket keeps a list of (peer
 * socket, cable) pairs mirrored on both ends. A double-click serializes a node to tagged text for
 * the code editor and merges the edited result back into the same node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Text.RegularExpressions;

namespace SLPatcher
{
    public partial class PatchCanvas : UserControl
    {

        /// <summary>
        /// Wraps an existing element so it can be stored as a Tags value and sit in a token list;
        /// the edit callback swaps each holder found in a token list back for the element it wraps.
        /// </summary>
        class ElementHolder : FrameworkElement { public FrameworkElement ptr; }

        /// <summary>
        /// Static, so a cable started on one canvas is completed by a click on any socket; the
        /// source is non-null only between the first and second socket clicks.
        /// </summary>
        private static PatchSocket OngoingConnectionSource;
        private static PatchCable OngoingConnectionCable;
        /// <summary>
        /// Gesture modes are all cleared on button-down, at most one is set there, and all are
        /// cleared again on button-up.
        /// </summary>
        private bool Dragging;
        private bool Selecting;
        private bool CableCutting;
        private bool Panning;
        private bool Zooming;

        /// <summary>
        /// Start point in Overlay coordinates, used as the fixed corner of the rubber-band
        /// selection box.
        /// </summary>
        private Point DragStartOverlay = new Point(0, 0);
        /// <summary>
        /// Start point in pan/zoom coordinates for dragging and panning; for a zoom gesture it
        /// holds the View position instead, which becomes the point kept in place.
        /// </summary>
        private Point DragStart = new Point(0, 0);
        private Point PanStart = new Point(0, 0);
        /// <summary>
        /// Scale at the start of a zoom gesture, with X and Y holding ScaleX and ScaleY rather than
        /// a position.
        /// </summary>
        private Point ZoomStart = new Point(0, 0);
        /// <summary>
        /// Root-relative start position; zoom is driven by movement measured from here, which the
        /// canvas transform does not alter.
        /// </summary>
        private Point ZoomOrigin = new Point(0, 0);
        /// <summary>
        /// Pan is added before Zoom, so a View point p is drawn at (p + Pan) * Scale; SetZoomLevel
        /// relies on this order.
        /// </summary>
        private TransformGroup CanvasPanZoom = new TransformGroup();
        public ScaleTransform Zoom = new ScaleTransform();
        public TranslateTransform Pan = new TranslateTransform();

        public PatchCanvas()
        {
            InitializeComponent();
            // Scaling about the origin keeps the transform a plain (p + Pan) * Scale with no extra
            // centre offset.
            Zoom.CenterX = 0;
            Zoom.CenterY = 0;
            CanvasPanZoom.Children.Add(Pan);
            CanvasPanZoom.Children.Add(Zoom);
            View.RenderTransform = CanvasPanZoom;
        }

        /// <summary>
        /// Detaches every cable on the socket: each peer drops its entries pointing back here, the
        /// cable is removed from the socket's canvas when it has one, and both sides refresh their
        /// cable drawing.
        /// </summary>
        private static void RemoveCables(PatchSocket socket)
        {
            foreach (var pair in socket.Connections)
            {
                // Replaces the peer's list rather than editing it; the loop walks this socket's
                // list, which is only cleared after the loop.
                pair.Item1.Connections = pair.Item1.Connections.Where(p => p.Item1 != socket).ToList();
                if (socket.ParentCanvas != null) socket.ParentCanvas.Children.Remove(pair.Item2);
                pair.Item1.UpdateConnections();
            }
            // Cleared after the loop so the enumeration above never sees its own collection
            // change.
            socket.Connections.Clear();
            socket.UpdateConnections();
        }

            
        /// <summary>
        /// Arguments may come in either order; the method works out which socket is the input. Two
        /// sockets of the same type are ignored and nothing is connected.
        /// </summary>
        public static void Connect(PatchSocket OngoingConnectionSource, PatchSocket socket)
        {
            if (socket.Type != OngoingConnectionSource.Type)
            {
                PatchSocket input = null;
                PatchSocket output = null;

                if (socket.Type == PatchSocket.SocketType.Input)
                {
                    input = socket;
                    output = OngoingConnectionSource;
                }
                else
                {
                    input = OngoingConnectionSource;
                    output = socket;
                }

                // An input keeps at most one cable, so its old cables are dropped first; outputs
                // are not cleared and can fan out to many inputs.
                RemoveCables(input);

                PatchCable cable = new PatchCable(input, output);
                input.Connections.Add(new Tuple<PatchSocket, PatchCable>(output, cable));
                output.Connections.Add(new Tuple<PatchSocket, PatchCable>(input, cable));
                // The cable is added to the second socket's canvas, and both endpoints record the
                // same cable object so either side can remove it later.
                socket.ParentCanvas.Children.Add(cable);
                input.UpdateConnections(true);
                output.UpdateConnections(true);
            }
        }

        /// <summary>
        /// First click on a socket starts a pending cable; the next socket click completes it
        /// through Connect and discards the preview, whether or not Connect made a real cable.
        /// </summary>
        public static void Socket_Click(object sender, MouseButtonEventArgs evt)
        {
            PatchSocket s = sender as PatchSocket;
            Canvas canvas = s.ParentCanvas;

            // Clicking the same socket twice ends here too: equal types make Connect a no-op, so
            // only the preview is removed.
            if (OngoingConnectionSource != null)
            {
                Connect(OngoingConnectionSource, s);
                canvas.Children.Remove(OngoingConnectionCable);
                OngoingConnectionCable = null;
                OngoingConnectionSource = null;
            }
            else
            {
                // The preview cable has its free end null; PatchCanvas_MouseMove moves that end
                // with the mouse, the output end when the source is an input and vice versa.
                OngoingConnectionSource = s;
                if (s.Type == PatchSocket.SocketType.Input)
                {
                    OngoingConnectionCable = new PatchCable(s, null);
                }
                else
                {

                    OngoingConnectionCable = new PatchCable(null, s);
                }
                // The preview is disabled so it is not treated as a working cable while it follows
                // the pointer.
                OngoingConnectionCable.IsEnabled = false;
                canvas.Children.Add(OngoingConnectionCable);
            }
            // Marking the click handled keeps it from bubbling to parent handlers that only react
            // to unhandled presses.
            evt.Handled = true;
        }


        /// <summary>
        /// Return the mouse position (in pan/zoom coordinates)
        /// </summary>
        private Point GetMouse(MouseEventArgs evt)
        {
            // View-relative position passed through the pan and zoom transform.
            return GetCanvasCoords(evt.GetPosition(View));
        }

        /// <summary>
        /// Applies translate then scale to the point; for example, with Pan (10, 0) and zoom 2, the
        /// point (5, 5) becomes (30, 10).
        /// </summary>
        public Point GetCanvasCoords(Point pt)
        {
            return CanvasPanZoom.Transform(pt);
        }

        /// <summary>
        /// Serializes a node tree to editable text and records each socket or other SLPatcher
        /// element as a uniquely named entry in Tags, written in the text as {name}. Serializing
        /// destructively clears every ExpressionNode's token list, which unparents the recorded
        /// elements so they can be reinserted after the edit. Objects matching no branch add
        /// nothing.
        /// </summary>
        private string NodeToString(object obj, Dictionary<string, object> Tags)
        {
            StringBuilder sb = new StringBuilder();
            if (obj is DetachableExpr)
            {
                DetachableExpr elt = obj as DetachableExpr;

                // A detachable expression is written in braces, with its held children joined
                // without separators.
                sb.Append("{");
                foreach (UIElement child in elt.ExprHolder.Children)
                {
                    sb.Append(NodeToString(child, Tags));
                }
                sb.Append("}");
            }
            else if (obj is Expr)
            {
                sb.Append((obj as Expr).Text);
            }
            else if (obj is PatchNode)
            {
                return NodeToString((obj as PatchNode).RootNode, Tags);
            }
            else if (obj is ExpressionNode)
            {
                ExpressionNode elt = obj as ExpressionNode;
                // Exactly three tokens with a TupleNode in the middle is a bracketed tuple or
                // list; an opening "(" gives @Tuple(...), and any other opening token gives
                // @List(...).
                if (elt.Tokens.Children.Count == 3 && elt.Tokens.Children[1] is TupleNode)
                {
                    if ((elt.Tokens.Children[0] as Expr).Text == "(")
                        sb.Append("@Tuple(");
                    else
                        sb.Append("@List(");
                    sb.Append(NodeToString(elt.Tokens.Children[1], Tags));
                    sb.Append(")");
                }
                else
                {
                    // General case: child texts joined by single spaces, for example tokens a, +,
                    // b give "a + b".
                    bool first = true;
                    foreach (UIElement child in elt.Tokens.Children)
                    {
                        if (first)
                            first = false;
                        else
                            sb.Append(" ");
                        sb.Append(NodeToString(child, Tags));
                    }
                }
                // Frees the token elements from this expression so the elements held in Tags can
                // be given a new parent later.
                elt.Tokens.Children.Clear();
            }
            else if (obj is PatchSocket)
            {
                // Socket names come from the label with a counter appended on clashes; a third
                // socket labelled "x" is tried as x, x1, x2 and ends up as {x2}.
                PatchSocket elt = obj as PatchSocket;
                string tag = elt.Label;
                int nt = 1;
                while (Tags.ContainsKey(tag))
                {
                    tag = string.Format("{0}{1}", elt.Label, nt++);
                }
                Tags.Add(tag, new ElementHolder { ptr = obj as PatchSocket });
                sb.AppendFormat("{{{0}}}", tag);
            }
            else if (obj.GetType().Namespace == "SLPatcher") //ParserElement
            {
                // Any other element from this namespace is named by its type name, with the same
                // clash numbering as sockets; branches above take precedence over this one.
                string tag = obj.GetType().Name;
                int nt = 1;
                while (Tags.ContainsKey(tag))
                {
                    tag = string.Format("{0}{1}", obj.GetType().Name, nt++);
                }
                Tags.Add(tag, new ElementHolder { ptr = obj as FrameworkElement });
                sb.AppendFormat("{{{0}}}", tag);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wires the selected nodes: unconnected outputs are handled left to right, and each is
        /// joined to the nearest unconnected input lying strictly below it (greater Y). For
        /// example, an output at (0,0) with inputs at (3,4) and (10,1) picks (3,4), at distance 5
        /// against about 10.05. Inputs above or level with the output are never chosen.
        /// </summary>
        public void AutoPatch(HashSet<PatchNode> selected)
        {
            //for each unconnected output socket, order getting nearer unconnected input sockets
            List<PatchSocket> outputs = selected.SelectMany(node => node.VisualDescendants().OfType<PatchSocket>().Where(p => p.Type == PatchSocket.SocketType.Output && !p.Connections.Any())).OrderBy(p => p.CanvasPoint.X).ToList();
            foreach (PatchSocket output in outputs)
            {
                // Lazily re-evaluated for each output, so inputs wired by an earlier output
                // already have connections and drop out; each input gets at most one cable here.
                var acceptable = selected.SelectMany(node => node.VisualDescendants().OfType<PatchSocket>().Where(p => p.Type == PatchSocket.SocketType.Input && !p.Connections.Any())).Where(i => i.CanvasPoint.Y > output.CanvasPoint.Y);
                if (acceptable.Any())
                {
                    var dists = acceptable.OrderBy(i => { double dx = i.CanvasPoint.X - output.CanvasPoint.X; double dy = i.CanvasPoint.Y - output.CanvasPoint.Y; return Math.Sqrt(dx * dx + dy * dy); });
                    Connect(output, dists.First());
                }
            }
        }

        /// <summary>
        /// Starts a gesture: Alt+Shift zooms, Alt pans, Control or Windows cuts cables, a
        /// double-click on a node opens the code editor, and otherwise a press on a node selects
        /// and drags while a press on empty space starts rubber-band selection.
        /// </summary>
        private void PatchCanvas_LeftButton(object src, MouseButtonEventArgs e)
        {
            // A press on the canvas ends an open code edit unless a modal dialog is showing.
            if (MainPage.Singleton.IsModalDialog == false && MainPage.Singleton.CodeEntryCanvas.Visibility == Visibility.Visible)
                MainPage.Singleton.CodeEntry.EndEdit(null, e);

            //for some reason, need to refocus the keyboard input, otherwise cannot remain focused on child textbox
            if (!VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).Contains(FocusManager.GetFocusedElement() as UIElement))
                MainPage.Singleton.PatchCanvasKeyInput.Focus();


            // The box is shrunk so a previous rectangle is not reused before the first mouse move
            // redraws it.
            SelectionBox.Width = SelectionBox.Height = 0;
            // Any press on the canvas itself abandons a pending cable and removes its preview.
            if (OngoingConnectionCable != null)
            {
                OngoingConnectionSource.Connections.Remove(new Tuple<PatchSocket, PatchCable>(OngoingConnectionCable.OutputSocket, OngoingConnectionCable));
                OngoingConnectionSource = null;
                View.Children.Remove(OngoingConnectionCable);
                OngoingConnectionCable = null;
            }

            // Capturing the mouse keeps move and button-up events coming when the pointer leaves
            // the canvas mid-gesture.
            MouseCanvas.CaptureMouse();
            DragStart = GetMouse(e);
            DragStartOverlay = e.GetPosition(Overlay);
            Selecting = Zooming = Dragging = Panning = false;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                this.Cursor = Cursors.Hand;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    Zooming = true;
                    ZoomStart.X = Zoom.ScaleX;
                    ZoomStart.Y = Zoom.ScaleY;
                    PanStart.X = Pan.X;
                    PanStart.Y = Pan.Y;
                    ZoomOrigin = e.GetPosition(null);
                    // Zooming keeps this View point fixed on screen, so the pan/zoom value set
                    // above is replaced by the View position.
                    DragStart = e.GetPosition(View);
                    DragStartOverlay = e.GetPosition(Overlay);
                }
                else
                {
                    Panning = true;
                    PanStart.X = Pan.X;
                    PanStart.Y = Pan.Y;
                }
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Windows))
            {
                // The cutter line starts and ends at the press point; mouse moves extend its
                // second end.
                CableCutting = true;
                CableCutter.Visibility = Visibility.Visible;
                CableCutter.X1 = CableCutter.X2 = DragStart.X;
                CableCutter.Y1 = CableCutter.Y2 = DragStart.Y;
                e.Handled = true;
            }
            else
            {
                // Every PatchNode under the pointer, including nodes nested inside other nodes.
                List<PatchNode> hits = VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).OfType<PatchNode>().ToList();
                // A double-click on a node always ends the gesture here, whether or not the editor
                // opens, so it never starts a drag or selection.
                if (e.ClickCount == 2 && hits.Any())
                {
                    //ONLY edit the code if you don't have a ParserElement that has been hit as well.
                    if (VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).Where(ui => ui.GetType().Namespace == "SLPatcher").Count() == hits.Count() ||
                        VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).OfType<Expr>().Any())
                    {
                        // Tags maps each {name} in the text to the element it stands for; the
                        // parse reuses those elements, so sockets keep their cables.
                        Dictionary<string, object> Tags = new Dictionary<string, object>();
                        // Runs of whitespace collapse to one space, for example "a  \n b" becomes
                        // "a b".
                        string editString = Regex.Replace(NodeToString(hits.First(), Tags), @"\s+", " ");
                        
                        PatchNode oldNode = hits.First();
                        // The node's tokens are freed, so the node stays on the canvas as an empty
                        // shell whose contents the callback refills.
                        oldNode.RootNode.Tokens.Children.Clear(); //remove the child so that its parents are no longer bound

                        //Grab the absolute coordinates of the parent so that the EditCanvas can overlay properly
                        Point pt = oldNode.TransformToVisual(MainPage.Singleton.CodeEntryCanvas).Transform(new Point(0, 0));

                        // The callback receives the editor's result; it rebuilds inside the
                        // existing node rather than replacing it, so the node keeps its place,
                        // selection state and identity on the canvas.
                        MainPage.Singleton.CodeEntry.Setup(MainPage.Singleton, editString, pt.X, pt.Y, Tags, editString, (PatchNode node, double x, double y) =>
                        {
                            // With no node from the editor, the text captured when the edit
                            // started is parsed again with the same Tags, restoring the unedited
                            // contents.
                            if (node == null)
                            {
                                node = MainPage.Singleton.ParseFromExpression(editString, Tags);
                            }
                            // Tags now holds only what the edit dropped: the parse took out every
                            // element it reused.
                            foreach (var socket in Tags.Values.OfType<ElementHolder>().Select(h => h.ptr).OfType<PatchSocket>())
                            {
                                RemoveCables(socket);
                            }
                            // Swaps every ElementHolder in a token list back for the element it
                            // wraps.
                            foreach (var expr in node.VisualDescendants().OfType<ExpressionNode>())
                            {
                                for (int i = 0; i < expr.Tokens.Children.Count; ++i)
                                {
                                    var holder = expr.Tokens.Children[i] as ElementHolder;
                                    if (holder != null)
                                        expr.Tokens.Children[i] = holder.ptr;
                                }
                            }
                            //Reparent
                            List<UIElement> temp = node.RootNode.Tokens.Children.Cast<UIElement>().ToList();
                            // The children are copied to a list first, because each must be
                            // removed from the parsed node's root before it can be added to the
                            // old node's root.
                            node.RootNode.Tokens.Children.Clear();
                            foreach (UIElement elt in temp) {
                                oldNode.RootNode.Tokens.Children.Add(elt);
                            }

                            // Returning the old node lets the editor keep working with the node
                            // that is already on the canvas.
                            return oldNode;
                        });
                    }
                    e.Handled = true;
                    return;
                }

                // A press on an unselected node selects just the first hit, clearing the others
                // unless Shift is held; a press on an already selected node keeps the whole
                // selection and drags it.
                if (!MainPage.selection.Intersect(hits).Any()) //already have it selected, use Dragging (Selecting and Dragging are mutually exclusive)
                {
                    if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                        ClearSelection();

                    // The loop breaks after its first pass, so only the first hit is selected, and
                    // Dragging is set only when there was a hit.
                    foreach (PatchNode node in hits)
                    {
                        node.SetValue(PatchNode.SelectedProperty, true);
                        MainPage.selection.Add(node);
                        Dragging = true;
                        break;
                    }
                }
                else
                {
                    Dragging = true;
                }

                // No node under the pointer means rubber-band selection; with Shift, the current
                // selection is kept and the box adds to it.
                if (!Dragging)
                    Selecting = true;
                e.Handled = true;
            }
        }

        //Deselects everything
        private static void ClearSelection()
        {
            // Static because it touches only the shared selection and the selected state of its
            // nodes.
            foreach (var node in MainPage.selection)
            {
                node.SetValue(PatchNode.SelectedProperty, false);
            }
            MainPage.selection.Clear();
        }

        /// <summary>
        /// Remove a node from the canvas
        /// </summary>
        public void RemoveNode(PatchNode node)
        {
            Canvas parent = View;
            // Lazy query, so each loop below walks the node's current sockets again.
            var sockets = node.VisualDescendants().OfType<PatchSocket>();
            foreach (var socket in sockets)
            {
                socket.ClearConnectionListener();
                RemoveCables(socket);
            }
            // Canvas listeners are cleared only after every socket's cables are gone.
            foreach (var socket in sockets) {
                socket.ClearCanvasListener();
            }
            // Removal from View is queued on the dispatcher, so the node is still a child of View
            // while the side-effect handlers below run.
            Dispatcher.BeginInvoke(() => parent.Children.Remove(node));

            // Each side-effect element inside the node is told it has left this canvas.
            foreach (var eff in node.VisualDescendants().OfType<SideEffectNode>()) {
                eff.Removed(this);
            }
        }

        /// <summary>
        /// Insert an arbitrary node in the canvas (does NOT insert in an expression).
        /// </summary>
        public void InsertNode(PatchNode node)
        {
            // Adding is skipped when the node is already in View, so calling this again on a
            // placed node only re-registers its sockets; a node's inner content changes rely on
            // this.
            Canvas parent = View;
            if (!parent.Children.Contains(node)) //No need to repeat if has been called from Drop()
                parent.Children.Add(node);
            foreach (var socket in node.VisualDescendants().OfType<PatchSocket>())
            {
                socket.SetupCanvasListener(parent, node);
                // Unsubscribing first leaves exactly one click handler per socket even after
                // repeated inserts.
                socket.MouseLeftButtonDown -= Socket_Click;
                socket.MouseLeftButtonDown += Socket_Click;
            }
            foreach (var eff in node.VisualDescendants().OfType<SideEffectNode>())
            {
                eff.Added(this);
            }
        }

        /// <summary>
        /// Commits the gesture: a drag that ends on an input socket of a different node embeds the
        /// dragged node's expression in place of that socket, a selection box selects what it
        /// touches, and a cut line removes the cables it crosses. All modes are then cleared and
        /// the capture released.
        /// </summary>
        private void PatchCanvas_ButtonUp(object src, MouseButtonEventArgs e)
        {
            //even if you did not specifically drag, you may have dragged
            //because you click on a selected object and release it becomes only that one selected.
            /*
             * Right now, we decided that dragging an unselected node onto another node is the only way to
             * create composite nodes. Dragging a selected node (or the only selected node) forces movement instead.
             */
            if (Dragging)
            {
                // Input sockets and selected nodes under the release point; the socket must not
                // belong to the first selected node, so a node cannot be plugged into itself.
                var targets = VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).OfType<PatchSocket>().Where(s => s.Type == PatchSocket.SocketType.Input);
                var selection = VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).OfType<PatchNode>().Intersect(MainPage.selection);
                // Embedding needs the target socket's parent to be a StackPanel, since the socket
                // is swapped out by rebuilding that panel's children.
                if (targets.Any() && selection.Any() && !targets.First().VisualAncestors().Contains(selection.First()))
                {
                    StackPanel targetparent = targets.First().Parent as StackPanel;
                    if (targetparent != null)
                    {
                        ExpressionNode expr = selection.First().RootNode;
                        // Snapshot with ToList because RemoveCables changes connection lists
                        // during the walk; outputs lose their cables here and inputs lose theirs
                        // in RemoveNode below.
                        foreach (var itrsock in (selection.First().VisualDescendants().OfType<PatchSocket>()).ToList())
                        {
                            if (itrsock.Type == PatchSocket.SocketType.Output)
                            {
                                RemoveCables(itrsock);
                            }
                            itrsock.ClearCanvasListener();
                        }
                        (expr.Parent as Border).Child = null; //separated from the overall node, for reuse
                        // Removes the now empty shell node; its removal from View is deferred by
                        // RemoveNode.
                        this.RemoveNode(selection.First());

                        //Add it properly in the expression
                        DetachableExpr detachMenu = new DetachableExpr(targets.First().Label, targets.First().OutOfOrder, expr) { Foreground = selection.First().Foreground };

                        // The host node is read before the socket is swapped out of the panel.
                        var oldNode = targets.First().CanvasNode;
                        List<UIElement> temp = new List<UIElement>();
                        // Copy, clear and re-add replaces the target socket in its original
                        // position; the socket's cables and listener go with it.
                        foreach (var child in targetparent.Children)
                        {
                            if (child == targets.First())
                            {
                                RemoveCables(targets.First());

                                targets.First().ClearCanvasListener();
                                temp.Add(detachMenu); //trick: add the code box in the child, rather than the expression itself
                            }
                            else
                                temp.Add(child);
                        }
                        targetparent.Children.Clear();
                        foreach (UIElement element in temp)
                        {
                            targetparent.Children.Add(element);
                        }

                        //add the new from the old code location to the canvas
                        InsertNode(oldNode);

                        // InsertNode on the host above re-registers its sockets, including those
                        // of the embedded expression; both the moved expression and the host's
                        // nearest expression then recompute their labels.
                        expr.ContentsChanged(); //fix top label for anything that changed BOTH sides
                        (targetparent.VisualAncestors().OfType<ExpressionNode>()).First().ContentsChanged();
                    }
                }
            }
            if (Selecting)
            {
                //Separately select each node in the box.
                var hits = VisualTreeHelper.FindElementsInHostCoordinates(SelectionBox.TransformToVisual(null).TransformBounds(new Rect(0, 0, SelectionBox.Width, SelectionBox.Height)), View).OfType<PatchNode>();
                // Every PatchNode whose bounds touch the box in root coordinates is added to the
                // selection.
                foreach (var node in hits)
                {
                    MainPage.selection.Add(node);
                    node.SetValue(PatchNode.SelectedProperty, true);
                }
            }
            else
            {
                // Undoes the half opacity applied to the selection while dragging.
                foreach (var node in MainPage.selection)

                {
                    node.Opacity = 1;
                }
            }
            if (CableCutting)
            {
                //Divide the line into segments to hit-test roughly every unit of length along it
                double cutDx = CableCutter.X2 - CableCutter.X1;
                double cutDy = CableCutter.Y2 - CableCutter.Y1;
                double cutLength = Math.Sqrt(cutDx * cutDx + cutDy * cutDy);
                // Steps are about one unit of line length apart, so a cable cannot slip between
                // samples. For a line from (0,0) to (3,4), length 5, it tests t = 0, 0.2 … 0.8;
                // the end point itself is not tested. A zero-length line gives an infinite step,
                // so only the start point is tested.
                for (double t = 0; t < 1; t += 1 / cutLength)
                {


                    double x = CableCutter.X1 + t * (CableCutter.X2 - CableCutter.X1);
                    double y = CableCutter.Y1 + t * (CableCutter.Y2 - CableCutter.Y1);

                    // The sample point is in the cutter line's own coordinates, so it is converted
                    // to root coordinates for the hit test.
                    var hits = VisualTreeHelper.FindElementsInHostCoordinates(CableCutter.TransformToVisual(null).Transform(new Point(x, y)), View).OfType<PatchCable>().ToList();
                    foreach (var cable in hits)
                    {

                        // Every socket anywhere under this canvas drops the cut cable from its
                        // list, so both endpoints forget it. A cable hit at several samples is
                        // simply filtered again and leaves the lists as they were.
                        foreach (var socket in this.VisualDescendants().OfType<PatchSocket>())
                        {
                            //drop the cut cable from every socket's connections
                            socket.Connections = socket.Connections.Where(con => (con.Item2 != cable)).ToList();
                            socket.UpdateConnections();
                        }
                        View.Children.Remove(cable);

                    }
                }
            }
            // Reset here too so an aborted gesture cannot leak a mode into the next press.
            Selecting = Dragging = Panning = Zooming = false;
            CableCutting = false;
            SelectionBox.Visibility = Visibility.Collapsed;

            CableCutter.Visibility = Visibility.Collapsed;

            // Ends the capture taken on button-down.
            MouseCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Updates the current gesture: moves the pending cable's free end, drags selected nodes
        /// while watching for a shaken embedded expression to pull out, redraws the selection box,
        /// or applies pan, zoom or the cutter line end.
        /// </summary>
        private void PatchCanvas_MouseMove(object src, MouseEventArgs e)
        {
            if (OngoingConnectionCable != null)
            {
                if (OngoingConnectionSource.Type == PatchSocket.SocketType.Input)
                {
                    OngoingConnectionCable.OutputConnection = e.GetPosition(View);
                }
                else
                {
                    OngoingConnectionCable.InputConnection = e.GetPosition(View);
                }
            }

            //Move selected items (resulting from a click-drag)
            if (Dragging)
            {
                // DragStart is updated on each move, so the offset is incremental and divided by
                // the zoom; at zoom 2, a 10 unit move shifts nodes by 5 in Canvas.Left and
                // Canvas.Top.
                Point now = GetMouse(e);
                Point diff = new Point((now.X - DragStart.X) / Zoom.ScaleX, (now.Y - DragStart.Y) / Zoom.ScaleY);
                DragStart = now;
                foreach (var node in MainPage.selection)
                {
                    node.Opacity = 0.5d; node.SetValue(Canvas.TopProperty, (double)node.GetValue(Canvas.TopProperty) + diff.Y); node.SetValue(Canvas.LeftProperty, (double)node.GetValue(Canvas.LeftProperty) + diff.X);
                }

                // Embedded expressions under the pointer while dragging may be shaken loose.
                var hits = VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), View).OfType<DetachableExpr>();

                foreach (var exprLabel in hits)
                {
                    if (exprLabel.shaking)
                    {
                        //The mouse has to actually move around.
                        //Shaking the label frees it, so track how far the mouse travelled.
                        Point nnow = e.GetPosition(null);

                        // Adds up the total path length the mouse has travelled since the shake
                        // started.
                        double moveX = nnow.X - exprLabel.PrevMouse.X;
                        double moveY = nnow.Y - exprLabel.PrevMouse.Y;
                        exprLabel.movementCounter += Math.Sqrt(moveX * moveX + moveY * moveY);
                        exprLabel.PrevMouse = nnow;

                        double dx = nnow.X - exprLabel.DragStart.X;
                        double dy = nnow.Y - exprLabel.DragStart.Y;

                        // A shake is detected when the straight-line distance from where the shake
                        // began is under a quarter of the path length travelled. For example, 40
                        // units of back-and-forth ending 8 units away gives 8 < 10, so the
                        // expression detaches, while a straight 40 unit move gives 40 ≥ 10 and
                        // does not.
                        if (Math.Sqrt(dx * dx + dy * dy) < 0.25 * exprLabel.movementCounter)
                        {
                            // The host is the nearest PatchNode ancestor; the label's offset
                            // within it fixes where the new node will appear.
                            StackPanel parent = exprLabel.Parent as StackPanel;
                            PatchNode node = parent.VisualAncestors().OfType<PatchNode>().First();

                            Point DisplacedPt = (exprLabel.TransformToVisual(node).Transform(new Point(0, 0)));

                            PatchSocket newSocket = null;

                            //Replace the standalone Expr with the PatchSocket it represents
                            var updatedKids = new List<UIElement>(parent.Children.Select(t =>
                            {
                                if (t == exprLabel)
                                {
                                    // The embedded expression is replaced by a fresh input socket
                                    // carrying the label and order it originally took over.
                                    newSocket = new PatchSocket { Label = exprLabel.BackSocketLabel, OutOfOrder = exprLabel.OutOfOrder, Type = PatchSocket.SocketType.Input };


                                    newSocket.LabelPad.SetValue(Canvas.TopProperty, -20d);

                                    return newSocket;

                                }
                                else
                                    return t;
                            }));

                            //now we actually remove the expression before putting it all back in.
                            foreach (var socket in exprLabel.VisualDescendants().OfType<PatchSocket>()) {
                                // Sockets inside the departing expression stop listening to the
                                // canvas before their panel is rebuilt.
                                socket.ClearCanvasListener();
                            }

                            // The projection above was already materialized into a list, so
                            // clearing the panel does not disturb it.
                            parent.Children.Clear();
                   
                            foreach (var k in updatedKids)
                            {
                                parent.Children.Add(k);
                            }
                            (parent.VisualAncestors().OfType<ExpressionNode>()).First().ContentsChanged();

                            //Then we put what was hit inside a new node
                            var newNode = new PatchNode { Foreground = exprLabel.Foreground };

                            // The freed expression gets a new node with a single output socket
                            // named "output".
                            var LoneOut = new PatchSocket { Label = "output", Type = PatchSocket.SocketType.Output };

                            newNode.OutputSockets.Children.Add(LoneOut);


                            // Host position plus the label's offset within the host, so the new
                            // node appears where the label was.
                            newNode.SetValue(Canvas.TopProperty, DisplacedPt.Y + (double)(node.GetValue(Canvas.TopProperty)));
                            newNode.SetValue(Canvas.LeftProperty, DisplacedPt.X + (double)node.GetValue(Canvas.LeftProperty));



                            //can just attach directly without having to remove this from the expression.
                            var expr = exprLabel.ExprHolder.Children.First() as ExpressionNode;

                            //Instead of tucking the expression into a node, directly tuck the node into the expression.
                            exprLabel.ExprHolder.Children.Clear();

                            // ExprHolder was cleared first because the expression must have no
                            // parent before it can become the frame's child.
                            newNode.NodeFrame.Child = newNode.RootNode = expr; //for tucking the expression _into_ the node
                            // The host is deselected and restored, and the new node is selected,
                            // so the ongoing drag now carries only the freed node.
                            node.Opacity = 1;
                            node.SetValue(PatchNode.SelectedProperty, false);
                            newNode.SetValue(PatchNode.SelectedProperty, true);
                            MainPage.selection.Remove(node);
                            MainPage.selection.Add(newNode);
                            // Adds the new node to View; the host is already in View, so its call
                            // only registers the new socket's listener and click handler.
                            this.InsertNode(newNode);
                            this.InsertNode(node);

                            //updates the exp display for the node
                            newNode.RootNode.ContentsChanged();
                            node.RootNode.ContentsChanged();

                        }
                    }
                }
            }
            else
            {
                if (Selecting)
                {
                    // The box spans from the press point to the pointer, and coordinates are
                    // swapped so width and height stay non-negative; from (100,50) to (40,80) this
                    // gives left 40, top 50, width 60, height 30.
                    Point now = DragStartOverlay;
                    Point pos = e.GetPosition(Overlay);
                    if (now.X > pos.X)
                    {
                        double tmp = now.X; now.X = pos.X; pos.X = tmp;
                    }
                    if (now.Y > pos.Y)
                    {
                        double tmp = now.Y; now.Y = pos.Y; pos.Y = tmp;
                    }
                    SelectionBox.SetValue(Canvas.LeftProperty, now.X);
                    SelectionBox.SetValue(Canvas.TopProperty, now.Y);
                    SelectionBox.Width = pos.X - now.X;
                    SelectionBox.Height = pos.Y - now.Y;
                    SelectionBox.Visibility = Visibility.Visible;
                }
                else
                {
                    if (Panning)
                    {
                        Point pt = GetMouse(e);
                        // Pan is measured from the gesture start values rather than step by step,
                        // divided by the zoom.
                        Pan.X = PanStart.X + (pt.X - DragStart.X) / Zoom.ScaleX;
                        Pan.Y = PanStart.Y + (pt.Y - DragStart.Y) / Zoom.ScaleY;
                    }
                    else
                    {
                        if (Zooming)
                        {
                            Point pt = e.GetPosition(null);
                            // Moving right or down zooms in and moving left or up zooms out,
                            // doubling per 100 units of combined X+Y movement; moving 50 right and
                            // 50 down gives factor 2.
                            double factor = Math.Pow(2, ((pt.X + pt.Y) - (ZoomOrigin.X + ZoomOrigin.Y)) / 100);
                            double startScaleX = ZoomStart.X; double startScaleY = ZoomStart.Y;
                            double newX = startScaleX * factor; //We want a uniform scale (no warping)
                            //let the factor inform us, cap the zoom out if it gets too small OR too large
                            if (newX < 0.25) { newX = 0.25; factor = newX / startScaleX; }
                            // Scale is clamped to 0.25–4 and the factor recomputed from the
                            // clamped value; starting at 3 with factor 2, newX 6 becomes 4 and the
                            // factor becomes 4/3.
                            if (newX > 4) { newX = 4; factor = newX / startScaleX; }
                            // Y uses the factor left after the X clamp and may clamp it again; the
                            // final factor drives the pan.
                            double newY = startScaleY * factor;
                            if (newY < 0.25) { newY = 0.25; factor = newY / startScaleY; }
                            if (newY > 4) { newY = 4; factor = newY / startScaleY; }
                            // Start scale, start pan and the start View point are passed so each
                            // move recomputes the view from the gesture start.
                            SetZoomLevel(newX, newY, factor, ZoomStart, PanStart, DragStart);
                        }
                        else
                        {
                            if (CableCutting)
                            {
                                // Only the cutter line's second end follows the mouse; the first
                                // end stays at the press point.
                                Point pt = GetMouse(e);
                                CableCutter.X2 = pt.X;
                                CableCutter.Y2 = pt.Y;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets a uniform zoom, keeping the given View point at the same screen position.
        /// </summary>
        public void SetZoomLevel(double zoom, Point KeepCentered)
        {
            // The factor is relative to the current ScaleX, so going from 1 to 2 gives factor 2,
            // and the current pan is the starting pan.
            SetZoomLevel(zoom, zoom, zoom / Zoom.ScaleX, new Point(Zoom.ScaleX, Zoom.ScaleY), new Point(Pan.X, Pan.Y), KeepCentered);
        }

        /// <summary>
        /// Sets pan and scale so the point KeepCentered stays fixed on screen.
        /// </summary>
        private void SetZoomLevel(double nsx, double nsy, double factor, Point InitialZoom, Point InitialPan, Point KeepCentered)
        {
            double initialPanX = InitialPan.X;
            double initialPanY = InitialPan.Y;
            double cx = KeepCentered.X;
            double cy = KeepCentered.Y;
            // Since a point p is drawn at (p + Pan) * Scale, choosing Pan = (c + Pan0) / factor −
            // c keeps c where it was when the scale grows by factor. For example, Pan0 = 0, c =
            // 100 and factor 2 give Pan = −50, and (100 − 50) × 2 = 100, the same as (100 + 0) ×
            // 1.
            double panEquationX = (cx + initialPanX) / factor - cx;
            double panEquationY = (cy + initialPanY) / factor - cy;
            Pan.X = panEquationX;
            Pan.Y = panEquationY;

            Zoom.ScaleX = nsx;
            Zoom.ScaleY = nsy;
        }
    }
}
