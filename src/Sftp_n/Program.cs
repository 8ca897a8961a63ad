using System;
using System.Windows.Forms;

namespace Sftp_n
{
    static class Program
    {
        /// <summary>
        /// Form1_Load reads the command line itself.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
