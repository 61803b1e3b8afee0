/*
 * Starts the SetUp_Agas2 form on an STA thread with visual styles and GDI+ text defaults.
 */
using System;
using System.Windows.Forms;

namespace SetUp_Agas2
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetUp_Agas2());
        }
    }
}
