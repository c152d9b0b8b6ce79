/*
 * Ties a WebSocketServerDaemon to the form's lifetime. It is built after InitializeComponent
 * because it needs the created controls, started on Load, given each CTI event, and closed when
 * the form closes.
 */
using System;
using System.Windows.Forms;

namespace SoftPhone
{
    public partial class MainForm : Form
    {
        private WebSocketServerDaemon daemon;

        public MainForm()
        {
            InitializeComponent();
            daemon = new WebSocketServerDaemon(Program.WEBSOCKET_PORT, axNXCAPI3X1, axNXCAPI3XEvt1);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            daemon.Run();
        }

        // CTI 이벤트
        private void axNXCAPI3XEvt1_CTIEvent(object sender, int nEvtKind)
        {
            daemon.CheckEvent(nEvtKind);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            daemon.Close();
        }
    }
}
