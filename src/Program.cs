using System;
using System.Windows.Forms;

namespace AldeZo
{
    static class Program
    {
        /// <summary>
        /// Starts the window. The argument EUU starts the end user mode.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, "EUU", StringComparison.OrdinalIgnoreCase)) EUU_Mode.EUU_Flag_Enable = true;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
