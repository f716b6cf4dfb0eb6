/*
 * Silverlight application entry point. The constructor hooks startup, exit and unhandled-exception
 * events before loading its XAML. Startup shows MainPage and writes each init parameter to the
 * console. Unhandled exceptions raised outside a debugger are marked handled and passed to the
 * hosting page as a JavaScript Error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SLPatcher
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // display the main page
            this.RootVisual = new MainPage();

            Console.WriteLine("InitParams");
            // Each init parameter is printed as "key:value" on its own line.
            foreach (var kvp in e.InitParams)
            {
                Console.Write("{0}:{1}\n", kvp.Key, kvp.Value);
            }
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        // If an unhandled exception occurs, display an error message
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached, the exception stays unhandled so the debugger can break on
            // it.
            if (!System.Diagnostics.Debugger.IsAttached) {

                // Display the error to the user
                e.Handled = true;
                // The report runs later on the dispatcher rather than inside the exception event.
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    ReportErrorToDOM(e);
                });
            }
        }

        // Report an error to the DOM
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                var errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Backslashes are doubled first so the "\\n" inserted afterwards is not escaped
                // again. Double quotes become single quotes so the JavaScript string literal stays
                // closed. CRLF is replaced before the lone forms so one line break yields one \n;
                // for example "a\r\nb" becomes a\nb.
                errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
                // Any failure while evaluating in the page is swallowed by the empty catch below.
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
