/*
 * Hosts a visual patch editor: workspace tabs each hold a PatchCanvas of PatchNodes, typed
 * expressions become nodes, and a TCP OSC link carries generated source and commands to a backend
 * and brings replies back. The constructor wires buttons, hotkeys, keyboard entry and connection
 * events, and ReceiveOsc routes incoming messages by address, pushing UI work onto the Dispatcher
 * because it runs off the UI thread. A build gathers source from ReactiveGraphRoot nodes, function
 * tabs (index 1 onward) first and then the main tab at index 0, into one library string sent
 * together with a build command. While doing so it fills GotoErrorMap with source offsets paired
 * with nodes, so GetErrorNode can map an error position back to a node. The static selection set
 * is the shared target of the cut, copy, paste, align, stack, justify and tuple commands, and
 * workspaces round-trip through XML with one Canvas element per tab.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;


using System.Net.Sockets;
using System.Windows.Media.Effects;
using System.Windows.Printing;

namespace SLPatcher
{
    public partial class MainPage : UserControl, CodeEntryClient
    {
        // this object is for non-portable implementations when only one root page can exist
        public static MainPage Singleton = null;

        // PatchNode registers the attached Selected property with MainPage as owner; this names it
        // on MainPage, so the binding path (local:MainPage.Selected) resolves before any node loads.
        public static readonly DependencyProperty SelectedProperty = PatchNode.SelectedProperty;

        /// <summary>
        /// Static, so every editing command acts on the same set; ClearSelection and Paste keep
        /// each node's Selected flag in step with membership.
        /// </summary>
        public static HashSet<PatchNode> selection = new HashSet<PatchNode>();

        /// <summary>
        /// Filled from an /audio_devices reply and reset to null when the connection is lost.
        /// </summary>
        public AudioDevices DeviceInfo = null;

        /// <summary>
        /// Read by the window Closing handler; while it is true, closing asks the user to confirm
        /// discarding changes.
        /// </summary>
        private bool dirty = true;

        /// <summary>
        /// Kept in CodeEntryCanvas coordinates by the MouseMove handler; the code entry popup opens
        /// 32 units up and left of this point.
        /// </summary>
        private Point MousePos;

        /// <summary>
        /// Applied to the tab control and every tab border when PatchCanvasKeyInput gains focus;
        /// LostFocusBorder is applied when it loses focus.
        /// </summary>
        private SolidColorBrush GotFocusBorder = new SolidColorBrush(Color.FromArgb(0xFF,0x80,0x80,0x80));
        private SolidColorBrush LostFocusBorder = new SolidColorBrush(Color.FromArgb(0xFF,36,36,36));

        /// <summary>
        /// Keyed by the exact modifier set and key; the value holds whether the action needs
        /// out-of-browser mode, plus the action. Dictionary.Add throws ArgumentException if the
        /// same combination is bound twice.
        /// </summary>
        private Dictionary<Tuple<ModifierKeys,Key>,Tuple<bool,Action>> GlobalHotkeys = new Dictionary<Tuple<ModifierKeys,Key>, Tuple<bool,Action>>();

        /// <summary>
        /// Matches a '$' followed by the shortest run of characters that is followed by ')', ']' or
        /// whitespace; "($a + $b)" yields "$a" and "$b". Because the lookahead needs one of those
        /// characters, a "$x" at the very end of the text does not match.
        /// </summary>
        public static Regex inputs = new Regex(@"\$.+?(?=[)\]\s])");

        /// <summary>
        /// Matches any of the listed keywords where a word boundary precedes it; there is no
        /// boundary after the alternation.
        /// </summary>
        public static Regex outOfOrderKeywords = new Regex(@"\b((z-1)|(rbuf)|(cbuf)|(rcbuf)|(rcsbuf))");

        /// <summary>
        /// A symbol starts with a letter and continues with letters, digits or any of - + ? ! . ;
        /// ParseSpecialPatchNode uses it to name a tie node's output sockets.
        /// </summary>
        public static Regex SymbolRegex = new Regex(@"(?<Symbol>[A-Za-z]+[A-Za-z0-9\-+?!.]*)");

        /// <summary>
        /// One or more symbols separated by optional whitespace; the pattern is not anchored, so
        /// IsMatch succeeds when any symbol appears anywhere in the text.
        /// </summary>
        public static Regex ArgListValidatorRegex = new Regex(@"([A-Za-z]+[A-Za-z0-9\-+?!.]*\s*){1,}");

        /// <summary>
        /// Returns true unconditionally; SaveWorkspaceAs only proceeds when it returns true.
        /// </summary>
        public bool IsValidVersion()
        {
            return true;
        }

        /// <summary>
        /// GotoErrorMap pairs start offsets in the generated source with nodes; the result is the
        /// node with the largest offset not exceeding pos. With entries (0,A), (40,B), (90,C) and
        /// pos 55, 90 is skipped and 40 matches, giving B. With no map, or pos before the first
        /// offset, the result is null.
        /// </summary>
        public PatchNode GetErrorNode(int pos)
        {
            if (GotoErrorMap != null)
            {
                foreach (var n in GotoErrorMap.OrderByDescending(tupl => tupl.Item1))
                {
                    if (n.Item1 <= pos)
                        return n.Item2;
                }
            }
            return null;
        }

        /// <summary>
        /// Selects the tab whose content is the node's PatchCanvas, then animates that canvas so
        /// the node's centre lands at the centre of the tab control. First throws if the node has
        /// no PatchCanvas ancestor.
        /// </summary>
        public void CenterOnNode(PatchNode node)
        {
            PatchCanvas cnv = node.VisualAncestors().OfType<PatchCanvas>().First();

            foreach (var tab in WorkspaceTabs.Items)
            {
                if ((tab as TabItem).Content as PatchCanvas == cnv)
                {
                    WorkspaceTabs.SelectedItem = tab;
                    // force this operation to happen on the next render pass
                    Dispatcher.BeginInvoke(() => 
                    {
                        // The tab control's centre is taken in page coordinates and then converted
                        // into the canvas's coordinate space, so it can be compared with the node
                        // centre computed on the next lines.
                        Point origin = WorkspaceTabs.TransformToVisual(this).Transform(new Point(WorkspaceTabs.ActualWidth / 2, WorkspaceTabs.ActualHeight / 2));
                        Point dest = this.TransformToVisual(cnv).Transform(origin);

                        Point offset = node.TransformToVisual(cnv).Transform(new Point(node.ActualWidth / 2, node.ActualHeight / 2));

                        // The gap between target and node centre is divided by the current scale
                        // before it is added to the pan; for example a gap of 200 at ScaleX 2
                        // moves Pan.X by 100.
                        double destX = cnv.Pan.X + (dest.X - offset.X) / cnv.Zoom.ScaleX;
                        double destY = cnv.Pan.Y + (dest.Y - offset.Y) / cnv.Zoom.ScaleY;

                        // The zoom animates from 97% of the current scale back to the current
                        // scale, so the view ends at its original zoom after a slight zoom-in.
                        double movedZoomX = cnv.Zoom.ScaleX * 0.97;
                        double movedZoomY = cnv.Zoom.ScaleY * 0.97;

                        Duration duration = new Duration(TimeSpan.FromMilliseconds(300));
                        DoubleAnimation animX = new DoubleAnimation
                        {
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                            Duration = duration,
                            From = cnv.Pan.X,
                            To = destX
                        };

                        DoubleAnimation animY = new DoubleAnimation
                        {
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                            Duration = duration,
                            From = cnv.Pan.Y,
                            To = destY
                        };

                        DoubleAnimation animZoomX = new DoubleAnimation
                        {
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                            Duration = duration,
                            From = movedZoomX,
                            To = cnv.Zoom.ScaleX
                        };

                        DoubleAnimation animZoomY = new DoubleAnimation
                        {
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                            Duration = duration,
                            From = movedZoomY,
                            To = cnv.Zoom.ScaleY
                        };

                        // All four animations share a single 300 ms storyboard with quadratic
                        // ease-out, so pan and zoom finish together.
                        Storyboard sb = new Storyboard { Duration = duration };
                        sb.Children.Add(animX);
                        sb.Children.Add(animY);
                        sb.Children.Add(animZoomX);
                        sb.Children.Add(animZoomY);

                        Storyboard.SetTarget(animX, cnv.Pan);
                        Storyboard.SetTarget(animY, cnv.Pan);
                        Storyboard.SetTarget(animZoomX, cnv.Zoom);
                        Storyboard.SetTarget(animZoomY, cnv.Zoom);

                        Storyboard.SetTargetProperty(animX, new PropertyPath(TranslateTransform.XProperty));
                        Storyboard.SetTargetProperty(animY, new PropertyPath(TranslateTransform.YProperty));
                        Storyboard.SetTargetProperty(animZoomX, new PropertyPath(ScaleTransform.ScaleXProperty));
                        Storyboard.SetTargetProperty(animZoomY, new PropertyPath(ScaleTransform.ScaleYProperty));

                        sb.Begin();
                    } );

                    // Stops at the first tab holding the canvas; if no tab holds it, nothing is
                    // selected or animated.
                    return;
                }
            }
        }

        /// <summary>
        /// Shifts each DebugSourceMap offset by offset and maps its element to the nearest
        /// PatchNode, itself or an ancestor, then sorts by offset so GetErrorNode can search the
        /// list. With offset 120, an entry (5, a socket inside node N) becomes (125, N). First
        /// throws if an element is not inside any PatchNode.
        /// </summary>
        public static List<Tuple<int, PatchNode>> AnnotateFunction(int offset, ExpressionBuilderState program)
        {
            return program.DebugSourceMap.Select(tple => Tuple.Create(tple.Item1 + offset, (tple.Item2 as UIElement).VisualSelfAndAncestors().OfType<PatchNode>().First())).OrderBy(tple => tple.Item1).ToList();
        }

        /// <summary>
        /// Returns whether the app runs out of browser. When it does not, the user is told why and
        /// installation is attempted, and false is returned so the caller skips its action; a
        /// failed Install call is reported instead of thrown.
        /// </summary>
        public bool RequestOOB()
        {
            bool running = Application.Current.IsRunningOutOfBrowser;

            if (!running)
            {
                MessageBox.Show("When running in browser, network connections and file system access are blocked for your safety. An installation dialog should pop up when you dismiss this notice. You can always manually install or uninstall the application by right-clicking on it.");

                try
                {
                    Application.Current.Install();
                }
                catch (Exception)
                {
                    MessageBox.Show("Couldn't automatically start the install dialog. Please right click to explicitly uninstall/install the application.");
                }
            }
            return running;
        }

        /// <summary>
        /// Keyed by OSC address. ReceiveOsc reads it off the UI thread, so each access takes a lock
        /// on the dictionary, and RebuildDSP clears it before generating code.
        /// </summary>
        private Dictionary<String, OscRecipient> OscSubscribers = new Dictionary<String, OscRecipient>();
        /// <summary>
        /// Completion strings parsed from the /library reply; UpdateCompletions appends them after
        /// the built-ins and workspace functions.
        /// </summary>
        private List<String> ServerDatabase = new List<string>();

        /// <summary>
        /// Filter string shared by the open, save and export dialogs; FilterIndex 1 selects its
        /// first pair.
        /// </summary>
        private string KronosFileFilters = "Kronos Workspaces (.kpw)|*.kpw|All Files (*.*)|*.*";

        /// <summary>
        /// Hooks the button's Click to the action, honouring RequiresOOB. Unless key is Key.None,
        /// it also builds a shortcut label into button.Tag and registers the combination in
        /// GlobalHotkeys. Key.None therefore gives a click-only command.
        /// </summary>
        public void BindHotkey(Button button, ModifierKeys mod, Key key, Action action, bool RequiresOOB = false)
        {
            button.Click += (src, e) =>
            {
                if (RequiresOOB && !RequestOOB())
                    return;
                else
                    action.Invoke();
            };

            if (key == Key.None)
                return;
            // HACK: hack out a path where the menu's prebuilt title strings don't have to care if it's a Mac or PC

            StringBuilder titleBuilder = new StringBuilder();
            // On Mac, Control is replaced by Windows before both the label and the registration,
            // so a Ctrl binding fires on Command there. The label is glyphs with no separators:
            // Control|Shift with S gives "⇧⌘S", with the font switched to Courier 11.
            if (Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                if (mod.HasFlag(ModifierKeys.Control))
                {
                    mod &= ~ModifierKeys.Control;
                    mod |= ModifierKeys.Windows;
                }
                if (mod.HasFlag(ModifierKeys.Control)) titleBuilder.Append("⌃");
                if (mod.HasFlag(ModifierKeys.Alt)) titleBuilder.Append("⌥");
                if (mod.HasFlag(ModifierKeys.Shift)) titleBuilder.Append("⇧");
                if (mod.HasFlag(ModifierKeys.Windows)) titleBuilder.Append("⌘");
                button.FontFamily = new FontFamily("Courier");
                button.FontSize = 11;
            }
            else
            {
                // Elsewhere the label is spelled out, so Control|Alt with O gives "Ctrl+Alt+O".
                if (mod.HasFlag(ModifierKeys.Windows)) titleBuilder.Append("Cmd+");
                if (mod.HasFlag(ModifierKeys.Control)) titleBuilder.Append("Ctrl+");
                if (mod.HasFlag(ModifierKeys.Alt)) titleBuilder.Append("Alt+");
                if (mod.HasFlag(ModifierKeys.Shift)) titleBuilder.Append("Shift+");
            }
            titleBuilder.Append(key.ToString());
            // The label is stored in Tag, leaving the button's Content as it was.
            button.Tag = titleBuilder.ToString();

            // Stored with the possibly remapped modifiers, because the KeyDown handler compares
            // them for equality with Keyboard.Modifiers.
            GlobalHotkeys.Add(Tuple.Create(mod, key), Tuple.Create(RequiresOOB, action));
        }

        /// <summary>
        /// Single backend connection, shared by all commands; the window Closing handler disposes
        /// it and sets it to null.
        /// </summary>
        public TcpOscClient tcp = new TcpOscClient();

        /// <summary>
        /// True while one of this page's ChildWindow dialogs is open.
        /// </summary>
        public bool IsModalDialog { get; private set; }

        /// <summary>
        /// The flag is set before Show and cleared by the dialog's Closed event, so it stays true
        /// for as long as the dialog is open.
        /// </summary>
        private void ShowModalDialog(ChildWindow dialog)
        {
            IsModalDialog = true;
            dialog.Closed += (src, e) => IsModalDialog = false;
            dialog.Show();
        }

        /// <summary>
        /// Puts a backslash before each listed character; backslash comes first in the list so that
        /// backslashes added for later characters are not escaped again. "A (1)" becomes "A \(1\)".
        /// Only the characters in the list are escaped.
        /// </summary>
        private static String EscapeAllRegex(String input)
        {
            String regexSpecials = @"\[^$.|?*+()";

            foreach (var o in regexSpecials)
            {
                input = input.Replace(o.ToString(), @"\" + o.ToString());
            }
            return input;
        }

        /// <summary>
        /// Set by a /set_namespace reply and embedded in the /library and /dsp addresses; it stays
        /// empty until that reply arrives.
        /// </summary>
        private String MyNamespace = "";
        /// <summary>
        /// Decodes the address, which advances ptr to the start of the payload, then handles
        /// /library, /set_namespace, /audio_devices and /error_xml here. Any other address goes to
        /// a subscriber or is echoed to the console.
        /// </summary>
        private void ReceiveOsc(byte[] messageBits)
        {
            int ptr = 0;
            String addr = OsDecoder.DecodeAddress(messageBits, ref ptr);

            if (addr == "/library")
            {
                object o = OsDecoder.DecodeBinary(messageBits, ptr);
                AsyncWriteConsole("[Updating function database]\n");
                // The payload must be a list of strings: item 0 is the base path prefixed to every
                // completion, and item 1 is the XML text of the function database.
                List<String> allInputs = new List<string>((o as IEnumerable<object>).Cast<String>());
                String basePath = allInputs[0];

                // ServerDatabase is appended to and never cleared, so a repeated /library message
                // accumulates duplicate completions. The list is read on the UI thread, so the
                // parsed entries are added there.
                List<String> parsed = new List<String>();
                // Parsing runs on the receiving thread into a local list; only the AddRange on the
                // next line moves to the UI thread.
                ParseXmlDatabase(XmlReader.Create(new StringReader(allInputs[1])), basePath, parsed);
                Dispatcher.BeginInvoke(() => ServerDatabase.AddRange(parsed));
                return;
            }
            else if (addr == "/set_namespace")
            {
                object o = OsDecoder.DecodeBinary(messageBits, ptr);
                // Non-string payloads are ignored and MyNamespace keeps its value.
                if (o is string)
                {
                    MyNamespace = o as String;
                    AsyncWriteConsole("[Using unique namespace " + MyNamespace + "]\n");
                }
                return;
            }
            else if (addr == "/audio_devices")
            {
                object o = OsDecoder.DecodeBinary(messageBits, ptr);
                // Deserialising and building the dialog both happen on the UI thread; any failure,
                // including a payload that is not XML, ends in a message box.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(AudioDevices));
                        DeviceInfo = serializer.Deserialize(XmlReader.Create(new StringReader(o as string))) as AudioDevices;

                        if (DeviceInfo != null)
                        {
                            AudioDeviceMenu hardwareSetup = new AudioDeviceMenu();
                            ChildWindow dialog = new ChildWindow { Title = "Audio Hardware Setup", Content = hardwareSetup, Style = Application.Current.Resources["GUIModalDialogStyle"] as Style, Width = 640, Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x20, 0x20, 0x20)) };

                            // Only devices with inputs are listed, those with the most inputs
                            // first; the output list below follows the same rule for outputs.
                            foreach (var dev in DeviceInfo.Where(dev => dev.Inputs > 0).OrderByDescending(dev => dev.Inputs))
                            {
                                hardwareSetup.InputDeviceList.Items.Add(dev);
                            }

                            foreach (var dev in DeviceInfo.Where(dev => dev.Outputs > 0).OrderByDescending(dev => dev.Outputs))
                            {
                                hardwareSetup.OutputDeviceList.Items.Add(dev);
                            }

                            // Preselects the device flagged as current; FirstOrDefault leaves the
                            // selection null when no device is flagged.
                            hardwareSetup.InputDeviceList.SelectedItem = DeviceInfo.Where(dev => dev.CurrentInput).FirstOrDefault();
                            hardwareSetup.OutputDeviceList.SelectedItem = DeviceInfo.Where(dev => dev.CurrentOutput).FirstOrDefault();

                            hardwareSetup.CancelButton.Click += (s, e) => dialog.Close();
                            hardwareSetup.OKButton.Click += (sobj, evt) =>
                            {
                                AudioDeviceInfo selectedInDevice = hardwareSetup.InputDeviceList.SelectedItem as AudioDeviceInfo;
                                // Device names are sent regex-escaped; with nothing selected the
                                // fixed string ".\\A" is sent instead. The output device below is
                                // handled the same way.
                                if (selectedInDevice != null) tcp.SendOscMessage("/audio_input_device", EscapeAllRegex(selectedInDevice.Name));
                                else tcp.SendOscMessage("/audio_input_device", ".\\A");

                                AudioDeviceInfo selectedOutDevice = hardwareSetup.OutputDeviceList.SelectedItem as AudioDeviceInfo;
                                if (selectedOutDevice != null) tcp.SendOscMessage("/audio_output_device", EscapeAllRegex(selectedOutDevice.Name));
                                else tcp.SendOscMessage("/audio_output_device", ".\\A");

                                // Both device messages are sent before the dialog closes, then
                                // /save_config_xml is sent with an empty string argument.
                                dialog.Close();
                                tcp.SendOscMessage("/save_config_xml", "");
                            };
                            ShowModalDialog(dialog);
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Bad audio device info", e.Message, MessageBoxButton.OK);
                    }
                });

                return;
            }
            else if (addr == "/error_xml")
            {
                object o = OsDecoder.DecodeBinary(messageBits, ptr);
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // SpecializationFailure is passed as an extra known type so the serializer
                        // can read it inside an ErrorReport.
                        XmlSerializer serializer = new XmlSerializer(typeof(ErrorReport), new Type[] { typeof(SpecializationFailure) });
                        ErrorNavigator.SetSpecializationError(serializer.Deserialize(XmlReader.Create(new StringReader(o as String))) as ErrorReport);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Malformed error report from the backend", e.Message, MessageBoxButton.OK);
                    }
                });

                return;
            }

            // Any address not handled above goes to a registered subscriber if there is one.
            // Otherwise the decoded payload is echoed to the console. Subscriber exceptions are
            // reported and not rethrown. The UI thread changes the subscribers, hence the lock.
            OscRecipient subscriber;
            lock (OscSubscribers) OscSubscribers.TryGetValue(addr, out subscriber);
            if (subscriber != null)
            {
                try
                {
                    subscriber.Receive(messageBits, ptr);
                }
                catch (Exception e)
                {
                    AsyncWriteConsole(String.Format("Error in OSC method {0}:{1}\n", addr, e.Message));
                }
            }
            else
            {
                object o = OsDecoder.DecodeBinary(messageBits, ptr);
                AsyncWriteConsole(String.Format("[{0}]:{1}\n", addr, ContentsToString(o)));
            }
        }

        /// <summary>
        /// The button text is expected to be a number followed by one character, such as "150%";
        /// dropping the last character and scaling by 0.01 gives 1.5. The zoom is centred on the
        /// page centre, converted into the canvas view's coordinates.
        /// </summary>
        private void Click_ZoomButton(object src, RoutedEventArgs args)
        {
            var button = src as Button;
            if (button != null)
            {
                String content = button.Content.ToString();
                double zoomLevel = double.Parse(content.Substring(0, content.Length - 1)) * 0.01;

                var cur = GetCurrentCanvas();

                cur.SetZoomLevel(zoomLevel, TransformToVisual(cur.View).Transform(new Point(ActualWidth / 2, ActualHeight / 2)));
            }
        }

        /// <summary>
        /// Splits console text on whitespace or commas, but only outside quotes and at parenthesis
        /// depth below 1. Quote characters stay in the token. Each token becomes an int, else a
        /// float, else a string, parsed with the invariant culture. `/foo 1 2.5 "a b" (x y)` gives
        /// "/foo", 1, 2.5f, "\"a b\"" and "(x y)".
        /// </summary>
        private List<object> GetTokens(String text)
        {
            // tokenize the values by whitespace
            String accum = "";
            List<String> tokens = new List<string>();

            int depth = 0;
            bool quote = false;
            foreach (var ch in text)
            {
                if (ch == '"' && !quote)
                {
                    quote = true;
                }
                else if (ch == '"')
                {
                    quote = false;
                }
                else if (!quote)
                {
                    if (ch == '(') depth++;
                    else if (ch == ')') depth--;

                    // A closing parenthesis returns depth to 0 before this test, but it is not a
                    // separator, so it stays in the token; a space inside "(x y)" is at depth 1
                    // and is kept.
                    if (depth < 1 && (Char.IsWhiteSpace(ch) || ch == ','))
                    {
                        if (accum.Length > 0)
                            tokens.Add(accum);
                        accum = "";
                        continue;
                    }
                }
                accum += ch;
            }

            // Empty input still produces one empty-string token, so callers can always read
            // element 0.
            if (accum.Length > 0 || tokens.Count < 1)
                tokens.Add(accum);

            return new List<object>(tokens.Select(txt => 
            {
                int intConvert;
                if (Int32.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out intConvert))
                    return intConvert as object;

                float floatConvert;
                if (float.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out floatConvert))
                    return floatConvert as object;

                return txt as object;
            }));
        }

        /// <summary>
        /// On Enter, the first token is sent as the OSC address and any remaining tokens as
        /// arguments; the prompt is cleared and the key is marked handled.
        /// </summary>
        private void ConsoleEnter(object src, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var values = GetTokens(ConsolePrompt.Text);

                ConsolePrompt.Text = "";

                if (values.Count > 1)
                {
                    tcp.SendOscMessage(values[0].ToString(), values.Skip(1).ToArray());
                }
                else
                {
                    tcp.SendOscMessage(values[0].ToString(), new object[0]);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// A one-shot handler: after the next layout it scrolls to the bottom and then removes
        /// itself, so later layouts do not pull the view down again.
        /// </summary>
        private void AutoScrollConsole(object src, EventArgs e)
        {
            ConsoleScroll.ScrollToVerticalOffset(ConsoleOut.ActualHeight);

            ConsoleOut.LayoutUpdated -= AutoScrollConsole;
        }

        /// <summary>
        /// Null text is ignored. The append runs on the UI thread, so this can be called from the
        /// network thread. If the view was at the bottom before the append, it follows the new
        /// text; if the user had scrolled up, the position is kept.
        /// </summary>
        private void AsyncWriteConsole(String arg)
        {
            if (arg != null)
                Dispatcher.BeginInvoke(() =>
                {
                    if (ConsoleScroll.VerticalOffset == ConsoleScroll.ScrollableHeight)
                        ConsoleOut.LayoutUpdated += AutoScrollConsole;

                    ConsoleOut.Text += arg;
                });
        }

        /// <summary>
        /// Every tab after the first is a function definition. Each ReactiveGraphRoot in it appends
        /// its source to the builder under the tab header as function name and adds its node
        /// positions to DebugMap.
        /// </summary>
        private void BuildCustomFunctions(StringBuilder source, List<Tuple<int, PatchNode>> DebugMap)
        {
            foreach (var tab in WorkspaceTabs.Items.OfType<TabItem>().Skip(1))
            {
                foreach (var reactive in VisualLinq.VisualDescendants(tab.Content as UIElement).OfType<ReactiveGraphRoot>())
                {
                    reactive.GetReactiveExpression(MyNamespace, source, tab.Header.ToString(), DebugMap);
                }
            }
        }

        /// <summary>
        /// Rebuilt by each build and each Enter evaluation; GetErrorNode returns null while it is
        /// still null.
        /// </summary>
        private List<Tuple<int, PatchNode>> GotoErrorMap = null;

        /// <summary>
        /// Dismisses old errors, clears OSC subscribers, then appends function-tab source before
        /// the main tab's ReactiveGraphRoot output, whose returned output names are collected in
        /// outputs. The full text is copied to the clipboard, and the library definition and build
        /// command go out in one call.
        /// </summary>
        private void RebuildDSP(string buildMethod)
        {
            ErrorNavigator.Dismiss();

            var toEval = VisualLinq.VisualDescendants(((WorkspaceTabs.Items[0] as TabItem).Content as PatchCanvas)).OfType<ReactiveGraphRoot>();
            StringBuilder total = new StringBuilder();
            List<String> outputs = new List<string>();
            GotoErrorMap = new List<Tuple<int, PatchNode>>();
            lock (OscSubscribers) OscSubscribers.Clear();

            BuildCustomFunctions(total, GotoErrorMap);

            foreach (ReactiveGraphRoot reactive in toEval)
            {
                outputs.AddRange(reactive.GetReactiveExpression(MyNamespace, total, null, GotoErrorMap));
            }

            Clipboard.SetText(total.ToString());

            // The library definition comes first in the batch, followed by the build command
            // carrying the outputs list.
            tcp.SendOscMessages(Tuple.Create<string, object[]>("/library/" + MyNamespace + "/set", new String[] { total.ToString() }),
                                Tuple.Create<string, object[]>(buildMethod, new[] { outputs }));
        }

        /// <summary>
        /// Sends the stop command for this client's namespace; ResumeDSP below sends the matching
        /// start command.
        /// </summary>
        private void StopDSP()
        {
            tcp.SendOscMessage("/dsp/" + MyNamespace + "/stop");
        }

        private void ResumeDSP()
        {
            tcp.SendOscMessage("/dsp/" + MyNamespace + "/start");
        }

        private void AddFunctionTab(string name, string arglist)
        {
            PatchCanvas newCanvas = new PatchCanvas();
            TabItem tab = new TabItem() { Header = name, Content = newCanvas, Style = Application.Current.Resources["CanvasTabItemStyle"] as Style, Tag = arglist };

            WorkspaceTabs.Items.Add(tab);

            // Keeps the new tab's border consistent with the unfocused style when the key input
            // does not hold focus.
            if (FocusManager.GetFocusedElement() != PatchCanvasKeyInput)
                tab.BorderBrush = LostFocusBorder;
                            
            WorkspaceTabs.SelectedItem = tab;

            PatchNode argumentTie = ParseFromExpression(string.Format("@Tie({0})", arglist), null);
            PatchNode forms = ParseFromExpression("@Forms", null);

            ExpressionNode tieFunc = new ExpressionNode();
            tieFunc.Tokens.Children.Add(new Expr { Text = "arg" });
            // The tie's first token is replaced by a detached "arg" expression; a tie whose only
            // Expr reads "arg" is what AddWorkspaceFunctionsToDatabase lists as a tab's signature.
            argumentTie.RootNode.Tokens.Children.Clear();
            argumentTie.RootNode.Tokens.Children.Add(new DetachableExpr("arg", attach: false, content: tieFunc));

            GetCurrentCanvas().InsertNode(argumentTie);
            GetCurrentCanvas().InsertNode(forms);

            // Positions are applied on a later dispatcher pass, after the insertions above: tie at
            // (100,100) and forms at (100,300).
            Dispatcher.BeginInvoke(() =>
            {
                argumentTie.SetValue(Canvas.LeftProperty, 100d);
                argumentTie.SetValue(Canvas.TopProperty, 100d);
                forms.SetValue(Canvas.LeftProperty, 100d);
                forms.SetValue(Canvas.TopProperty, 300d);
            });
        }

        /// <summary>
        /// Rebuilds the list in place: built-ins, with the function-tab variant on any tab after
        /// the first, sorted; then workspace functions and server entries appended unsorted after
        /// them.
        /// </summary>
        private void UpdateCompletions(List<String> completions)
        {
            completions.Clear();

            AddBuiltInsToDatabase(completions, (WorkspaceTabs.SelectedIndex > 0));

            completions.Sort();

            AddWorkspaceFunctionsToDatabase(completions);

            completions.AddRange(ServerDatabase);
        }

        public static void AddBuiltInsToDatabase(List<String> completions, bool function)
        {
            completions.Add("@Arg(argument-tuple)");
            completions.Add("@Comment");
            completions.Add("@Dial");
            completions.Add("@Tuple");
            completions.Add("@Tie(first rest)");
            completions.Add("@List");
            completions.Add("@Slider");
            completions.Add("@BPF");
            completions.Add("@File-Locator");
            completions.Add("($a + $b)");
            completions.Add("($a + $b + $c)");
            completions.Add("($a + $b + $c + $d)");
            completions.Add("($a * $b)");
            completions.Add("($a * $b * $c)");
            completions.Add("($a * $b * $c * $d)");
            completions.Add("($a - $b)");
            completions.Add("($a / $b)");

            completions.Add("x => ($unary-transformation)");
            completions.Add("(x y) => ($binary-transformation)");
            completions.Add("(x y z) => ($ternary-transformation)");
            completions.Add("($lambda-args) => ($transformation)");

            completions.Add("($a == $b)");
            completions.Add("($a != $b)");
            completions.Add("($a > $b)");
            completions.Add("($a < $b)");
            completions.Add("($a >= $b)");
            completions.Add("($a <= $b)");


            if (function)
            {
                completions.Add("@Forms");
            }
            else
            {
                completions.Add("@Audio-Out");
                completions.Add("@Console-Out");
            }
        }

        /// <summary>
        /// Walks the XML recursively and returns the number of elements it visited. A package adds
        /// "base+name:" and recurses with that prefix. A symbol recurses with base+name and adds
        /// the bare name only when its subtree has no elements. An arg adds "path(args)". With base
        /// "" and &lt;package name="Math"&gt;&lt;symbol name="Add"&gt;&lt;arg list="a b"/&gt;, the
        /// entries are "Math:" and "Math:Add($a $b)".
        /// </summary>
        public static int ParseXmlDatabase(XmlReader xml, String basePath, List<String> completions)
        {
            // MoveToContent stops on the enclosing element and the first Read steps past it, so
            // the element itself is never processed; for subtree readers this stops a package or
            // symbol from being handled twice.
            xml.MoveToContent();
            int nodes = 0;
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    nodes++;
                    if (xml.Name == "package")
                    {
                        String path = xml.GetAttribute("name");
                        // Packages named Internal or Ext get no prefix entry and no recursive call
                        // of their own.
                        if (path != "Internal" && path != "Ext")
                        {
                            completions.Add(basePath + path + ":");
                            int childNodes = ParseXmlDatabase(xml.ReadSubtree(), basePath + path + ":", completions);
                            nodes += childNodes;
                        }
                    }
                    else if (xml.Name == "symbol")
                    {
                        String symPath = xml.GetAttribute("name");
                        int childNodes = ParseXmlDatabase(xml.ReadSubtree(), basePath + symPath, completions);
                        if (childNodes < 1)
                        {
                            completions.Add(basePath + symPath);
                        }
                        nodes += childNodes;
                    }
                    else if (xml.Name == "arg")
                    {
                        String args = xml.GetAttribute("list");
                        // Each symbol in the list gets a '$' so it becomes an input socket, while
                        // a symbol ending in ".." becomes "{@Tuple}", which ParseFromExpression
                        // turns into a nested tuple node. "x rest.." becomes "$x {@Tuple}".
                        args = Regex.Replace(args, @"(?<pre>^|[^A-Za-z0-9\-+?!]*)(?<symbol>[A-Za-z]+[A-Za-z0-9\-+?!.]*)(?<post>$|[^A-Za-z0-9\-+?!]*)", (match) =>
                        {
                            if (match.Groups["symbol"].ToString().EndsWith(".."))
                            {
                                return match.Groups["pre"] + "{@Tuple}" + match.Groups["post"];
                            }
                            else
                            {
                                return match.Groups["pre"] + "$" + match.Groups["symbol"] + match.Groups["post"];
                            }
                        });
                        completions.Add(String.Format("{0}({1})", basePath, args));
                    }
                }
            }
            // Closing a subtree reader moves its parent reader to the end of that element, so the
            // caller's loop carries on after it.
            xml.Close();
            return nodes;
        }

        public MainPage()
        {
            // Set before InitializeComponent, so the static reference exists while the XAML is
            // loading.
            MainPage.Singleton = this;

            InitializeComponent();

            if (Application.Current.IsRunningOutOfBrowser)
            {
                // When unsaved changes exist, closing asks for confirmation. The connection is
                // disposed only if the close was not cancelled, so cancelling keeps it open.
                Application.Current.MainWindow.Closing += (src, e) =>
                {
                    if (e.IsCancelable && dirty && MessageBox.Show("Exit and discard unsaved changes?", "Please Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        e.Cancel = true;
                    if (e.Cancel == false && tcp != null)
                    {
                        tcp.Dispose();
                        tcp = null;
                    }
                };

                // The update check runs only out of browser, and only a successful check that
                // found an update is reported.
                Application.Current.CheckAndDownloadUpdateCompleted += (s, e) =>
                {
                    if (e.Error == null && e.UpdateAvailable)
                    {
                        AsyncWriteConsole("Kronos Patcher Application updated. Update will be effective on next restart!\n");
                    }
                };

                Application.Current.CheckAndDownloadUpdateAsync();
            }

            IsValidVersion();

            MouseMove += (src, e) => MousePos = e.GetPosition(CodeEntryCanvas);
            AddHandler(KeyDownEvent, new KeyEventHandler((src, e) =>
            {
                    // Only an exact modifier match fires. The matches are copied to an array
                    // first, and each action is queued with BeginInvoke, so it runs after this key
                    // event. Entries that need out-of-browser mode must pass RequestOOB first.
                    foreach (var hkeys in GlobalHotkeys.Where(item => item.Key.Item2 == e.Key && item.Key.Item1 == Keyboard.Modifiers).ToArray()) // don't enumerate the original, action may have side effects
                    {
                        if (hkeys.Value.Item1 == false || RequestOOB())
                            Dispatcher.BeginInvoke(hkeys.Value.Item2);
                    }
            }), false);

            PatchCanvasKeyInput.GotFocus += (src, e) => 
            {
                WorkspaceTabs.BorderBrush = GotFocusBorder;

                foreach (var tab in WorkspaceTabs.VisualDescendants().OfType<TabItem>())
                    tab.BorderBrush = GotFocusBorder;
            };
                
            PatchCanvasKeyInput.LostFocus += (src, e) => 
            {
                WorkspaceTabs.BorderBrush = LostFocusBorder;

                foreach (var tab in WorkspaceTabs.VisualDescendants().OfType<TabItem>())
                    tab.BorderBrush = LostFocusBorder;
            };

            // While the code entry popup is inactive, typing a letter, digit or one of the listed
            // expression characters opens it at the mouse, seeded with that character. Completions
            // are refreshed first.
            PatchCanvasKeyInput.TextInput += (src, e) =>
            {
                if (!CodeEntry.IsEnabled)
                {
                    char code = e.Text[0];
                    if (char.IsLetterOrDigit(code) || code == '(' || code == ')' || code == '[' || code == ']' || code == '#' || code == '\'' || code == '"' || code == '+' || code == '-' || code == '/' || code == '*' || code == '>' || code == '<' || code == '=' || code == '@')
                    {
                        UpdateCompletions(CodeEntry.CodeCompletions);
                        CodeEntry.Setup(this, code.ToString(), MousePos.X - 32, MousePos.Y - 32);
                        e.Handled = true;
                    }
                }
            };

            PatchCanvasKeyInput.KeyDown += (src, e) =>
            {
                // Tab opens the code entry empty at the mouse position.
                if (e.Key == Key.Tab)
                {
                    UpdateCompletions(CodeEntry.CodeCompletions);
                    CodeEntry.Setup(this, "", MousePos.X - 32, MousePos.Y - 32);
                    e.Handled = true;
                }
                // Ctrl or Cmd together with Alt: X aligns the selection's left edges, Y aligns top
                // edges, and S aligns sizes.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Windows))
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                    {
                        switch (e.Key)
                        {
                            case Key.X: // Left
                                AlignCoordinates(selection, Canvas.LeftProperty, Canvas.LeftProperty);
                                break;
                            case Key.Y: // Top
                                AlignCoordinates(selection, Canvas.TopProperty, Canvas.LeftProperty);
                                break;
                            case Key.S:
                                {
                                    var resizableChildren = VisualLinq.VisualDescendants(selection).OfType<Resizable>();

                                    // In the S case the first call gets false, which aligns
                                    // heights, and the second call aligns widths, so both
                                    // dimensions are matched.
                                    AlignSize(resizableChildren, e.Key == Key.W);
                                    if (e.Key == Key.S)
                                        AlignSize(resizableChildren, true);
                                }
                                break;
                        }
                    }
                }

                // Enter evaluates each selected node on its own: the node's expression is built in
                // Evaluate context, and its program is wrapped as a function body after the
                // function-tab sources.
                if (e.Key == Key.Enter)
                {
                    foreach (var n in selection)
                    {
                        ErrorNavigator.Dismiss();

                        var state = new ExpressionBuilderState(MyNamespace, ExpressionBuildContext.Evaluate);
                        var expr = n.BuildExpression(state);
                        state.ProcessOutOfOrder();

                        StringBuilder total = new StringBuilder();
                        GotoErrorMap = new List<Tuple<int, PatchNode>>();
                        BuildCustomFunctions(total, GotoErrorMap);

                        total.AppendLine("patcher-evaluation-function(){");
                        // offset is the text length just after the function header line, so
                        // AnnotateFunction moves the state's source positions into positions
                        // within total.
                        int offset = total.Length;
                        total.Append(state.Program);
                        GotoErrorMap.AddRange(AnnotateFunction(offset, state));
                                              
                        // "}}" is a literal closing brace; an expression "x" appends
                        // "patcher-evaluation-function = x", a newline, and "}".
                        total.AppendFormat("patcher-evaluation-function = {0}\n}}\n", expr);

                        Clipboard.SetText(total.ToString());

                        // The library definition and the /evaluate call go out in one batch, the
                        // call naming the function inside this client's namespace.
                        tcp.SendOscMessages(
                            Tuple.Create<string, object[]>("/library/" + MyNamespace + "/set", new[] { total.ToString() }),
                            Tuple.Create<string, object[]>("/evaluate", new[] { MyNamespace + ":patcher-evaluation-function()" }));
                    }
                }

                // Delete and Backspace remove the selected nodes only while the canvas key input
                // has focus, so editing text elsewhere does not delete nodes.
                if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    if (FocusManager.GetFocusedElement() == PatchCanvasKeyInput)
                    {
                        foreach (var node in selection)
                        {
                            GetCurrentCanvas().RemoveNode(node);
                        }
                    }
                }
            };

            // Starts disabled; the TextInput handler above opens the popup only while it is
            // disabled.
            CodeEntry.IsEnabled = false;

            // Connecting needs out-of-browser mode; the port is parsed with int.Parse from the
            // text box.
            ConnectServer.Click += (src, e) =>
            {
                if (RequestOOB())
                    tcp.Connect(ServerAddress.Text, int.Parse(ServerPort.Text));
            };

            // Ctrl+F12 asks the backend for its devices; the /audio_devices reply opens the setup
            // dialog in ReceiveOsc. The Server menu is collapsed straight away.
            BindHotkey(AudioSetupButton, ModifierKeys.Control, Key.F12, () =>
            {
                tcp.SendOscMessage("/get_audio_devices");
                Popup_MouseLeave(Server, null);
            });

            // Raised from the connection, so UI work goes through the Dispatcher. The handshake
            // asks for the function library, whose reply is handled under /library, and sends the
            // username with /acquire_namespace.
            tcp.Connected += () =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ConnectionStatus.Fill = new SolidColorBrush(Color.FromArgb(0xFF, 0x80, 0xFF, 0xC0));
                    tcp.SendOscMessage("/hello");
                    tcp.SendOscMessage("/library/get");
                    tcp.SendOscMessage("/acquire_namespace", Username.Text);
                });
            };

            // Marks the connection red, drops the cached device info and shows the error on the UI
            // thread.
            tcp.ConnectionLost += (error) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    ConnectionStatus.Fill = new SolidColorBrush(Colors.Red);
                    DeviceInfo = null;
                    MessageBox.Show(error.ToString(), "Network error", MessageBoxButton.OK);
                });
            };

            tcp.Receive += ReceiveOsc;

            // The username must be non-empty and letters only; otherwise it turns red and Connect
            // is disabled.
            var usernameValidator = new Regex(@"[^A-Za-z]");
            Username.TextChanged += (src, e) =>
            {
                if (usernameValidator.IsMatch(Username.Text) || Username.Text.Length < 1)
                {
                    Username.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0x40, 0x40));
                    ConnectServer.IsEnabled = false;
                }
                else
                {
                    Username.Foreground = new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF));
                    ConnectServer.IsEnabled = true;
                }
            };

            // F5 builds and sends the patch, using the create command for this client's namespace.
            BindHotkey(BuildButton, ModifierKeys.None, Key.F5, () =>
            {
                RebuildDSP("/dsp/" + MyNamespace + "/create");
            });

            // Export writes only the function tabs' source, not the main tab's outputs, as UTF-8,
            // and remembers the chosen name as fileName.
            Export.Click += (src, e) =>
            {
                SaveFileDialog sfd = new SaveFileDialog { DefaultFileName = "MyLibrary", DefaultExt = ".k", Filter = KronosFileFilters, FilterIndex = 1 };
                if (sfd.ShowDialog() == true)
                {
                    StringBuilder total = new StringBuilder();
                    BuildCustomFunctions(total, new List<Tuple<int, PatchNode>>());

                    fileName = sfd.SafeFileName;
                    var strm = sfd.OpenFile();

                    var bits = Encoding.UTF8.GetBytes(total.ToString());
                    strm.Write(bits, 0, bits.Length);
                    strm.Close();
                }
            };

            BindHotkey(StopButton, ModifierKeys.Shift, Key.F5, () =>
            {
                StopDSP();
            });

            ResumeButton.Click += (src, e) =>
            {
                ResumeDSP();
            };

            RemoveFunctionButton.Click += (src, e) =>
            {
                TabItem tab = WorkspaceTabs.SelectedItem as TabItem;

                // Tab 0 is the main patch and cannot be removed; other tabs are removed only after
                // confirmation.
                if (WorkspaceTabs.SelectedIndex == 0)
                {
                    MessageBox.Show("Can't remove main tab", "Excessive Zen", MessageBoxButton.OK);
                    return;
                }

                if (tab != null && MessageBox.Show(String.Format("Completely remove the definition for Function {0}?", tab.Header.ToString()), "Please Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    WorkspaceTabs.Items.Remove(WorkspaceTabs.SelectedItem);
                }
            };

            // Key.None makes this click-only. The dialog's Accepted event creates the tab from the
            // entered name and argument list, and Canceled just closes it.
            BindHotkey(AddFunctionButton, ModifierKeys.None, Key.None, () =>
            {
                Popup_MouseLeave(Workspace, null);

                TabPropertyMenu properties = new TabPropertyMenu();
                ChildWindow dialog = new ChildWindow { Title = "Create a Function", Content = properties, Style = Application.Current.Resources["GUIModalDialogStyle"] as Style, Width=280, Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x20, 0x20, 0x20)) };

                properties.Accepted += () =>
                {
                    AddFunctionTab(properties.NameEntry.Text, properties.ArgEntry.Text);
                    dialog.Close();
                };
                properties.Canceled += () => 
                {
                    dialog.Close();
                };

                ShowModalDialog(dialog);
            });

            BindHotkey(New, ModifierKeys.None, Key.None, () =>
            {
                NewWorkspace();
            });

            // Saving and opening touch the file system, so both pass RequiresOOB and are refused
            // in browser until installed.
            BindHotkey(SaveAs, ModifierKeys.Control, Key.S, () =>
            {
                SaveWorkspaceAs();
            }, true);

            BindHotkey(Load, ModifierKeys.Control, Key.O, () =>
            {
                OpenWorkspace();
            }, true);

            BindHotkey(Exit, ModifierKeys.Control, Key.Q, () =>
            {
                Application.Current.MainWindow.Close();
            });

            // Prints the current canvas with vector output forced, using fileName as the document
            // name.
            Print.Click += (src, e) =>
            {
                PrintDocument pd = new PrintDocument();

                pd.PrintPage += (prtdoc, prtevt) =>
                {
                    prtevt.PageVisual = GetCurrentCanvas();
                };

                pd.Print(fileName, new PrinterFallbackSettings { ForceVector = true, OpacityThreshold = 0 }, false);
            };

            BindHotkey(CutButton, ModifierKeys.Control, Key.X, () =>
            {
                Cut(selection);
            });

            BindHotkey(CopyButton, ModifierKeys.Control, Key.C, () =>
            {
                Copy(selection);
            });

            BindHotkey(PasteButton, ModifierKeys.Control, Key.V, () =>
            {
                Paste(selection);
            });

            BindHotkey(OrientButton, ModifierKeys.Control | ModifierKeys.Alt, Key.O, () =>
            {
                ToggleOrientation();
            });

            BindHotkey(TupleButton, ModifierKeys.Control, Key.T, () =>
            {
                MakeTuple(false);
            });

            BindHotkey(ListButton, ModifierKeys.Control, Key.L, () =>
            {
                MakeTuple(true);
            });

            BindHotkey(AutoPatchButton, ModifierKeys.Control | ModifierKeys.Alt, Key.A, () =>
            {
                GetCurrentCanvas().AutoPatch(selection);
            });

            // AlignX sets every selected node's Left to that of the leftmost node.
            AlignXButton.Click += (src, e) =>
            {
                AlignCoordinates(selection, Canvas.LeftProperty, Canvas.LeftProperty);
            };

            // Orders by Left but copies Top, so every node takes the top of the leftmost node:
            // nodes at (0,50) and (90,10) both end with Top 50.
            AlignYButton.Click += (src, e) =>
            {
                AlignCoordinates(selection, Canvas.TopProperty, Canvas.LeftProperty);
            };

            AlignWButton.Click += (src, e) =>
            {

                AlignSize(VisualLinq.VisualDescendants(selection).OfType<Resizable>(), true);
            };

            AlignHButton.Click += (src, e) =>
            {
                AlignSize(VisualLinq.VisualDescendants(selection).OfType<Resizable>(), false);
            };

            // Stack buttons pack the selection along one axis using each node's actual size plus
            // an 8-unit gap; the justify buttons space it evenly between its outermost nodes.
            StackXButton.Click += (src, e) =>
            {
                StackCoordinate(selection, Canvas.LeftProperty, FrameworkElement.ActualWidthProperty);
            };

            StackYButton.Click += (src, e) =>
            {
                StackCoordinate(selection, Canvas.TopProperty, FrameworkElement.ActualHeightProperty);
            };

            JustifyXButton.Click += (src, e) =>
            {
                JustifyCoordinate(selection, Canvas.LeftProperty);
            };
            JustifyYButton.Click += (src, e) =>
            {
                JustifyCoordinate(selection, Canvas.TopProperty);
            };

            // Focus starts on the canvas key input, so typing and Tab open code entry at once.
            PatchCanvasKeyInput.Focus();
        }

        /// <summary>
        /// Content of the selected tab; every canvas command here acts on this canvas.
        /// </summary>
        private PatchCanvas GetCurrentCanvas()
        {
            return (WorkspaceTabs.SelectedItem as TabItem).Content as PatchCanvas;
        }

        /// <summary>
        /// Formats decoded OSC values as a parenthesised list: nested lists recurse, false prints
        /// as "nil", null gives null. [1, [2, false]] prints as "(1 (2 nil))". Strings are not
        /// IEnumerable&lt;object&gt;, so they print whole.
        /// </summary>
        private String ContentsToString(object obj)
        {
            if (obj as IEnumerable<object> != null)
                return ((obj as IEnumerable<object>).Select(o => ContentsToString(o)).Aggregate("(", (a, b) => a + ((a.Length > 1) ? " " : "") + b)) + ")";
            else if (obj is bool && (bool)obj == false) return "nil";
            else if (obj != null) return obj.ToString();
            else return null;
        }

        /// <summary>
        /// Dictionary.Add throws if the address is already registered; the lock matches the reads
        /// in ReceiveOsc.
        /// </summary>
        public void RegisterOscRecipient(String address, OscRecipient osc)
        {
            lock (OscSubscribers) OscSubscribers.Add(address, osc);
        }

        /// <summary>
        /// Empties the main canvas through RemoveNode and deletes every function tab, leaving only
        /// tab 0. The node list is copied first because removal changes Children.
        /// </summary>
        private void NewWorkspace()
        {
            PatchCanvas root = (WorkspaceTabs.Items[0] as TabItem).Content as PatchCanvas;
            foreach (var n in new List<PatchNode>(root.View.Children.OfType<PatchNode>()))
            {
                root.RemoveNode(n);
            }
            while (WorkspaceTabs.Items.Count > 1)
            {
                WorkspaceTabs.Items.RemoveAt(1);
            }
            fileName = "";

            if (Application.Current.IsRunningOutOfBrowser)
                Application.Current.MainWindow.Title = "Kronos Patcher";
        }

        /// <summary>
        /// Rebuilds nodes from one Canvas or Nodeset subtree: XMLToPatch restores the objects,
        /// cables are created and attached, nodes and then cables are placed on the canvas, and
        /// load.Completed runs last. The restored PatchNodes are returned so Paste can select them.
        /// </summary>
        private IEnumerable<PatchNode> InsertFromXml(PatchCanvas canvas, XmlReader sub, XMLToPatch load = null, bool clearCanvas = true)
        {
            if (load == null)
            {
                load = new XMLToPatch(this);
            }

            // Skip the title
            sub.Read();

            IEnumerable<object> nodes = load.Restore(sub);
            // clear existing workspace for opens but not for pastes
            if (clearCanvas)
            {
                foreach (var n in new List<PatchNode>(canvas.View.Children.OfType<PatchNode>()))
                {
                    canvas.RemoveNode(n);
                }
            }

            List<PatchCable> cables = new List<PatchCable>();

            // Restored links are recreated from the input side only: each connection gets a new
            // PatchCable stored on both sockets, and the output socket gains the matching entry,
            // so each link yields one cable.
            foreach (var sock in nodes.OfType<PatchSocket>().Where(s => s.Type == PatchSocket.SocketType.Input))
            {
                sock.Connections = new List<Tuple<PatchSocket, PatchCable>>(sock.Connections.Select(con =>
                {
                    PatchCable cable = new PatchCable(sock, con.Item1);
                    cables.Add(cable);
                    con.Item1.Connections.Add(Tuple.Create<PatchSocket, PatchCable>(sock, cable));
                    return Tuple.Create<PatchSocket, PatchCable>(con.Item1, cable);
                }));
            }

            foreach (var n in nodes.OfType<PatchNode>())
            {
                canvas.InsertNode(n);
            }
            // Cables are added after all nodes are inserted and are given the view as their
            // parentCanvas.
            foreach (var n in cables)
            {
                canvas.View.Children.Add(n);
                n.parentCanvas = canvas.View;
            }

            sub.Close();

            load.Completed();

            return nodes.OfType<PatchNode>();
        }

        private void CanvasToXml(PatchCanvas canvas, PatchToXML save)
        {
            foreach (var node in canvas.View.Children.OfType<PatchNode>())
            {
                save.ProcessNode(node);
            }
        }

        private string defaultDirectory = "";

        private string fileName = "";

        /// <summary>
        /// New tabs are built alongside the existing ones, and the old tabs are removed only after
        /// the whole file has been read. If any step throws, the tabs created so far are removed
        /// and the old workspace stays. Whichever Canvas comes first becomes the main tab at index
        /// 0.
        /// </summary>
        private void OpenWorkspace()
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = KronosFileFilters, FilterIndex = 1, Multiselect = false };
            if (ofd.ShowDialog() == true)
            {
                List<TabItem> created = new List<TabItem>();
                try
                {
                    StreamReader sr = System.IO.File.OpenText(ofd.File.FullName);
                    XmlReaderSettings config = new XmlReaderSettings();
                    config.IgnoreWhitespace = true;
                    config.CloseInput = true;
                    config.IgnoreComments = true;
                    using (XmlReader xml = XmlReader.Create(sr, config))
                    {
                        XMLToPatch load = new XMLToPatch(this);

                        xml.MoveToContent();

                        // Throws when the root element is not Workspace, which lands in the catch
                        // below.
                        xml.ReadStartElement("Workspace");

                        var oldTabs = new List<TabItem>(WorkspaceTabs.Items.OfType<TabItem>());
                        while (!xml.EOF)
                        {
                            if (xml.NodeType == XmlNodeType.Element && xml.Name == "Canvas")
                            {
                                string title = xml.GetAttribute("Title"), args = xml.GetAttribute("Args");

                                // A Canvas with no Title is named "main", and one with no Args
                                // gets an empty argument list.
                                if (title == null)
                                    title = "main";
                                if (args == null)
                                    args = "";

                                PatchCanvas composer = new PatchCanvas();
                                // The new view starts collapsed; TabControl_SelectionChanged makes
                                // it visible when its tab is selected.
                                composer.View.Visibility = Visibility.Collapsed;
                                TabItem tab = new TabItem { Header = title, Content = composer, Style = Application.Current.Resources["CanvasTabItemStyle"] as Style, Tag = args };
                                created.Add(tab);
                                WorkspaceTabs.Items.Add(tab);
                                InsertFromXml(composer, xml.ReadSubtree(), load);
                            }
                            xml.Read();
                        }

                        fileName = ofd.File.Name;

                        if (Application.Current.IsRunningOutOfBrowser)
                            Application.Current.MainWindow.Title = "Kronos Patcher - " + fileName;

                        defaultDirectory = ofd.File.DirectoryName;

                        xml.Close();

                        foreach (var removeOld in oldTabs)
                            WorkspaceTabs.Items.Remove(removeOld);

                        WorkspaceTabs.SelectedIndex = 0;
                    }
                }
                catch (Exception e)
                {
                    foreach (var t in created)
                        WorkspaceTabs.Items.Remove(t);

                    MessageBox.Show(e.Message, "Open Workspace Failed", MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Writes a Workspace element with one Canvas per tab holding a PatchCanvas, carrying Title
        /// and, when Tag is set, Args. Tab order is kept, so the main tab is written first.
        /// CloseOutput means the writer also closes the stream.
        /// </summary>
        private void SaveWorkspace(Stream strm)
        {
            using (XmlWriter xml = XmlWriter.Create(strm, new XmlWriterSettings { Indent = true, CloseOutput = true, Encoding = Encoding.UTF8 }))
            {

                PatchToXML save = new PatchToXML(xml, null);

                save.Writer.WriteStartElement("Workspace");

                foreach (var tab in WorkspaceTabs.Items.OfType<TabItem>())
                {
                    UIElement content = tab.Content as UIElement;
                    if (content != null)
                    {
                        PatchCanvas canvas = content as PatchCanvas;
                        if (canvas != null)
                        {
                            save.Writer.WriteStartElement("Canvas");
                            save.Writer.WriteAttributeString("Title", tab.Header.ToString());
                            if (tab.Tag != null)
                                save.Writer.WriteAttributeString("Args", tab.Tag.ToString());

                            CanvasToXml(canvas, save);

                            save.Writer.WriteEndElement();
                        }
                    }
                }

                save.Writer.WriteEndElement();
                save.Close();

            }
        }

        /// <summary>
        /// The current fileName is offered as the default, and the window title is updated before
        /// the file is written.
        /// </summary>
        private void SaveWorkspaceAs()
        {
            if (IsValidVersion())
            {
                SaveFileDialog sfd = new SaveFileDialog { DefaultFileName = fileName, DefaultExt = ".kpw", Filter = KronosFileFilters, FilterIndex = 1 };
                if (sfd.ShowDialog() == true)
                {
                    fileName = sfd.SafeFileName;

                    if (Application.Current.IsRunningOutOfBrowser)
                        Application.Current.MainWindow.Title = "Kronos Patcher - " + fileName;

                    SaveWorkspace(sfd.OpenFile());
                }
            }
        }

        private void Delete(IEnumerable<PatchNode> nodes)
        {
            PatchCanvas composer = GetCurrentCanvas();

            foreach (var n in nodes)
            {
                composer.RemoveNode(n);
            }
        }

        /// <summary>
        /// Reset to 8 by Copy and increased by 8 after each paste, so repeated pastes of one copy
        /// land 8, 16, 24 units down and right.
        /// </summary>
        private int pasteOffset = 8;

        /// <summary>
        /// Serialises the nodes under a Nodeset element and puts the XML on the clipboard as text;
        /// any failure is shown rather than thrown.
        /// </summary>
        private void Copy(IEnumerable<PatchNode> nodes)
        {
            pasteOffset = 8;

            try
            {
                StringBuilder clipboard = new StringBuilder();
                using (XmlWriter xmlw = XmlWriter.Create(clipboard, new XmlWriterSettings { Indent = true, CloseOutput = true, Encoding = Encoding.Unicode }))
                {
                    PatchToXML save = new PatchToXML(xmlw, new HashSet<XmlSerializable>(selection.Cast<XmlSerializable>()));
                    save.Writer.WriteStartElement("Nodeset");

                    foreach (var node in nodes)
                    {
                        save.ProcessNode(node);
                    }

                    save.Writer.WriteEndElement();
                    save.Close();
                }
                Clipboard.SetText(clipboard.ToString());

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Copy Failed", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Reads Nodeset XML from the clipboard and inserts it into the current canvas without
        /// clearing it, offset by pasteOffset. The pasted nodes become the new selection.
        /// </summary>
        private void Paste(IEnumerable<PatchNode> nodes)
        {
            try
            {
                XmlReader clipboard = XmlReader.Create(new System.IO.StringReader(
                    Clipboard.GetText()), new XmlReaderSettings { IgnoreWhitespace = true });
                clipboard.MoveToContent();
                XMLToPatch load = new XMLToPatch(this) { LeftOffset = pasteOffset, TopOffset = pasteOffset };
                pasteOffset += 8;

                ClearSelection();

                foreach (var n in InsertFromXml(GetCurrentCanvas(), clipboard.ReadSubtree(), load, false))
                {
                    n.SetValue(PatchNode.SelectedProperty, true);
                    selection.Add(n);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Copy Failed", MessageBoxButton.OK);
            }
        }

        private void Cut(IEnumerable<PatchNode> nodes)
        {
            // Copy runs before Delete, so the nodes are serialised while they are still on the
            // canvas.
            Copy(nodes);
            Delete(nodes);
        }

        /// <summary>
        /// Each node's Selected flag is cleared before the set is emptied, so no node is left
        /// looking selected.
        /// </summary>
        private static void ClearSelection()
        {
            foreach (var n in selection)
            {
                n.SetValue(PatchNode.SelectedProperty, false);
            }
            selection.Clear();
        }

        /// <summary>
        /// Flips each top-level expression's token panel of every selected node between horizontal
        /// and vertical layout.
        /// </summary>
        private static void ToggleOrientation()
        {
            foreach (var n in selection)
            {
                foreach (var expr in n.RootNode.Tokens.Children.OfType<ExpressionNode>())
                {
                    if (expr.Tokens.Orientation == Orientation.Horizontal)
                    {
                        expr.Tokens.Orientation = Orientation.Vertical;
                    }
                    else
                    {
                        expr.Tokens.Orientation = Orientation.Horizontal;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the selection with one tuple or list node. Each selected node's root expression
        /// becomes a detachable element, and the new node is centred on the mean top-left of the
        /// old nodes. Nodes at (0,0) and (100,50) give a centre of (50,25).
        /// </summary>
        private void MakeTuple(bool list)
        {
            if (selection.Any())
            {

                Point middle = selection.Select(node => new Point((double)node.GetValue(Canvas.LeftProperty), (double)node.GetValue(Canvas.TopProperty)))
                    .Aggregate(new Point(0, 0), (a, b) => new Point(a.X + b.X, a.Y + b.Y));
                middle.X /= selection.Count;
                middle.Y /= selection.Count;

                foreach (PatchNode node in selection)
                {
                    GetCurrentCanvas().RemoveNode(node);
                }
                TupleNode tupler = new TupleNode();

                PatchNode make = new PatchNode
                {
                    Foreground = SpecialConvenienceNodeColor
                };
                make.RootNode.Tokens.Children.Add(new Expr { Text = (list) ? "[" : "(" });
                make.RootNode.Tokens.Children.Add(tupler);
                make.RootNode.Tokens.Children.Add(new Expr { Text = (list) ? "]" : ")" });

                foreach (var n in selection)
                {
                    ExpressionNode root = n.RootNode;
                    (root.Parent as Border).Child = null;
                    tupler.Tokens.Children.Add(new DetachableExpr("elem", attach: false, content: n.RootNode) { Foreground = n.Foreground });
                }
                // Adds the extending "elem" input socket after the existing elements.
                tupler.AddExtendingInputSocket("elem");

                make.OutputSockets.Children.Add(new PatchSocket { Label = "output", Type = PatchSocket.SocketType.Output });

                GetCurrentCanvas().InsertNode(make);
                // Centred using ActualWidth and ActualHeight as they are right after insertion.
                make.SetValue(Canvas.LeftProperty, middle.X - make.ActualWidth * 0.5);
                make.SetValue(Canvas.TopProperty, middle.Y - make.ActualHeight * 0.5);
            }
        }

        /// <summary>
        /// Needs at least two nodes; every node's toAlign value is set to that of the node with the
        /// smallest orderBy value.
        /// </summary>
        private void AlignCoordinates(IEnumerable<PatchNode> nodes, DependencyProperty toAlign, DependencyProperty orderBy)
        {
            if (nodes.Count() > 1)
            {
                double point = (double)nodes.OrderBy(node => node.GetValue(orderBy)).First().GetValue(toAlign);

                foreach (var n in nodes)
                {
                    n.SetValue(toAlign, point);
                }
            }
        }

        /// <summary>
        /// Keeps the first and last positions and spaces the rest evenly by rank. Positions 0, 10
        /// and 90 become 0, 45 and 90.
        /// </summary>
        private void JustifyCoordinate(IEnumerable<PatchNode> nodes, DependencyProperty coord)
        {
            if (nodes.Count() > 1)
            {
                List<PatchNode> ordered = nodes.OrderBy(n => (double)n.GetValue(coord)).ToList();

                double start = (double)ordered.First().GetValue(coord);
                double end = (double)ordered.Last().GetValue(coord);
                double gapCount = ordered.Count() - 1;
                for (int ix = 0; ix < ordered.Count(); ix++)
                {
                    double normalized = ix / gapCount;
                    double transformed = start + normalized * (end - start);
                    ordered.ElementAt(ix).SetValue(coord, transformed);
                }
            }
        }

        /// <summary>
        /// Keeps the first node in place and puts each following node 8 units past the end of the
        /// previous one. Lefts 0 and 50 with a first width of 40 move the second node to 48.
        /// </summary>
        private void StackCoordinate(IEnumerable<PatchNode> nodes, DependencyProperty coord, DependencyProperty size)
        {
            if (nodes.Count() > 1)
            {
                List<PatchNode> ordered = nodes.OrderBy(n => (double)n.GetValue(coord)).ToList();

                double pt = (double)ordered.First().GetValue(coord);
                for (int ix = 0; ix < ordered.Count(); ix++)
                {
                    ordered.ElementAt(ix).SetValue(coord, pt);
                    pt += (double)ordered.ElementAt(ix).GetValue(size) + 8;
                }
            }
        }

        /// <summary>
        /// Copies the width, or the height, of the element leftmost on screen to every element;
        /// both branches order by screen X.
        /// </summary>
        private void AlignSize(IEnumerable<Resizable> elements, bool isWidth)
        {
            if (isWidth)
            {
                double width = elements.OrderBy(e => 
                    (e as UIElement).TransformToVisual(null).Transform(new Point(0,0)).X).First().AdjustableWidth;
                foreach (var e in elements)
                {
                    e.AdjustableWidth = width;
                }
            }
            else
            {
                double height = elements.OrderBy(e => 
                    (e as UIElement).TransformToVisual(null).Transform(new Point(0,0)).X).First().AdjustableHeight;
                foreach (var e in elements)
                {
                    e.AdjustableHeight = height;
                }
            }
        }

        /// <summary>
        /// The convenience colour marks tuple, tie and GUI nodes, the default colour marks parsed
        /// expressions, and the reactive colour marks output, forms and plot nodes.
        /// </summary>
        private static SolidColorBrush SpecialConvenienceNodeColor = new SolidColorBrush(Color.FromArgb(0xFF, 0x40, 0x80, 0x80));
        private static SolidColorBrush DefaultNodeColor = new SolidColorBrush(Color.FromArgb(0xFF, 0x60, 0x60, 0xA0));
        private static SolidColorBrush ReactiveNodeColor = new SolidColorBrush(Color.FromArgb(0xFF, 0xF0, 0x60, 0x60));

        /// <summary>
        /// Builds an input socket with its label raised 20 units; the caller adds it where it
        /// belongs.
        /// </summary>
        public static PatchSocket AddInputSocket(PatchNode newNode, string label)
        {
            PatchSocket sock = new PatchSocket { Type = PatchSocket.SocketType.Input, Label = label };
            sock.LabelPad.SetValue(Canvas.TopProperty, -20.0);
            return sock;
        }

        /// <summary>
        /// Builds nodes for '@' macros and returns null for anything it does not recognise, which
        /// ParseFromExpression takes as "parse as an ordinary expression". It also returns null
        /// after showing a message when a macro is used where it is not allowed.
        /// </summary>
        public PatchNode ParseSpecialPatchNode(String entry, bool standAlone, Dictionary<string, object> Known)
        {
            // @Tuple or @List: the rest of the entry is parsed as an expression, and only its
            // detachable {…} parts are moved into the TupleNode. "@Tuple{a}{b}" gets two elements
            // and the output label "Tuple{a}{b}".
            if ((entry.Length >= 6 && entry.Substring(0, 6) == "@Tuple") || (entry.Length >= 5 && entry.Substring(0, 5) == "@List"))
            {
                bool list = entry.Substring(0, 5) == "@List";

                PatchNode n = new PatchNode { Foreground = SpecialConvenienceNodeColor };
                if (!list) n.RootNode.Tokens.Children.Add(new Expr { Text = "(" });
                else n.RootNode.Tokens.Children.Add(new Expr { Text = "[" });

                var tupleRoot = new TupleNode { };

                n.RootNode.Tokens.Children.Add(tupleRoot);

                string tup = entry.Substring(list ? 5 : 6);

                PatchNode tupleContents = ParseFromExpression(tup, Known);

                var detachables = tupleContents.RootNode.Tokens.Children.OfType<DetachableExpr>().ToList();
                foreach (var detachable in detachables)
                {
                    tupleContents.RootNode.Tokens.Children.Remove(detachable);

                    tupleRoot.Tokens.Children.Add(detachable);
                }
                tupleRoot.AddExtendingInputSocket(tupleRoot.templateName);

                if (!list) n.RootNode.Tokens.Children.Add(new Expr { Text = ")" });
                else n.RootNode.Tokens.Children.Add(new Expr { Text = "]" });

                var outsock = new PatchSocket { Type = PatchSocket.SocketType.Output, Label = entry.Substring(1) };
                n.OutputSockets.Children.Add(outsock);

                return n;
            }

            // @Tie( and @Arg( must stand alone. UserExpr keeps the text from the parenthesis on, a
            // tie gets a "tuple" input, and an arg node shows "arg" instead. Each symbol after the
            // parenthesis gets an output, so "@Tie(first rest)" gives outputs "first" and "rest".
            if (entry.Length > 5)
            {
                if (entry.Substring(0, 5) == "@Tie(" || entry.Substring(0, 5) == "@Arg(")
                {
                    if (!standAlone)
                    {
                        MessageBox.Show("Tie nodes can't appear as attached expressions.", "Limitation!", MessageBoxButton.OK);
                        return null;
                    }

                    TieNode tie = new TieNode { UserExpr = entry.Substring(4), Foreground = SpecialConvenienceNodeColor };

                    if (entry.Substring(0, 5) != "@Arg(")
                    {
                        var inpSock = AddInputSocket(tie, "tuple");
                        tie.RootNode.Tokens.Children.Add(inpSock);
                    }
                    else
                    {
                        tie.RootNode.Tokens.Children.Add(new Expr { Text = "arg" });
                    }

                    // A failed Match has length 0, which ends the loop.
                    for (Match match = SymbolRegex.Match(entry, 4); match != null && match.Length > 0; match = match.NextMatch())
                    {
                        var outputSocket = new PatchSocket { Type = PatchSocket.SocketType.Output, Label = match.Groups["Symbol"].ToString() };
                        tie.OutputSockets.Children.Add(outputSocket);
                    }

                    return tie;
                }
            }

            // Reactive outputs are allowed only on the main tab; the ReactiveGraphRoot driver is
            // what RebuildDSP finds when collecting outputs.
            if (entry == "@Audio-Out" || entry == "@OSC-Out" || entry == "@MIDI-Out" || entry == "@Console-Out")
            {
                if (WorkspaceTabs.SelectedIndex > 0)
                {
                    MessageBox.Show("Reactive outputs are only supported by the main tab.", "Limitation!", MessageBoxButton.OK);
                    return null;
                }

                PatchNode modulation = new PatchNode { Foreground = ReactiveNodeColor };
                var inpSock = AddInputSocket(modulation, entry.Substring(1));

                var driver = new ReactiveGraphRoot(entry);
                driver.SocketBorder.Child = inpSock;
                modulation.RootNode.Tokens.Children.Add(driver);
                modulation.RootNode.Tokens.Children.Add(new Expr { Text = entry.Substring(1) });

                return modulation;
            }
            if (entry == "@Comment")
            {
                PatchNode comment = new PatchNode { Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x50, 0x50, 0x50)) };
                comment.RootNode.Tokens.Children.Add(new MultilineExpr());
                return comment;
            }

            // Forms must stand alone on a function tab. The node wraps "Forms(", a TupleNode with
            // an extending "form" socket, and ")" inside a ReactiveGraphRoot, which
            // BuildCustomFunctions picks up.
            if (entry == "@Forms")
            {
                if (!standAlone)
                {
                    MessageBox.Show("Form nodes can't appear as attached expressions.", "Limitation!", MessageBoxButton.OK);
                    return null;
                }

                if (WorkspaceTabs.SelectedIndex < 1)
                {
                    MessageBox.Show("Can't define function forms on the main tab.", "Limitation!", MessageBoxButton.OK);
                    return null;
                }

                PatchNode formNode = new PatchNode { Foreground = ReactiveNodeColor };
                var driver = new ReactiveGraphRoot(entry);
                var inner = new ExpressionNode();
                formNode.RootNode.Tokens.Children.Add(driver);
                driver.SocketBorder.Child = inner;

                inner.Tokens.Children.Add(new Expr { Text = "Forms(" });
                var Formset = new TupleNode { templateName = "form" };
                inner.Tokens.Children.Add(Formset);
                inner.Tokens.Children.Add(new Expr { Text = ")" });

                Formset.AddExtendingInputSocket(Formset.templateName);
                return formNode;
            }
            // Each GUI control node wraps its control and exposes a single output socket.
            if (entry == "@Slider")
            {
                PatchNode slider = new PatchNode { Foreground = SpecialConvenienceNodeColor };
                slider.RootNode.Tokens.Children.Add(new GUISlider());

                var outputSocket = new PatchSocket { Type = PatchSocket.SocketType.Output, Label = "slider-value" };
                slider.OutputSockets.Children.Add(outputSocket);

                return slider;
            }
            if (entry == "@Dial")
            {
                PatchNode dial = new PatchNode { Foreground = SpecialConvenienceNodeColor };
                dial.RootNode.Tokens.Children.Add(new GUIKnobNode());

                var outputSocket = new PatchSocket { Type = PatchSocket.SocketType.Output, Label = "dial-value" };
                dial.OutputSockets.Children.Add(outputSocket);

                return dial;
            }
            if (entry == "@BPF")
            {
                PatchNode bpf = new PatchNode { Foreground = SpecialConvenienceNodeColor };
                bpf.RootNode.Tokens.Children.Add(new GUIBpfEditor());

                var outputSocket = new PatchSocket { Type = PatchSocket.SocketType.Output, Label = "point-set" };
                bpf.OutputSockets.Children.Add(outputSocket);

                return bpf;
            }
            if (entry == "@File-Locator")
            {
                PatchNode file = new PatchNode { Foreground = SpecialConvenienceNodeColor };
                file.RootNode.Tokens.Children.Add(new GUIFileSelector());

                var outputSocket = new PatchSocket { Type = PatchSocket.SocketType.Output, Label = "path" };
                file.OutputSockets.Children.Add(outputSocket);

                return file;
            }

            // Plot must stand alone on the main tab; the PlotCanvas is handed to the
            // ReactiveGraphRoot and shown in its Visualizers panel.
            if (entry == "@Plot")
            {
                if (!standAlone)
                {
                    MessageBox.Show("Plot nodes can't appear as attached expressions.", "Limitation!", MessageBoxButton.OK);
                    return null;
                }
                if (WorkspaceTabs.SelectedIndex > 0)
                {
                    MessageBox.Show("Reactive outputs are only supported by the main tab.", "Limitation!", MessageBoxButton.OK);
                    return null;
                }

                var newPlot = new PlotCanvas();

                PatchNode plot = new PatchNode { Foreground = ReactiveNodeColor };
                var inpSock = AddInputSocket(plot, entry.Substring(1));

                var proxy = new ReactiveGraphRoot(entry, newPlot);
                proxy.Visualizers.Children.Add(newPlot);
                proxy.SocketBorder.Child = inpSock;

                plot.RootNode.Tokens.Children.Add(proxy);

                return plot;
            }

            return null;
        }

        /// <summary>
        /// Expects pos at a '{' and scans until the curly depth returns to zero, skipping brackets
        /// inside quotes; the returned text includes both braces. From 0 in "{a (b)} c" it returns
        /// "{a (b)}". It throws ArgumentOutOfRangeException if the text ends first, if a ] or )
        /// closes too early, or if brackets remain open.
        /// </summary>
        private string ScanBracketContents(string text, int pos)
        {
            bool insideQuote = false;
            int square = 0, paren = 0, curly = 0;

            int bracketStart = pos;
            do
            {
                if (pos >= text.Length)
                    throw new ArgumentOutOfRangeException("Wavy Brackets", "Unexpected end of block");

                // Treat this as a separate state
                if (insideQuote == false)
                {
                    switch (text[pos])
                    {
                        case '[': square++; break;
                        case ']': square--; break;
                        case '(': paren++; break;
                        case ')': paren--; break;
                        case '{': curly++; break;
                        case '}': curly--; break;
                        case '\"': insideQuote = true; break;
                        default: break;
                    }

                }
                else if (text[pos] == '\"')
                {
                    insideQuote = false;
                }

                if (square < 0)
                    throw new ArgumentOutOfRangeException("Square Brackets", "Extraneous closing bracket");

                if (paren < 0)
                    throw new ArgumentOutOfRangeException("Parentheses", "Extraneous closing parenthesis");

                pos++;
            } while (curly > 0);

            if (paren > 0)
                throw new ArgumentOutOfRangeException("Parentheses", "Open parentheses at end of block");
            if (square > 0)
                throw new ArgumentOutOfRangeException("Square Brackets", "Open brackets at end of block");
            return text.Substring(bracketStart, pos - bracketStart);
        }

        /// <summary>
        /// Tries macros first, then splits the text into literal Expr runs, $name input sockets and
        /// {…} nested expressions, and adds one "output" socket. Any exception yields null. "($a +
        /// {sin($b)})" gives "(", input a, " + ", a detachable node built from sin($b), and ")".
        /// </summary>
        public PatchNode ParseFromExpression(String entry, Dictionary<string, Object> KnownNodes)
        {
            try
            {
                var requestSpecial = ParseSpecialPatchNode(entry, true, KnownNodes);
                if (requestSpecial != null)
                    return requestSpecial;

                if (entry.Length > 0 && entry[0] == '@')
                {
                    MessageBox.Show(String.Format("Unsupported macro node {0}", entry), "Invalid node", MessageBoxButton.OK);
                    return null;
                }

                var expression = new PatchNode { Foreground = DefaultNodeColor };

                Match io = inputs.Match(entry);
                int foundOffset = 0;
                int foundCurlyBracket = entry.IndexOf('{', foundOffset);

                while (io.Length > 0 || foundCurlyBracket >= 0)
                {

                    // Whichever comes first in the text, a brace or the next input match, is
                    // handled first.
                    if (foundCurlyBracket >= 0 && (io.Length < 1 || foundCurlyBracket < io.Index))
                    {
                        if (foundCurlyBracket - foundOffset > 0)
                        {
                            expression.RootNode.Tokens.Children.Add(new Expr { Text = entry.Substring(foundOffset, foundCurlyBracket - foundOffset) });
                        }

                        string bracketContents = ScanBracketContents(entry, foundCurlyBracket);
                        bracketContents = bracketContents.Substring(1, bracketContents.Length - 2);
                        // A bracket text that is a KnownNodes key inserts that element directly
                        // and removes the key, so each known node is used once.
                        if (KnownNodes != null && KnownNodes.ContainsKey(bracketContents))
                        {
                            expression.RootNode.Tokens.Children.Add(KnownNodes[bracketContents] as UIElement);

                            KnownNodes.Remove(bracketContents);
                        }
                        else
                        {
                            PatchNode innerNode = ParseFromExpression(bracketContents, KnownNodes);

                            if (innerNode == null) return null;
                            ExpressionNode subExpression = innerNode.RootNode;
                            (subExpression.Parent as Border).Child = null;
                            DetachableExpr innerExpr = new DetachableExpr("expr", attach: false, content: subExpression) { Foreground = expression.Foreground };
                            expression.RootNode.Tokens.Children.Add(innerExpr);
                        }

                        // Resumes after the closing brace. Input matches inside the braces were
                        // already parsed by the recursive call, so they are skipped.
                        foundOffset = foundCurlyBracket + bracketContents.Length + 2;
                        foundCurlyBracket = entry.IndexOf('{', foundOffset);

                        // skip inputs that were consumed by the bracketed expression
                        while (io.Length > 0 && io.Index < foundOffset)
                            io = io.NextMatch();
                        continue;
                    }

                    if (io.Length > 0)
                    {
                        if (io.Index - foundOffset > 0)
                        {
                            expression.RootNode.Tokens.Children.Add(new Expr { Text = entry.Substring(foundOffset, io.Index - foundOffset) });
                        }

                        // An input whose match ends in '~' is marked OutOfOrder; its label keeps
                        // the tilde, so "$x~" gets label "x~".
                        PatchSocket input = new PatchSocket { Type = PatchSocket.SocketType.Input, OutOfOrder = (entry[io.Index + io.Length - 1] == '~') };

                        input.Label = entry.Substring(io.Index + 1, io.Length - 1);
                        input.LabelPad.SetValue(Canvas.TopProperty, -20.0);
                        expression.RootNode.Tokens.Children.Add(input);
                        foundOffset = io.Index + io.Length;
                        io = io.NextMatch();
                    }
                }

                Expr remainder = new Expr();
                remainder.Text = entry.Substring(foundOffset);
                if (remainder.Text.Length > 0)
                    expression.RootNode.Tokens.Children.Add(remainder);

                var outp = new PatchSocket { Type = PatchSocket.SocketType.Output };
                outp.Label = "output";

                expression.OutputSockets.Children.Add(outp);

                return expression;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses non-empty text, then passes the result and the popup position in canvas
        /// coordinates to CompletionAction when one is set. That action may replace the node and
        /// receives null for empty or unparsable text. Any non-null result is inserted, and focus
        /// returns to the canvas.
        /// </summary>
        public void CodeEntered(String entry, Dictionary<String, Object> KnownNodes = null)
        {
            PatchNode newNode = null;
            if (entry.Length > 0)
            {
                newNode = ParseFromExpression(entry, KnownNodes);
            }
            Point workspacePos = CodeEntryCanvas.TransformToVisual(GetCurrentCanvas().View).Transform(new Point((double)CodeEntry.GetValue(Canvas.LeftProperty), (double)CodeEntry.GetValue(Canvas.TopProperty)));

            if (CodeEntry.CompletionAction != null)
                newNode = CodeEntry.CompletionAction.Invoke(newNode, workspacePos.X, workspacePos.Y);

            if (newNode != null)
                GetCurrentCanvas().InsertNode(newNode);
                
            PatchCanvasKeyInput.Focus();
        }

        /// <summary>
        /// Lists each function tab as "Header($arg1 $arg2)", taken from the output sockets of any
        /// tie node whose only Expr reads "arg". A tab "Mix" with outputs first and rest gives
        /// "Mix($first $rest)".
        /// </summary>
        private void AddWorkspaceFunctionsToDatabase(List<string> db)
        {
            foreach (var tab in WorkspaceTabs.Items.Skip(1).OfType<TabItem>())
            {
                foreach (var node in (tab.Content as UIElement).VisualDescendants().OfType<TieNode>())
                {
                    var exprs = node.VisualDescendants().OfType<Expr>().ToArray();
                    if (exprs.Count() == 1 && exprs.First().Text == "arg")
                    {
                        StringBuilder args = new StringBuilder();
                        foreach (var o in node.OutputSockets.Children.OfType<PatchSocket>())
                        {
                            args.AppendFormat(" ${0}", o.Label);
                        }
                        db.Add(String.Format("{0}({1})", tab.Header.ToString(), args.ToString().Substring(1)));
                    }
                }
            }
        }

        /// <summary>
        /// Collapses the canvases of tabs leaving the selection and stops hit testing on them, and
        /// does the reverse for the new one. Tabs are then stacked by index with the selected tab
        /// on top. The null checks let the handler run before WorkspaceTabs and PatchCanvasKeyInput
        /// are assigned.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.RemovedItems != null)
            {
                foreach (var removed in e.RemovedItems)
                {
                    UIElement c = (removed as TabItem).Content as UIElement;
                    if (c != null)
                    {
                        UIElement cv = c as PatchCanvas;
                        foreach (var removedChild in cv.VisualDescendants().OfType<Canvas>())
                        {
                            removedChild.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        cv.IsHitTestVisible = false;
                    }
                }
            }
            if (e.AddedItems != null)
            {
                foreach (var added in e.AddedItems)
                {
                    UIElement c = (added as TabItem).Content as UIElement;
                    if (c != null)
                    {
                        UIElement cv = c as PatchCanvas;
                        foreach (var addedChild in cv.VisualDescendants().OfType<Canvas>())
                        {
                            addedChild.Visibility = System.Windows.Visibility.Visible;
                        }
                        cv.IsHitTestVisible = true;
                    }
                }
            }

            int index = 0;
            if (WorkspaceTabs != null)
            {
                foreach (var tab in WorkspaceTabs.Items)
                {
                    if (index != WorkspaceTabs.SelectedIndex)
                        (tab as TabItem).SetValue(Canvas.ZIndexProperty, index);
                    else
                        (tab as TabItem).SetValue(Canvas.ZIndexProperty, WorkspaceTabs.Items.Count);
                    index++;
                }
            }
            if (PatchCanvasKeyInput != null)
                PatchCanvasKeyInput.Focus();
        }

        /// <summary>
        /// Shows the menu's first ItemsPresenter on hover; Popup_MouseLeave hides it and is also
        /// called directly with null args to close a menu after a command.
        /// </summary>
        private void Popup_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as ItemsControl).VisualDescendants().OfType<ItemsPresenter>().First().Visibility = System.Windows.Visibility.Visible;
        }

        private void Popup_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as ItemsControl).VisualDescendants().OfType<ItemsPresenter>().First().Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
