/*
 * Starts the program on an STA thread, enables visual styles and runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace AlneVel
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
