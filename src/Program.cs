using System;
using System.Windows.Forms;

namespace RensaRen.FirmwareFlasher
{
    internal static class Program
    {
        /// <summary>
        /// With no arguments the main window runs. "--self-test &lt;report path&gt;" runs the
        /// offline checks instead and returns their exit code.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--self-test")
            {
                return SelfTestRunner.Run(args[1]);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
