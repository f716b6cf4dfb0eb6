/*
 * Dialog content that checks a function name and an argument list as the user types, enabling OK
 * only when both fully match their regexes. Two captured flags are shared by the two TextChanged
 * handlers, so each field's handler can see whether the other field is valid. Accepted fires on
 * OK, or on Enter while OK is enabled; Canceled fires on Cancel, which also closes the parent
 * ChildWindow.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace SLPatcher
{
    public partial class TabPropertyMenu : UserControl
    {
        /// <summary>
        /// This delegate is called when the user clicks 'Accept' and function symbol and
        /// argument list is done validating.
        /// </summary>
        public delegate void AcceptedHandler();

        /// <summary>
        /// Subscribers run only after validation passes, because OK and Enter both require OKButton
        /// to be enabled.
        /// </summary>
        public event AcceptedHandler Accepted;

        /// <summary>
        /// This delegate is called when the user clicks 'Cancel'.
        /// </summary>
        public delegate void CanceledHandler();

        public event CanceledHandler Canceled;


        /// <summary>
        /// A new menu starts with "MyFunction" as its symbol.
        /// </summary>
        public static readonly DependencyProperty FunctionSymbolProperty =
            DependencyProperty.Register("FunctionSymbol", typeof(string), typeof(TabPropertyMenu),
            new PropertyMetadata("MyFunction"));


        public string FunctionSymbol
        {
            get { return GetValue(FunctionSymbolProperty) as string; }
            set { SetValue(FunctionSymbolProperty, value); }
        }

        public TabPropertyMenu()
        {
            InitializeComponent();

            // Takes care of this automatically
            CancelButton.Click += (a, b) =>
            {
                (Parent as ChildWindow).Close();
            };

            // OK needs both fields valid; each handler sees only its own field.
            bool nameValid = true, argsValid = true;

            NameEntry.TextChanged += (a, b) =>
            {
                TextBox entryField = a as TextBox;

                MatchCollection r = MainPage.SymbolRegex.Matches(entryField.Text);

                // Full-match test: exactly one match, starting at index 0 and covering the whole
                // text; if the regex matched "foo" and "bar" in "foo bar", Count 2 would fail it.
                nameValid = r.Count == 1 && r[0].Index == 0 && r[0].Length == entryField.Text.Length;
                if (nameValid)
                {
                    // A valid name enables OK only if the argument field is valid too; a failing
                    // field disables OK regardless of the other.
                    OKButton.IsEnabled = argsValid;
                    // Valid text is semi-transparent white; invalid text below is opaque red.
                    entryField.Foreground = new SolidColorBrush(Color.FromArgb(0xa0, 0xff, 0xff, 0xff));
                }
                else
                {
                    OKButton.IsEnabled = false;
                    entryField.Foreground = new SolidColorBrush(Color.FromArgb(0xff, 0xff, 0x40, 0x40));
                }

            };

            ArgEntry.TextChanged += (a, b) =>
            {
                TextBox entryField = a as TextBox;

                // Same full-match rule with the argument-list regex; empty text passes only if
                // that regex yields one zero-length match at index 0.
                MatchCollection r = MainPage.ArgListValidatorRegex.Matches(ArgEntry.Text);

                argsValid = r.Count == 1 && r[0].Index == 0 && r[0].Length == entryField.Text.Length;
                if (argsValid)
                {
                    OKButton.IsEnabled = nameValid;
                    entryField.Foreground = new SolidColorBrush(Color.FromArgb(0xa0, 0xff, 0xff, 0xff));
                }
                else
                {
                    OKButton.IsEnabled = false;
                    entryField.Foreground = new SolidColorBrush(Color.FromArgb(0xff, 0xff, 0x40, 0x40));
                }
            };

            OKButton.Click += (a, b) =>
            {
                if (Accepted != null) 
                    Accepted();
            };

            // A second Cancel handler; a click runs both, the close handler first since it was
            // registered first.
            CancelButton.Click += (a, b) =>
            {
                if (Canceled != null) 
                    Canceled();
            };

            // Enter acts as OK but keeps the same enabled check, so invalid input cannot be
            // accepted from the keyboard.
            NameEntry.KeyDown += (a, keyevt) =>
            {
                if (keyevt.Key == System.Windows.Input.Key.Enter && OKButton.IsEnabled && Accepted != null)
                    Accepted();
            };

            ArgEntry.KeyDown += (a, keyevt) =>
            {
                if (keyevt.Key == System.Windows.Input.Key.Enter && OKButton.IsEnabled && Accepted != null)
                    Accepted();
            };
        }
    }
}
