namespace WebPatrolServer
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
            this.colSpotCard = new System.Windows.Forms.ColumnHeader();
            this.colSpotName = new System.Windows.Forms.ColumnHeader();
            this.colPersonCard = new System.Windows.Forms.ColumnHeader();
            this.colPersonName = new System.Windows.Forms.ColumnHeader();
            this.colPatrolTime = new System.Windows.Forms.ColumnHeader();
            this.colData = new System.Windows.Forms.ColumnHeader();
            this.colLength = new System.Windows.Forms.ColumnHeader();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.infoBox = new System.Windows.Forms.ListBox();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // list
            // 
            this.list.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colRoute,
            this.colTime,
            this.colFrom,
            this.colSpotCard,
            this.colSpotName,
            this.colPersonCard,
            this.colPersonName,
            this.colPatrolTime,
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
            this.colSpotCard.Text = "Spot card";
            this.colSpotCard.Width = 80;
            this.colSpotName.Text = "Spot";
            this.colSpotName.Width = 100;
            this.colPersonCard.Text = "Person card";
            this.colPersonCard.Width = 80;
            this.colPersonName.Text = "Person";
            this.colPersonName.Width = 100;
            this.colPatrolTime.Text = "Patrol time";
            this.colPatrolTime.Width = 130;
            this.colData.Text = "Data";
            this.colData.Width = 300;
            this.colLength.Text = "Length";
            // 
            // checkBox1
            // 
            this.checkBox1.Checked = true;
            this.checkBox1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Text = "Auto scroll";
            // 
            // infoBox
            // 
            this.infoBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.infoBox.Height = 120;
            this.infoBox.Name = "infoBox";
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            this.notifyIcon.Text = "Web Patrol Server";
            this.notifyIcon.Visible = true;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(1000, 560);
            this.Controls.Add(this.list);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.infoBox);
            this.Name = "MainForm";
            this.Text = "Web Patrol Server";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListView list;
        private System.Windows.Forms.ColumnHeader colRoute;
        private System.Windows.Forms.ColumnHeader colTime;
        private System.Windows.Forms.ColumnHeader colFrom;
        private System.Windows.Forms.ColumnHeader colSpotCard;
        private System.Windows.Forms.ColumnHeader colSpotName;
        private System.Windows.Forms.ColumnHeader colPersonCard;
        private System.Windows.Forms.ColumnHeader colPersonName;
        private System.Windows.Forms.ColumnHeader colPatrolTime;
        private System.Windows.Forms.ColumnHeader colData;
        private System.Windows.Forms.ColumnHeader colLength;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.ListBox infoBox;
        private System.Windows.Forms.NotifyIcon notifyIcon;
    }
}
