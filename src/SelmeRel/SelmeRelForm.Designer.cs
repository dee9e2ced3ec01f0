namespace SelmeRel {

    partial class SelmeRelForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip notifyIconContextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serverToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ServerStartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ServerStopToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem virtualChannelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startVCServerMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopVCServerMenuItem;
        private System.Windows.Forms.ToolStripMenuItem OpenInstallationFolderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openLogsFolderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem addVCPluginRegistryValuesToolStripMenuItem;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyIconContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.serverToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ServerStartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ServerStopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.virtualChannelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startVCServerMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopVCServerMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.OpenInstallationFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openLogsFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.addVCPluginRegistryValuesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIconContextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.notifyIconContextMenuStrip;
            this.notifyIcon.Text = "T-Pro Connect";
            this.notifyIcon.Visible = true;
            // 
            // notifyIconContextMenuStrip
            // 
            this.notifyIconContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem,
            this.restartToolStripMenuItem,
            this.serverToolStripMenuItem,
            this.virtualChannelToolStripMenuItem,
            this.OpenInstallationFolderToolStripMenuItem,
            this.openLogsFolderToolStripMenuItem,
            this.addVCPluginRegistryValuesToolStripMenuItem});
            this.notifyIconContextMenuStrip.Name = "notifyIconContextMenuStrip";
            this.notifyIconContextMenuStrip.Size = new System.Drawing.Size(230, 180);
            this.notifyIconContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.notifyIconContextMenuStrip_Opening);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(279, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(279, 22);
            this.restartToolStripMenuItem.Text = "Restart";
            this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // serverToolStripMenuItem
            // 
            this.serverToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ServerStartToolStripMenuItem,
            this.ServerStopToolStripMenuItem});
            this.serverToolStripMenuItem.Name = "serverToolStripMenuItem";
            this.serverToolStripMenuItem.Size = new System.Drawing.Size(279, 22);
            this.serverToolStripMenuItem.Text = "Local Server";
            this.serverToolStripMenuItem.Visible = false;
            // 
            // ServerStartToolStripMenuItem
            // 
            this.ServerStartToolStripMenuItem.Name = "ServerStartToolStripMenuItem";
            this.ServerStartToolStripMenuItem.Size = new System.Drawing.Size(98, 22);
            this.ServerStartToolStripMenuItem.Text = "Start";
            this.ServerStartToolStripMenuItem.Click += new System.EventHandler(this.ServerStartToolStripMenuItem_Click);
            // 
            // ServerStopToolStripMenuItem
            // 
            this.ServerStopToolStripMenuItem.Name = "ServerStopToolStripMenuItem";
            this.ServerStopToolStripMenuItem.Size = new System.Drawing.Size(98, 22);
            this.ServerStopToolStripMenuItem.Text = "Stop";
            this.ServerStopToolStripMenuItem.Click += new System.EventHandler(this.ServerStopToolStripMenuItem_Click);
            // 
            // virtualChannelToolStripMenuItem
            // 
            this.virtualChannelToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startVCServerMenuItem,
            this.stopVCServerMenuItem});
            this.virtualChannelToolStripMenuItem.Name = "virtualChannelToolStripMenuItem";
            this.virtualChannelToolStripMenuItem.Size = new System.Drawing.Size(279, 22);
            this.virtualChannelToolStripMenuItem.Text = "Virtual Channel";
            this.virtualChannelToolStripMenuItem.Visible = false;
            // 
            // startVCServerMenuItem
            // 
            this.startVCServerMenuItem.Name = "startVCServerMenuItem";
            this.startVCServerMenuItem.Size = new System.Drawing.Size(98, 22);
            this.startVCServerMenuItem.Text = "Start";
            this.startVCServerMenuItem.Click += new System.EventHandler(this.startVCServerMenu);
            // 
            // stopVCServerMenuItem
            // 
            this.stopVCServerMenuItem.Name = "stopVCServerMenuItem";
            this.stopVCServerMenuItem.Size = new System.Drawing.Size(98, 22);
            this.stopVCServerMenuItem.Text = "Stop";
            this.stopVCServerMenuItem.Click += new System.EventHandler(this.stopVCServerMenu);
            // 
            // OpenInstallationFolderToolStripMenuItem
            // 
            this.OpenInstallationFolderToolStripMenuItem.Name = "OpenInstallationFolderToolStripMenuItem";
            this.OpenInstallationFolderToolStripMenuItem.Size = new System.Drawing.Size(279, 22);
            this.OpenInstallationFolderToolStripMenuItem.Text = "Open installation folder";
            this.OpenInstallationFolderToolStripMenuItem.Visible = false;
            this.OpenInstallationFolderToolStripMenuItem.Click += new System.EventHandler(this.OpenInstallationFolderToolStripMenuItem_Click);
            // 
            // openLogsFolderToolStripMenuItem
            // 
            this.openLogsFolderToolStripMenuItem.Name = "openLogsFolderToolStripMenuItem";
            this.openLogsFolderToolStripMenuItem.Size = new System.Drawing.Size(279, 22);
            this.openLogsFolderToolStripMenuItem.Text = "Open logs folder";
            this.openLogsFolderToolStripMenuItem.Click += new System.EventHandler(this.openLogsFolderToolStripMenuItem_Click);
            // 
            // addVCPluginRegistryValuesToolStripMenuItem
            // 
            this.addVCPluginRegistryValuesToolStripMenuItem.Name = "addVCPluginRegistryValuesToolStripMenuItem";
            this.addVCPluginRegistryValuesToolStripMenuItem.Size = new System.Drawing.Size(229, 22);
            this.addVCPluginRegistryValuesToolStripMenuItem.Text = "Add VC Plugin registry values";
            this.addVCPluginRegistryValuesToolStripMenuItem.Click += new System.EventHandler(this.addVCPluginRegistryValuesToolStripMenuItem_Click);
            // 
            // SelmeRelForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Name = "SelmeRelForm";
            this.ShowInTaskbar = false;
            this.Text = "T-Pro Connect";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.SelmeRelForm_Load);
            this.notifyIconContextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
