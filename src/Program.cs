/*
 * Starts the program: one OnePortViewer window runs the message loop until closed.
 */
using System;
using System.Windows.Forms;

namespace OnePortViewer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new OnePortViewer());
        }
    }
}
