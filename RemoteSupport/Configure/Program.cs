/*
 * Starts the configuration tool. It first registers a handler that shows the message of any
 * unhandled exception in an error dialog, then sets up visual styles and runs the Configure form
 * on the UI thread.
 */
using System;
using System.Windows.Forms;
using RemoteSupport.Configure.Properties;

namespace RemoteSupport.Configure
{
    internal static class Program
    {
        #region Methods

        /// <summary>
        /// Application entry point
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Setup unhandled exception handler
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;

            // Both settings must come before the first window is created, which is why they
            // precede Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Configure());
        }

        /// <summary>
        /// Unhandled exception handler, displays a dialog detailing the exception
        /// </summary>
        /// <param name="sender">The source of the unhandled exception event</param>
        /// <param name="e">The unhandled exception event arguments</param>
        private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, and the cast assumes it holds an Exception.
            var exception = (Exception) e.ExceptionObject;
            MessageBox.Show(exception.Message, Resources.ConfigureCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #endregion
    }
}
