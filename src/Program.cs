/*
 * Entry point that sets Windows Forms rendering defaults, then runs MainForm on an STA thread
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace SoftPhone
{
    static class Program
    {
        // 웹 페이지가 접속하는 WebSocket 포트
        public const int WEBSOCKET_PORT = 8181;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
