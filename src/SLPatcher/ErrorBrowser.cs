namespace SLPatcher
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media.Animation;

    public partial class ErrorBrowser : UserControl
    {
        const double passiveErrorOpacity = 0.2;
        const double activeErrorOpacity = 1.0;

        public ErrorBrowser()
        {
            InitializeComponent();
            Tree.SelectedItemChanged += delegate(object src, RoutedPropertyChangedEventArgs<object> evt)
            {
                ErrorNode node;
                // Only errors with an empty SourceFile are mapped back to a PatchNode through
                // SourcePos; errors from any other file leave the highlight unchanged.
                if((node=evt.NewValue as ErrorNode)!=null && node.SourceFile=="")
                {
                    // Dims the previously highlighted node first, so at most one node shows full
                    // opacity at a time.
                    if (focusNode != null)
                        focusNode.ErrorIndicator.Opacity = passiveErrorOpacity;
                    MainPage page = MainPage.Singleton;
                    focusNode = page.GetErrorNode(node.SourcePos);
                    if (focusNode != null)
                    {
                        // Captured before centering because CenterOnNode may move keyboard focus;
                        // it is given back once the view has moved.
                        var oldFocus = FocusManager.GetFocusedElement();
                        page.CenterOnNode(focusNode);
                        focusNode.ErrorIndicator.Opacity = activeErrorOpacity;

                        // Restore the original focus after centering on the node.
                        (oldFocus as Control).Focus();
                    }
                }
            };

            CloseButton.Click += (s, e) => Dismiss();
            // Expands the first top-level item whenever containers are prepared, so the first
            // error opens without a click.
            Tree.ContainerPrepared += delegate(object src, ContainerPreparedEventArgs evt)
            {
                (Tree.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem).IsExpanded = true;
            };
        }

        /// <summary>
        /// The PatchNode currently shown at activeErrorOpacity, or null when none is.
        /// </summary>
        PatchNode focusNode = null;


        // Flags all error node in nodes that map to PatchNodes (not other ErrorNodes) with an "opacity" opacity level.
        // Also flags any PatchNodes for causes of errors in nodes (such as specialization failures)
        public void SetErrorIndicator(IEnumerable<object> nodes, double opacity, IEnumerable<object> parents=null)
        {
            // Callers at the top level pass no parents, so an empty sequence stands in and Concat
            // below always has something to extend.
            if (parents == null)
                parents = new object[0];
            // Items that are not ErrorNode are skipped.
            foreach(var anode in nodes)
            {
                ErrorNode node;

                if ((node = anode as ErrorNode) != null)
                {
                    // Causes are walked before the failure's own node, so nested failures get the
                    // same opacity as their parent. A failure read without Causes has none to walk.
                    if (node is SpecializationFailure && (node as SpecializationFailure).Causes != null)
                        SetErrorIndicator((node as SpecializationFailure).Causes, opacity, new object[]{anode}.Concat(parents));
                    PatchNode pnode = MainPage.Singleton.GetErrorNode(node.SourcePos);
                    if (pnode != null)
                        pnode.ErrorIndicator.Opacity = opacity;
                }
            }
        }

        // Shows a tree of error nodes in a readable form.
        public void SetSpecializationError(ErrorReport report)
        {
            // Clears the indicators of any earlier report before the new one is bound, so stale
            // highlights never remain.
            Dismiss();
            this.Visibility = Visibility.Visible;
            Tree.ItemsSource = report.Errors;


            // Every node named by the report starts dimmed; selecting an entry raises only that
            // one to full opacity.
            SetErrorIndicator(report.Errors, passiveErrorOpacity);
        }



        public void Dismiss()
        {
            if(Tree.ItemsSource!=null)
            {
                // ItemsSource is copied into a list because SetErrorIndicator takes
                // IEnumerable<object> while ItemsSource is non-generic.
                List<object> l = new List<object>();
                foreach(var n in Tree.ItemsSource)
                    l.Add(n);
                // Opacity 0 hides the indicators entirely, unlike the passive level used while the
                // browser is open.
                SetErrorIndicator(l, 0.0);
            }
            this.Visibility = Visibility.Collapsed;
        }
    }
}
