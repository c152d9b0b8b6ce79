namespace SoftPhone
{
    partial class MainForm
    {
        private AxNXCAPI3XLib.AxNXCAPI3X axNXCAPI3X1;
        private AxNXCAPI3XLib.AxNXCAPI3XEvt axNXCAPI3XEvt1;

        private void InitializeComponent()
        {
            this.axNXCAPI3X1 = new AxNXCAPI3XLib.AxNXCAPI3X();
            this.axNXCAPI3XEvt1 = new AxNXCAPI3XLib.AxNXCAPI3XEvt();
            this.SuspendLayout();
            // 
            // axNXCAPI3X1
            // 
            this.axNXCAPI3X1.Location = new System.Drawing.Point(12, 12);
            this.axNXCAPI3X1.Name = "axNXCAPI3X1";
            this.axNXCAPI3X1.Size = new System.Drawing.Size(32, 32);
            // 
            // axNXCAPI3XEvt1
            // 
            this.axNXCAPI3XEvt1.Location = new System.Drawing.Point(50, 12);
            this.axNXCAPI3XEvt1.Name = "axNXCAPI3XEvt1";
            this.axNXCAPI3XEvt1.Size = new System.Drawing.Size(32, 32);
            this.axNXCAPI3XEvt1.CTIEvent += new AxNXCAPI3XLib.CTIEventHandler(this.axNXCAPI3XEvt1_CTIEvent);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(284, 101);
            this.Controls.Add(this.axNXCAPI3X1);
            this.Controls.Add(this.axNXCAPI3XEvt1);
            this.Name = "MainForm";
            this.Text = "SoftPhone";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }
    }
}
