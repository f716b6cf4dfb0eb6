/*
 * Pop-up code entry box with autocompletion. Setup places and opens it and stores the client,
 * cancel text, known-node dictionary and post-process action. Each text change splits the token
 * before the caret into a colon-terminated package path and a filter, sets a category label and
 * refills the list from CodeCompletions. Tab, Enter, arrows and list clicks insert or commit
 * completions. Commit, cancel and focus loss all go through Complete, which clears the client so
 * only the first result reaches it after each Setup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Linq;

namespace SLPatcher
{
    public partial class CodeEntryControl : UserControl
    {
        /// <summary>
        /// Candidate entries in full path form; an entry ending in ':' is treated as a package that
        /// can be opened rather than committed.
        /// </summary>
        public List<string> CodeCompletions = new List<string>();
        /// <summary>
        /// Stored by Setup as CompletionAction; when no action is given it defaults to
        /// PlacementPostProcess.
        /// </summary>
        public delegate PatchNode PostProcessNode(PatchNode node, double menuX, double menuY);
        /// <summary>
        /// Non-null only between Setup and the first Complete.
        /// </summary>
        private CodeEntryClient client;
        private string WhenCanceled = "";
        public Dictionary<string, object> KnownNodes;
        public PostProcessNode CompletionAction;

        /// <summary>
        /// Token characters are letters, digits and ! # + - ?; for example "-" counts but ":" does
        /// not.
        /// </summary>
        public static bool IsTokenChar(char c) {
            if (Char.IsLetterOrDigit(c))
                return true;
            switch (c) {
                case '!':
                case '#':
                case '+':
                case '-':
                case '?':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks left from startPos while the previous character is a token character or allowed
        /// punctuation, and returns the new start. For "math:sin" with the caret at 8 it returns 5,
        /// or 0 if ':' is allowed.
        /// </summary>
        public int SeekBack(string text, int startPos, char[] allowedPunctuation) {
            while (startPos > 0 && (allowedPunctuation.Contains(text[startPos - 1]) || IsTokenChar(text[startPos - 1]))) {
                startPos -= 1;
            }
            return startPos;
        }

        public int SeekToTokenStart(string text, int startPos) {
            // ':' is not allowed here, so Tab and Enter replace only the part after the last
            // colon, which matches list items that have the path stripped.
            return SeekBack(text, startPos, "#$@".ToCharArray());
        }

        private void Complete(string entry, Dictionary<string, object> Known) {
            if (client == null)
                return;
            client.CodeEntered(entry, Known);
            // Clearing the client makes any later Complete call, such as a focus loss after Enter,
            // do nothing.
            client = null;
        }
        
        public CodeEntryControl() {
            InitializeComponent();
            // A closed entry is faded out but would still take the mouse from the canvas beside it.
            IsEnabledChanged += (src, e) => IsHitTestVisible = IsEnabled;
            // Path typed before the last colon; the text handler sets it and the selection handler
            // reads it.
            var ActualPath = "";
            // Turned off while the arrow keys move the highlight, so browsing the list does not
            // commit an entry.
            var enableSelection = true;
            Completions.SelectionChanged += delegate(object src, SelectionChangedEventArgs e) {
                if (Completions.SelectedItem != null && enableSelection) {
                    var sel = Completions.SelectedItem.ToString();

                    // Picking a package rewrites the whole text to path plus package and keeps the
                    // box open; the resulting text change then lists that package's contents. Any
                    // other item is committed with its full path.
                    if (sel.Length > 0 && sel[sel.Length - 1] == ':') {
                        TextEntry.Text = ActualPath + sel;
                        TextEntry.Select(TextEntry.Text.Length, 0);
                        TextEntry.Focus();
                        IsEnabled = true;
                    } else if (sel.Length > 0) {
                        Complete(ActualPath + Completions.SelectedItem.ToString(), KnownNodes);
                    }
                }
            };
            TextEntry.TextChanged += delegate(object src, TextChangedEventArgs e) {
                TextBox textBox = src as TextBox;
                var path = "";
                
                // The token runs back from the caret over token characters and : # = > < @ $.
                var Text = textBox.Text.Substring(SeekBack(textBox.Text, textBox.SelectionStart, ":#=><@$".ToCharArray()));

                // The substring also reaches past the caret, so it is cut at the first space, ')'
                // or ']'.
                if (Text.IndexOfAny(" )]".ToCharArray()) >= 0) {
                    Text = Text.Substring(0, Text.IndexOfAny(" )]".ToCharArray()));
                }

                var lastColon = Text.LastIndexOf(':');
                // For example "str:le" gives path "str:", filter "le" and the label "[STR]".
                if (lastColon >= 0) {
                    path = Text.Substring(0, lastColon + 1);
                    Text = Text.Substring(lastColon + 1);
                    PackagePath.Text = '[' + path.Substring(0, lastColon).ToUpper() + ']';
				} else {
				    // Without a colon, the first character chooses a descriptive label, and
				    // anything unmatched counts as global.
				    if (Text.Length > 0) {
        					 if (Text[0] == '@') {
        					 	PackagePath.Text = "User interface node";
				    	} else if (Text[0] == '\'') {
				            PackagePath.Text = "Anonymous function";
				    	} else if (Text[0] == '#') {
				            PackagePath.Text = "Invariant constant";
				    	} else if (Char.IsDigit(Text[0])) {
				            PackagePath.Text = "Numeric constant";
				    	} else if (Text[0] == '"') {
				            PackagePath.Text = "String literal";
				    	} else if (Text.Contains("=>")) {
				            PackagePath.Text = "Lambda arrow";
				    	} else if (Text[0] == '(') {
				    		PackagePath.Text = "Tuple";
				    	} else if (Text[0] == '[') {
				    		PackagePath.Text = "List";
				    	} else{
				    		PackagePath.Text = "[GLOBAL]";
				    	}
        			} else {
        				PackagePath.Text = "[GLOBAL]";
        			}
				}
                // Bracketed package labels are shown upright, and descriptive labels in italics.
                if (PackagePath.Text[0] == '[') {
                    PackagePath.FontStyle = FontStyles.Normal;
                } else {
                    PackagePath.FontStyle = FontStyles.Italic;
                }

                ActualPath = path;
                Completions.Items.Clear();

                foreach (var s in FilterList(path, Text)) {
                    // Items are listed without the path prefix, since the path stays in the text
                    // box.
                    Completions.Items.Add(s.Substring(path.Length));
                }
            };
            TextEntry.LostFocus += delegate(object src, RoutedEventArgs e) {
                // The edit ends only when the newly focused element is not inside this control, so
                // clicking the completion list keeps it open.
                if (this.VisualDescendants().FirstOrDefault(elem => elem == FocusManager.GetFocusedElement()) == null) {
                    EndEdit(src, e);
                }
            };

            this.TextEntry.KeyDown += delegate(object src, KeyEventArgs e) {
                if (e.Key == System.Windows.Input.Key.Tab) {
                    if (Completions.Items.Count > 0) {
                        int selected = Completions.SelectedIndex;

                        // With no highlighted item, Tab takes the first one, which FilterList
                        // ranks as the best match.
                        if (selected < 0) {
                            selected = 0;
                        }

                        int tokepos = SeekToTokenStart(TextEntry.Text, TextEntry.SelectionStart);
                        // The token from its start up to the caret is replaced by the completion,
                        // and the text after the caret is kept.
                        TextEntry.Text = TextEntry.Text.Substring(0, tokepos) + (string)Completions.Items[selected] + TextEntry.Text.Substring(TextEntry.SelectionStart);
                        if (tokepos == 0) {
                            TextEntry.Select(tokepos + TextEntry.Text.Length, 0);
                        } else {
                            // The inserted completion is left selected, so the next keystroke
                            // overwrites it.
                            TextEntry.Select(tokepos, Completions.Items[selected].ToString().Length);
                        }
                    }

                    // Tab is always consumed, so focus never leaves the box through it.
                    e.Handled = true;
					return;
                }

                
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    // Escape delivers the cancel text set in Setup, together with the known nodes.
                    Complete(WhenCanceled, KnownNodes);
					IsEnabled = false;
					FadeOut.Begin();
					return;
                }

                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    e.Handled = true;
                    if (Completions.SelectedItem != null) {
                        var tokepos = SeekToTokenStart(TextEntry.Text, TextEntry.SelectionStart);
                        TextEntry.Text = TextEntry.Text.Substring(0, tokepos) + Completions.SelectedItem.ToString() + TextEntry.Text.Substring(TextEntry.SelectionStart);
                        TextEntry.Select(tokepos + TextEntry.Text.Length, 0);
                    }
                    // An empty text, or one ending in ':' (an open package), keeps the box open;
                    // anything else is committed and the box fades out.
                    if (TextEntry.Text.Length > 0 && TextEntry.Text[TextEntry.Text.Length - 1] != ':') {
                        if (client != null)
                            Complete(TextEntry.Text, KnownNodes);
                        IsEnabled = false;
                        FadeOut.Begin();
                        return;
                    }
                } else if (e.Key == System.Windows.Input.Key.Down) {
                    enableSelection = false;
                    // The highlight stops at the last item instead of wrapping around.
                    if (Completions.SelectedIndex < 0 && Completions.Items.Any()) {
                        Completions.SelectedIndex = 0;
                    } else if (Completions.SelectedIndex < Completions.Items.Count() - 1) {
                        Completions.SelectedIndex += 1;
                    }
                    enableSelection = true;
                    return;
                } else if (e.Key == System.Windows.Input.Key.Up) {
                    enableSelection = false;
                    if (Completions.SelectedIndex < 0 && Completions.Items.Any()) {
                        Completions.SelectedIndex = 0;
                    } else if (Completions.SelectedIndex > 0) {
                        Completions.SelectedIndex -= 1;
                    }
                    enableSelection = true;
                    return;
                } else if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right) {
                    enableSelection = false;
                    // Horizontal caret movement drops the highlight, so Enter then commits only
                    // the typed text.
                    this.Completions.SelectedItem = null;
                    enableSelection = true;
                    return;
                }
                // Other keys stay unhandled so the TextBox processes them normally.
                e.Handled = false;
            };
        }

        /// <summary>
        /// Centers the node on the point. For example, a 100 by 40 node placed at (300, 200) gets
        /// Left 250 and Top 180.
        /// </summary>
        private static PatchNode PlacementPostProcess(PatchNode node, double x, double y) {
            if (node != null) {
                node.SetValue(Canvas.TopProperty, y - node.ActualHeight / 2);
                node.SetValue(Canvas.LeftProperty, x - node.ActualWidth / 2);
            }
            return node;
        }
        
        public void Setup(CodeEntryClient c, string filter, double X, double Y, Dictionary<string, object> known = null, string cancelEntry = "", PostProcessNode action = null) {
            if (action == null)
                action = PlacementPostProcess;
            WhenCanceled = cancelEntry;
            this.KnownNodes = known;
            this.CompletionAction = action;
            SetValue(Canvas.LeftProperty, X);
            SetValue(Canvas.TopProperty, Y);
            // Setting a different text first raises TextChanged even when filter equals the
            // current text, so the completion list is always rebuilt.
            TextEntry.Text = filter + " ";
            TextEntry.Text = filter;
            client = c;
            // Enabling also restores hit testing through the IsEnabledChanged handler above.
            IsEnabled = true;
            TextEntry.Focus();
            TextEntry.Select(filter.Length, 0);
            FadeIn.Begin();
        }
        
        /// <summary>
        /// Cancels an open entry with an empty entry and a null dictionary; does nothing when no
        /// entry is open.
        /// </summary>
        public void EndEdit(object sender, RoutedEventArgs e) {
            if (!IsEnabled)
                return;
            Complete("", null);
            IsEnabled = false;
            FadeOut.Begin();
        }

        private IEnumerable<string> FilterList(string path, string filter) {
            // Matches the path prefix plus a case-insensitive substring of filter after it. OrderBy
            // is stable and the second call takes precedence, so match position sorts first. Among
            // ties, direct child packages (one trailing ':') come first. For filter "s", "str:"
            // and "sin" come before "abs".
            return CodeCompletions.Where(s => s.Length > path.Length && s.Substring(0, path.Length).Equals(path) && s.IndexOf(filter, path.Length, StringComparison.CurrentCultureIgnoreCase) >= 0).Distinct().OrderBy(s => s.Last()==':' && s.Substring(path.Length).Count(c => c==':')==1?0:1).OrderBy(s => s.IndexOf(filter, path.Length, StringComparison.CurrentCultureIgnoreCase));
        }
    }
}
