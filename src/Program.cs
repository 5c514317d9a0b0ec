/*
 * Runs the Windows Forms message loop on a jvnotifyIcon built from the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace jvnotify
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new jvnotifyIcon(args));
        }
    }
}
