using System;
using System.Windows.Forms;

namespace AuthorItConverter
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AuthorItConverterForm());
        }
    }
}
