/*
 * Implements a breakpoint-function editor control: the user places, drags, box-selects, deletes
 * and types coordinates for points on a canvas, and the control maps those canvas positions into a
 * user-editable Left/Right/Top/Bottom value range. Points live in an observable collection whose
 * change events redraw a polyline sorted by X. BuildExpression turns the points into a bracketed
 * list of pairs, either as a fixed literal or, in dynamic mode, wrapped in an OSC input whose
 * method name it assigns here. In that case SendValue pushes fresh values over the shared TCP link
 * while points are dragged. Serialize and Restore save and reload ranges, sizes, modes and points
 * as XML attributes and child elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text;
using System.Xml.Serialization;

namespace SLPatcher {
    public partial class GUIBpfEditor : UserControl, INotifyPropertyChanged, ExpressionBuilder, XmlSerializable, Resizable {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing store for BpList; point coordinates are canvas pixels, not values in the
        /// Left..Right / Top..Bottom range.
        /// </summary>
        private ObservableCollection<BpfEditorPoint> bpList;
        /// <summary>
        /// Assigning a new collection rewires every event subscription and redraws, so replacing
        /// the whole list (as delete and resize do) is the supported way to swap points.
        /// </summary>
        public ObservableCollection<BpfEditorPoint> BpList { 
            get { return bpList; }
            set {
                if (bpList == value) return;
                if (bpList != null) {
                    bpList.CollectionChanged -= UpdateCollection;
                }
                bpList = value;
                // Removing before adding keeps the handler attached exactly once, even if this
                // collection was already subscribed.
                bpList.CollectionChanged -= UpdateCollection;
                bpList.CollectionChanged += UpdateCollection;
                if (PropertyChanged != null) {
                    PropertyChanged(this, new PropertyChangedEventArgs("BpList"));
                }
                // Each point's property changes also trigger a redraw, so moving a point's X or Y
                // updates the polyline without touching the collection.
                foreach (var item in bpList) {
                    item.PropertyChanged -= UpdateCollectionItem;
                    item.PropertyChanged += UpdateCollectionItem;
                }
                UpdatePoints();
            }
        }

        /// <summary>
        /// Pushes the current points to the OSC method assigned by BuildExpression. It acts only in
        /// dyn mode, once a method name exists and a TCP link is open. Each point becomes a
        /// two-float array scaled into the user range. For example, with Left=0, Right=1 and grid
        /// width 200, a point at X=100 is sent as 0.5. A trailing null element ends the argument
        /// list.
        /// </summary>
        private void SendValue() {
            if (UpdateMode == UpdateType.dyn && OSCMethod != "" && MainPage.Singleton.tcp != null) {
                double xb = this.Left;
                double yb = this.Top;
                double ys = (this.Bottom - this.Top) / BpfRow.Height.Value;
                double xs = (this.Right - this.Left) / BpfColumn.Width.Value;
                
                if (ControlMode == ControllerType.bpf) {
                    // In bpf mode the points are sent sorted by canvas X, matching the drawn line.
                    MainPage.Singleton.tcp.SendOscMessage(OSCMethod, BpList.OrderBy((pt) => pt.X)
                                                                        .Select((pt) => new float[] { (float) (pt.X * xs + xb), (float) (pt.Y * ys + yb) })
                                                                        .Concat(new object[] { null })
                                                                        .ToArray());
                } else if (ControlMode == ControllerType.xy) {
                    // In xy mode the points are sent by Index, the order that RecomputeIndices
                    // last assigned.
                    MainPage.Singleton.tcp.SendOscMessage(OSCMethod, BpList.OrderBy((pt) => pt.Index)
                                                                .Select((pt) => new float[] { (float)(pt.X * xs + xb), (float)(pt.Y * ys + yb) })
                                                                .Concat(new object[] { null })
                                                                .ToArray());
                }
            }
        }

        /// <summary>
        /// Selects how points are ordered for output and whether the connecting line is shown.
        /// </summary>
        public enum ControllerType {
            bpf,
            xy,
            num // count indicator
        };

        /// <summary>
        /// dyn makes the built expression an OSC input that receives live updates; fix emits a
        /// literal list and is the only mode that allows adding or deleting points.
        /// </summary>
        public enum UpdateType {
            dyn,
            fix,
            num // count indicator
        };

        /// <summary>
        /// Starts as bpf, the first enum member, until changed by ModeButton or Restore.
        /// </summary>
        private ControllerType ControlMode;

        private UpdateType UpdateMode = UpdateType.fix;

        /// <summary>
        /// Scale factor for the point handles, default 1; saved and restored as the Handle
        /// attribute.
        /// </summary>
        public static readonly DependencyProperty HandleScaleProperty =
            DependencyProperty.Register("HandleScale", typeof(double), typeof(GUIBpfEditor), new PropertyMetadata((double)1));

        /// <summary>
        /// Empty until BuildExpression runs in dynamic mode, and SendValue does nothing while it is
        /// empty.
        /// </summary>
        public string OSCMethod = "";

        /// <summary>
        /// Emits the points as "[(x y)(x y)...]" with two decimals in invariant culture, mapped
        /// from canvas pixels into the user range. For example, with Top=0, Bottom=10 and grid
        /// height 100, a point at Y=50 becomes 5.00. In dyn mode outside an Evaluate build, this
        /// also assigns OSCMethod as a side effect.
        /// </summary>
        public string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from) {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("[");
            // Serialize the points in the proper format
            switch (ControlMode) {
                case ControllerType.bpf:
                    // The sort key includes (Right - Left), so when Right is below Left the order
                    // reverses, and the output stays ascending in the mapped x value.
                    foreach (var pt in BpList.OrderBy((pt) => pt.X * (Right - Left))) {
                        double x = pt.X * (Right - Left) / BpfColumn.Width.Value + Left;
                        double y = pt.Y * (Bottom - Top) / BpfRow.Height.Value + Top;
                        sb.AppendFormat(CultureInfo.InvariantCulture, "({0:0.00} {1:0.00})", x, y);
                    }
                    break;
                case ControllerType.xy:
                    // Index order, as SendValue sends the points in xy mode.
                    foreach (var pt in BpList.OrderBy((pt) => pt.Index)) {
                        double x = pt.X * (Right - Left) / BpfColumn.Width.Value + Left;
                        double y = pt.Y * (Bottom - Top) / BpfRow.Height.Value + Top;
                        sb.AppendFormat(CultureInfo.InvariantCulture, "({0:0.00} {1:0.00})", x, y);
                    }
                    break;
            }
            sb.AppendFormat("]");
            // Evaluate builds always get the literal list, so evaluating never assigns an OSC method.
            if (this.UpdateMode == UpdateType.fix || state.BuildContext == ExpressionBuildContext.Evaluate) {
                return sb.ToString();
            }
            // if this is dynamic, then we expect updates to the OSCMethod
            else {
                // Asks the build state for a unique name so each editor in the same namespace gets
                // a distinct OSC path.
                var uniqueName = state.GetUniqueName(typeof(GUIBpfEditor), "point-set");
                // Argument {1} (the namespace) comes before {0} (the unique name), giving
                // "/GUI/namespace/name".
                this.OSCMethod = string.Format("/GUI/{1}/{0}", uniqueName, state.Namespace);
                // Queued on the dispatcher so the current values are sent after building returns,
                // once the OSC input can receive them.
                MainPage.Singleton.Dispatcher.BeginInvoke(() => { this.SendValue(); });
                // The literal list is embedded as the second argument of the OSC input.
                return string.Format(":OSC:In(\"{0}\" '{1})", this.OSCMethod, sb.ToString());
            }
        }

        /// <summary>
        /// Keeps per-point PropertyChanged subscriptions in step with additions and removals, then
        /// redraws.
        /// </summary>
        private void UpdateCollection(object sender, NotifyCollectionChangedEventArgs args) {
            if (args.OldItems != null) {
                foreach (Object item in args.OldItems) {
                    (item as BpfEditorPoint).PropertyChanged -= UpdateCollectionItem;
                }
            }
            if (args.NewItems != null) {
                foreach (Object item in args.NewItems) {
                    (item as BpfEditorPoint).PropertyChanged += UpdateCollectionItem;
                }
            }
            // Runs for every collection change, including additions during Restore, so the line
            // always reflects the list.
            UpdatePoints();
        }

        private void UpdateCollectionItem(object sender, PropertyChangedEventArgs evt) {
            UpdatePoints();
        }

        /// <summary>
        /// Numbers points 0..n-1 in ascending X. OrderBy is stable, so points with equal X keep
        /// their list order. xy output uses these numbers, so this must run after any add, remove
        /// or load.
        /// </summary>
        private void RecomputeIndices() {
            int i = 0;
            foreach (var item in bpList.OrderBy((bpfPt) => bpfPt.X)) {
                item.Index = i++;
            }
        }

        /// <summary>
        /// Rebuilds the polyline from scratch in canvas coordinates, sorted by X so the line never
        /// doubles back.
        /// </summary>
        private void UpdatePoints() {
            BpfLine.Points.Clear();
            foreach (var bpfPt in bpList.OrderBy((bpfPt) => bpfPt.X)) {
                BpfLine.Points.Add(new Point(bpfPt.X, bpfPt.Y));
            }
        }

        /// <summary>
        /// Parses a range text box into one of the bound fields. An unparsable text turns the box
        /// red and writes 0, so the field always receives a value.
        /// </summary>
        private void CoordinateChanged(TextBox sender, out double write) {
            double val;
            if (Double.TryParse(sender.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out val)) {
                sender.Foreground = new SolidColorBrush(Color.FromArgb(168, 255, 255, 255));
                write = val;
                return;
            } else {
                sender.Foreground = new SolidColorBrush(Colors.Red);
                write = 0.0;
                return;
            } 
        }

        /// <summary>
        /// Wires every interactive behaviour. Several handlers share local variables captured by
        /// their lambdas, so resize state lives here rather than in fields.
        /// </summary>
        public GUIBpfEditor() {
            InitializeComponent();
            {
                // Goes through the setter so collection and redraw handlers are attached from the
                // start.
                BpList = new ObservableCollection<BpfEditorPoint>();
                CoordinatePromptBorder.LostFocus += (src, e) => {
                    CoordinatePromptBorder.Visibility = Visibility.Collapsed;
                };
                CoordinatePrompt.Tag = null;
                // Delete or Backspace removes the selected points, but only in fix mode; in dyn
                // mode the key is ignored.
                KeyInput.KeyDown += (src, e) => {
                    if (UpdateMode == UpdateType.fix && (e.Key == Key.Delete || e.Key == Key.Back)) {
                        // A new filtered collection replaces the old one, and the BpList setter
                        // resubscribes the remaining points.
                        BpList = new ObservableCollection<BpfEditorPoint>(
                                    BpList.Where((pt) => !pt.Selected)
                                    );
                        UpdatePoints();
                        RecomputeIndices(); // n^2, could sort points by which were selected (remain at end) and then shift n - m times
                    }
                };
                // Enter applies "x,y" typed in the prompt to the point stored in Tag. Anything
                // other than exactly two comma-separated fields changes nothing. Each field is
                // parsed on its own, so a bad y still applies a good x.
                CoordinatePrompt.KeyDown += (src, e) => {
                    if (e.Key == Key.Enter && CoordinatePrompt.Tag != null) {
                        var fields = CoordinatePrompt.Text.Split(',');
                        if (fields.Count() == 2) {
                            BpfEditorPoint pt = CoordinatePrompt.Tag as BpfEditorPoint;
                            double xval;
                            if (Double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out xval)) {
                                // Inverts the output mapping into canvas pixels. For example, with
                                // Left=0, Right=10 and canvas width 200, typing 5 gives X=100,
                                // which is then clamped to the canvas.
                                xval = (xval - this.Left) * ClickCanvas.ActualWidth / (this.Right - this.Left);
                                pt.X = xval;
                                if (pt.X < 0) {
                                    pt.X = 0;
                                }
                                if (pt.X > ClickCanvas.ActualWidth ) {
                                    pt.X = ClickCanvas.ActualWidth;
                                }
                            }
                            double yval;
                            // The y value is clamped before it is assigned, so the point receives
                            // only one Y change, unlike X above.
                            if (Double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out yval)) {
                                yval = (yval - this.Top) * ClickCanvas.ActualHeight / (this.Bottom - this.Top);
                                if (yval < 0) {
                                    yval = 0;
                                }
                                if (yval > ClickCanvas.ActualHeight) {
                                    yval = ClickCanvas.ActualHeight;
                                }
                                pt.Y = yval;
                            }
                        }
                        // Enter always closes the prompt and clears its target, even when parsing
                        // failed.
                        e.Handled = true;
                        CoordinatePromptBorder.Visibility = Visibility.Collapsed;
                        CoordinatePrompt.Tag = null;
                    }
                };

                // Resize state shared by the three ResizeHandle handlers below.
                ObservableCollection<BpfEditorPoint> BeforeResize = null;
                Boolean Resizing = false;
                Size OriginalSize = new Size(0, 0);
                Point ResizeStart = new Point(0, 0);
                // Snapshots the start position, grid size and current point list, and captures the
                // mouse so moves outside the handle still resize.
                ResizeHandle.MouseLeftButtonDown += (src, e) => {
                    ResizeStart = e.GetPosition(this);
                    // Later scaling starts from this snapshot, not the live list, so repeated move
                    // events do not compound the scale.
                    BeforeResize = this.BpList;
                    OriginalSize = new Size(this.BpfColumn.Width.Value, this.BpfRow.Height.Value);
                    Resizing = true;
                    (src as UIElement).CaptureMouse();
                    e.Handled = true;
                };
                ResizeHandle.MouseLeftButtonUp += (src, e) => {
                    Resizing = false;
                    BeforeResize = null;
                    (src as UIElement).ReleaseMouseCapture();
                    e.Handled = true;
                };
                // The new size is the original size plus the total drag offset, with a floor of 64
                // pixels on each axis.
                ResizeHandle.MouseMove += (src, e) => {
                    if (Resizing) {
                        Point ResizeEnd = e.GetPosition(this);
                        double w = OriginalSize.Width + ResizeEnd.X - ResizeStart.X;
                        double h = OriginalSize.Height + ResizeEnd.Y - ResizeStart.Y;
                        if (w < 64) {
                            w = 64;
                        }
                        if (h < 64) {
                            h = 64;
                        }
                        BpfRow.Height = new GridLength(h);
                        BpfColumn.Width = new GridLength(w);
                        // The scale is measured against the size at drag start. For example, a
                        // width of 200 dragged by +100 gives sx = 1.5, so a point at X=100 moves
                        // to 150.
                        double sx = w / OriginalSize.Width;
                        double sy = h / OriginalSize.Height;
                        // Builds fresh copies on every move and keeps selection and index, so the
                        // snapshot points are never altered.
                        this.BpList = new ObservableCollection<BpfEditorPoint>(BeforeResize.Select((pt) => {
                            return new BpfEditorPoint {
                                X = pt.X * sx,
                                Y = pt.Y * sy,
                                Selected = pt.Selected,
                                Index = pt.Index
                            };
                        }));
                    }
                };
                // Loads the initial text-box contents into the range fields before any TextChanged
                // occurs.
                CoordinateChanged(LeftCoord, out this.Left);
                CoordinateChanged(RightCoord, out this.Right);
                CoordinateChanged(TopCoord, out this.Top);
                CoordinateChanged(BottomCoord, out this.Bottom);
                // Keeps each range field in sync with its text box as the user types.
                LeftCoord.TextChanged += (src, e) => {
                    CoordinateChanged(src as TextBox, out Left);
                };
                RightCoord.TextChanged += (src, e) => {
                    CoordinateChanged(src as TextBox, out Right);
                };
                TopCoord.TextChanged += (src, e) => {
                    CoordinateChanged(src as TextBox, out Top);
                };
                BottomCoord.TextChanged += (src, e) => {
                    CoordinateChanged(src as TextBox, out Bottom);
                };
            }
        }
        /// <summary>
        /// Value range that the canvas edges map to: Left/Right at X=0 and full width, Top/Bottom
        /// at Y=0 and full height.
        /// </summary>
        private double Left;
        private double Top;
        private double Right;
        private double Bottom;
        private bool selecting;
        /// <summary>
        /// Raises PropertyChanged so bindings can follow whether a rubber-band selection is in
        /// progress.
        /// </summary>
        public bool Selecting {
            get { return selecting; }
            set {
                selecting = value;
                if (PropertyChanged != null) {
                    PropertyChanged(this, new PropertyChangedEventArgs("Selecting"));
                }
            }
        }

        private bool Dragging = false, MaybeSelect = false;
        /// <summary>
        /// Last mouse position on the canvas. Dragging moves it forward on each move, so drag
        /// deltas are incremental.
        /// </summary>
        private Point MouseStart = new Point();

        /// <summary>
        /// Decides what a left press does: toggle or keep the selection, delete a point, open the
        /// coordinate prompt, add a point, start dragging, or start a rubber-band box.
        /// </summary>
        private void BpfMouseLeftButtonDown(object sender, MouseButtonEventArgs args) {
            Selecting = Dragging = MaybeSelect = false;
            MouseStart = args.GetPosition(ClickCanvas);

            // Hit-tests the point handles (Borders whose Tag is a point) under the click; the
            // first hit is treated as the clicked point.
            IEnumerable<Border> clickable = VisualTreeHelper
                .FindElementsInHostCoordinates(args.GetPosition(null), BpfPointContainer)
                .OfType<Border>();

            CoordinatePromptBorder.Visibility = Visibility.Collapsed;
            CoordinatePrompt.Tag = null;
            // Without Ctrl the selection is cleared, unless the click lands on an already selected
            // point, so a group can be dragged together.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                if (!clickable.Any() || !BpList.Where((b) => b.Selected).Contains(clickable.First().Tag)) {
                    foreach (var pt in BpList) {
                        pt.Selected = false;
                    }
                }
            }
            // Focus moves to KeyInput so a following Delete or Backspace reaches the delete
            // handler.
            if (clickable.Any()) {
                KeyInput.Focus();
                BpfEditorPoint editorPt = clickable.First().Tag as BpfEditorPoint;
                if (editorPt != null) {
                    // Shift-click removes the point, but only in fix mode; indices are renumbered
                    // at once.
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && UpdateMode == UpdateType.fix) {
                        BpList.Remove(editorPt);
                        RecomputeIndices();
                        args.Handled = true;
                        return;
                    } else if (args.ClickCount > 1) {
                        // A double-click opens the prompt filled with the point's value in the
                        // user range, using the same mapping as BuildExpression but with the
                        // canvas's actual size.
                        CoordinatePrompt.Text = String.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00}",
                            editorPt.X * (this.Right - this.Left) / ClickCanvas.ActualWidth + this.Left,
                            editorPt.Y * (this.Bottom - this.Top) / ClickCanvas.ActualHeight + this.Top
                        );
                        // might want to adjust the popup if it's going to be clipped in either dimension
                        Canvas.SetTop(CoordinatePromptBorder, editorPt.Y + 12);
                        Canvas.SetLeft(CoordinatePromptBorder, editorPt.X);
                        CoordinatePromptBorder.Visibility = Visibility.Visible;
                        CoordinatePrompt.Tag = editorPt;
                        CoordinatePrompt.Focus();
                        CoordinatePrompt.SelectAll();
                        args.Handled = true;
                        return;
                    }

                    // A plain click selects the point and starts a drag, which BpfMouseMove
                    // carries out.
                    editorPt.Selected = true;
                    Dragging = true;
                }
            } else if (UpdateMode == UpdateType.fix && args.ClickCount > 1) {
                // A double-click on empty canvas in fix mode adds a selected point there and lets
                // it be dragged right away. In dyn mode the same click starts a box selection
                // instead.
                Point newPoint = args.GetPosition(ClickCanvas);
                BpList.Add(new BpfEditorPoint() {
                    X = newPoint.X,
                    Y = newPoint.Y,
                    Selected = true
                });
                Dragging = true;
                RecomputeIndices();
            } else {
                // Starts the rubber band as a 1x1 box at the press point; BpfMouseMove grows it.
                Canvas.SetLeft(SelectionBox, MouseStart.X);
                Canvas.SetTop(SelectionBox, MouseStart.Y);
                SelectionBox.Width = 1;
                SelectionBox.Height = 1;
                Selecting = true;
            }

            // Capturing keeps move and up events arriving while the pointer is outside the canvas.
            if (Dragging || Selecting) {
                args.Handled = true;
                (sender as UIElement).CaptureMouse();
            }
        }
        /// <summary>
        /// Ends a drag or box selection. A box adds every point inside it to the selection and
        /// never deselects any point.
        /// </summary>
        private void BpfMouseLeftButtonUp(object sender, MouseButtonEventArgs args) {
            (sender as UIElement).ReleaseMouseCapture();
            if (Selecting) {
                // Each point is converted into the selection box's own coordinates, so the test
                // rectangle starts at the origin.
                Rect bounds = new Rect(0, 0, SelectionBox.Width, SelectionBox.Height);
                foreach (var p in BpList.Where((pt) => {
                    return bounds.Contains(
                            this.ClickCanvas.TransformToVisual(this.SelectionBox).Transform(new Point(pt.X, pt.Y))
                        );
                })) {
                    p.Selected = true;
                }
                KeyInput.Focus();
                
            }
            Dragging = Selecting = false;
            args.Handled = true;
        }

        /// <summary>
        /// Writes ranges, sizes, modes and handle scale as attributes, then one Point element per
        /// point with canvas-pixel coordinates. Index is not saved; Restore recomputes it.
        /// </summary>
        public void Serialize(PatchToXML archive) {
            archive.Writer.WriteAttributeString("Left", Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            archive.Writer.WriteAttributeString("Top", Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            archive.Writer.WriteAttributeString("Right", Right.ToString(System.Globalization.CultureInfo.InvariantCulture));
            archive.Writer.WriteAttributeString("Bottom", Bottom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The "r" format writes the sizes so they parse back to the same double.
            archive.Writer.WriteAttributeString("Width", BpfColumn.Width.Value.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
            archive.Writer.WriteAttributeString("Height", BpfRow.Height.Value.ToString("r", System.Globalization.CultureInfo.InvariantCulture));
            archive.Writer.WriteAttributeString("Update", this.UpdateMode.ToString());
            archive.Writer.WriteAttributeString("Controller", this.ControlMode.ToString());
            archive.Writer.WriteAttributeString("Handle", ((double)GetValue(HandleScaleProperty)).ToString("r", System.Globalization.CultureInfo.InvariantCulture));
            
            foreach (var bp in BpList) {
                archive.Writer.WriteStartElement("Point");
                archive.Writer.WriteAttributeString("X", bp.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                archive.Writer.WriteAttributeString("Y", bp.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                archive.Writer.WriteAttributeString("Selected", bp.Selected.ToString());
                archive.Writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Nothing has to happen once the whole patch is loaded.
        /// </summary>
        public void RestoreComplete(XMLToPatch x) { }

        /// <summary>
        /// Reads back what Serialize wrote. Missing or unparsable modes and sizes leave the current
        /// values. A present Handle or Point attribute that fails to parse throws.
        /// </summary>
        public void Restore(XMLToPatch archive, System.Xml.XmlReader xml) {
            // Setting Text can fire the TextChanged handlers; the fields are read again explicitly
            // at the end anyway.
            LeftCoord.Text = xml.GetAttribute("Left");
            RightCoord.Text = xml.GetAttribute("Right");
            TopCoord.Text = xml.GetAttribute("Top");
            BottomCoord.Text = xml.GetAttribute("Bottom");
            UpdateType update;
            // Matching is case-sensitive, as Serialize writes the exact enum names.
            if (Enum.TryParse<UpdateType>(xml.GetAttribute("Update"), false, out update)) {
                this.UpdateMode = update;
            }
            ControllerType controller;
            if (Enum.TryParse<ControllerType>(xml.GetAttribute("Controller"), false, out controller)) {
                this.ControlMode = controller;
            }
            UpdateModeDisplay();
            UpdateUpdateDisplay();
            
            string ScaleString = xml.GetAttribute("Handle");
            if (ScaleString != null) {
                SetValue(HandleScaleProperty, double.Parse(ScaleString, NumberStyles.Float, CultureInfo.InvariantCulture));
            }

            double dim;
            if (Double.TryParse(xml.GetAttribute("Width"), NumberStyles.Float, CultureInfo.InvariantCulture, out dim)) {
                BpfColumn.Width = new GridLength(dim);
            }
            if (Double.TryParse(xml.GetAttribute("Height"), NumberStyles.Float, CultureInfo.InvariantCulture, out dim)) {
                BpfRow.Height = new GridLength(dim);
            }
            // Every element read from here on is taken as a Point and added to the existing list.
            // Each addition redraws through UpdateCollection.
            while (xml.Read()) {
                if (xml.NodeType == System.Xml.XmlNodeType.Element) {
                    BpList.Add(new BpfEditorPoint {
                        X = double.Parse(xml.GetAttribute("X"), CultureInfo.InvariantCulture),
                        Y = double.Parse(xml.GetAttribute("Y"), CultureInfo.InvariantCulture),
                        Selected = Boolean.Parse(xml.GetAttribute("Selected"))
                    });
                }
            }
            // Indices are not stored, so they are rebuilt from X order.
            RecomputeIndices();
            // Re-reading the boxes guarantees the range fields and text colours match the restored
            // text.
            CoordinateChanged(LeftCoord, out this.Left);
            CoordinateChanged(RightCoord, out this.Right);
            CoordinateChanged(TopCoord, out this.Top);
            CoordinateChanged(BottomCoord, out this.Bottom);
        }

        /// <summary>
        /// Resizable hooks that set the grid size directly; unlike the resize handle, they do not
        /// rescale the points.
        /// </summary>
        public double AdjustableWidth {
            get { return BpfColumn.Width.Value; }
            set { BpfColumn.Width = new GridLength(value); }
        }

        public double AdjustableHeight {
            get { return BpfRow.Height.Value; }
            set { BpfRow.Height = new GridLength(value); }
        }

        /// <summary>
        /// Every editor of this type returns the same key.
        /// </summary>
        public object ResizeGroupKey {
            get { return typeof(GUIBpfEditor); }
        }

        /// <summary>
        /// Grows the selection box, or moves all selected points by the mouse delta since the last
        /// event.
        /// </summary>
        private void BpfMouseMove(object sender, MouseEventArgs args) {
            if (Selecting) {
                // Rect built from two corners normalizes the box, so dragging up or left still
                // gives a positive width and height.
                Rect bounds = new Rect(MouseStart, args.GetPosition(ClickCanvas));
                
                Canvas.SetLeft(SelectionBox, bounds.X);
                Canvas.SetTop(SelectionBox, bounds.Y);
                SelectionBox.Width = bounds.Width;
                SelectionBox.Height = bounds.Height;
            } else if (Dragging) {
                // The pointer is clamped to the canvas first, so a pointer leaving the canvas does
                // not produce a large jump.
                Point MouseCurrent = args.GetPosition(ClickCanvas);
                // clamp 
                if (MouseCurrent.X < 0) {
                    MouseCurrent.X = 0;
                }
                if (MouseCurrent.Y < 0) {
                    MouseCurrent.Y = 0;
                }
                if (MouseCurrent.X > ClickCanvas.ActualWidth) {
                    MouseCurrent.X = ClickCanvas.ActualWidth;
                }
                if (MouseCurrent.Y > ClickCanvas.ActualHeight) {
                    MouseCurrent.Y = ClickCanvas.ActualHeight;
                }
                // For example, with MouseStart (50,50) and the pointer at (60,45), every selected
                // point moves by (+10, -5).
                double dx = MouseCurrent.X - MouseStart.X;
                double dy = MouseCurrent.Y - MouseStart.Y;
                foreach (var p in BpList.Where((p) => p.Selected)) {
                    p.X += dx;
                    p.Y += dy;
                    // Each point is clamped on its own, so a group pushed against an edge is
                    // squeezed together.
                    if (p.X < 0) {
                        p.X = 0;
                    }
                    if (p.Y < 0) {
                        p.Y = 0;
                    }
                    if (p.X > ClickCanvas.ActualWidth) {
                        p.X = ClickCanvas.ActualWidth;
                    }
                    if (p.Y > ClickCanvas.ActualHeight) {
                        p.Y = ClickCanvas.ActualHeight;
                    }
                }
                // Moving the reference forward makes the next delta relative to this event.
                MouseStart = MouseCurrent;
                // Streams live values while dragging; it only sends in dyn mode.
                SendValue();
            }
        }
        
        private void CoordinatePrompt_KeyDown(object sender, KeyEventArgs e) {
            // Enter is taken by the KeyDown handler that the constructor adds.
        }

        /// <summary>
        /// Clearing Tag makes a later Enter in the prompt do nothing.
        /// </summary>
        private void CoordinatePrompt_LostFocus(object sender, RoutedEventArgs e) {
            CoordinatePromptBorder.Visibility = Visibility.Collapsed;
            CoordinatePrompt.Tag = null;
        }

        /// <summary>
        /// Toggles the property menu and shows "-" while it is open, "+" while it is closed.
        /// </summary>
        private void Properties_ButtonClick(object sender, RoutedEventArgs e) {
            var button = sender as Button;
            if (PropertyMenu.Visibility == Visibility.Collapsed) {
                button.Content = "-";
                PropertyMenu.Visibility = Visibility.Visible;
            } else {
                button.Content = "+";
                PropertyMenu.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The button shows the enum name. The connecting line is shown only in bpf mode, since xy
        /// points are not ordered by X.
        /// </summary>
        private void UpdateModeDisplay() {
            this.ModeButton.Content = this.ControlMode.ToString();
            switch (this.ControlMode) {
                case ControllerType.bpf:
                    BpfLine.Visibility = Visibility.Visible;
                    break;
                default:
                    BpfLine.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void ModeButton_Click(object sender, RoutedEventArgs e) {
            // Cycles bpf, xy, bpf; the num member only marks the point to wrap around.
            this.ControlMode = (ControllerType)((int)this.ControlMode + 1);
            if (this.ControlMode == ControllerType.num) {
                this.ControlMode = ControllerType.bpf;
            }
            UpdateModeDisplay();
            
        }

        private void UpdateUpdateDisplay() {
            this.UpdateButton.Content = this.UpdateMode.ToString();
        }

        /// <summary>
        /// Cycles between dyn and fix through the num sentinel. The new mode takes effect for
        /// sending right away, and for the expression at the next build.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e) {
            this.UpdateMode = (UpdateType)((int)this.UpdateMode + 1);
            if (this.UpdateMode == UpdateType.num) {
                this.UpdateMode = UpdateType.dyn;
            }
            UpdateUpdateDisplay();
        }
    }
}
