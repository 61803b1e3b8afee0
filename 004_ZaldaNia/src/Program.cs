/*
 * Starts the Windows Forms app and opens its main form, unless another process with the same name
 * is already running.
 */
namespace ZaldaNia
{
    using System;
    using System.Windows.Forms;
    using System.Diagnostics;

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string procName = Process.GetCurrentProcess().ProcessName;
            Process[] pro = Process.GetProcessesByName(procName);

            // The list includes this process too, so a length above one means another instance is
            // already running.
            if (pro.Length > 1)
            {
                MessageBox.Show("Chương trình đã chạy rồi");
                Application.Exit();
            }
            else
            {
                Application.Run(new ZaldaNia.GaldevioGatewayFormView());
            }
        }
    }
}
