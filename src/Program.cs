/*
 * Starts the application by running an EBox form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace ObnoNo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new EBox());
        }
    }
}
