namespace WebPatrolServer8
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.list = new System.Windows.Forms.ListView();
            this.colRoute = new System.Windows.Forms.ColumnHeader();
            this.colTime = new System.Windows.Forms.ColumnHeader();
            this.colFrom = new System.Windows.Forms.ColumnHeader();
            this.colData = new System.Windows.Forms.ColumnHeader();
            this.colLength = new System.Windows.Forms.ColumnHeader();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // list
            // 
            this.list.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colRoute,
            this.colTime,
            this.colFrom,
            this.colData,
            this.colLength});
            this.list.Dock = System.Windows.Forms.DockStyle.Fill;
            this.list.FullRowSelect = true;
            this.list.Name = "list";
            this.list.View = System.Windows.Forms.View.Details;
            this.colRoute.Text = "Route";
            this.colTime.Text = "Time";
            this.colTime.Width = 130;
            this.colFrom.Text = "From";
            this.colFrom.Width = 120;
            this.colData.Text = "Data";
            this.colData.Width = 500;
            this.colLength.Text = "Length";
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            this.notifyIcon.Text = "Web Patrol Server 8";
            this.notifyIcon.Visible = true;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(900, 480);
            this.Controls.Add(this.list);
            this.Name = "MainForm";
            this.Text = "Web Patrol Server 8";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListView list;
        private System.Windows.Forms.ColumnHeader colRoute;
        private System.Windows.Forms.ColumnHeader colTime;
        private System.Windows.Forms.ColumnHeader colFrom;
        private System.Windows.Forms.ColumnHeader colData;
        private System.Windows.Forms.ColumnHeader colLength;
        private System.Windows.Forms.NotifyIcon notifyIcon;
    }
}
