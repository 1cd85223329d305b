/*
 * Starts the technician's viewer: the Client form asks for the session and runs it.
 */
using System;
using System.Windows.Forms;

namespace RemoteSupport.Client
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Client());
        }
    }
}
