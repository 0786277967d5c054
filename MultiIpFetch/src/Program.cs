using System;
using System.Windows.Forms;

namespace MultiIpFetch
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // These settings must precede creating the first window to take effect.
#if NETCOREAPP3_0_OR_GREATER
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
