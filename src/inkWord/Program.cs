/*
 * Runs the board window's message loop on an STA thread, first giving it the first command-line
 * argument, if there is one, as schoolUrl.
 */
using System;
using System.Windows.Forms;
using WebBoardWindow;

namespace inkWord
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            WebBoardForm webBoardForm = new WebBoardForm();
            if (args.Length > 0)
            {
                webBoardForm.schoolUrl = args[0];
            }
            Application.Run(webBoardForm);
        }
    }
}
