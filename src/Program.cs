/*
 * Entry point: it needs exactly two arguments, the application path and its current version, and
 * passes them to the update form; any other count only shows an error message.
 */
using System;
using System.Windows.Forms;

namespace GMusicBoxUpdater
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length == 2)
            {
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new frmUpdate(args[0], args[1]));
            }
            else MessageBox.Show("参数无效！");
        }
    }
}
