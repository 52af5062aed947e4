namespace BranoVex
{
    partial class FrmMain
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.panelTitle = new System.Windows.Forms.Panel();
            this.labTitle = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.labTips = new System.Windows.Forms.Label();
            this.webContentShow = new System.Windows.Forms.WebBrowser();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.wProBarDown = new BranoVex.WProgressBar();
            this.wimgBtnMin = new WImageButton();
            this.wimgBtnComplete = new WImageButton();
            this.panelTitle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // panelTitle
            // 
            this.panelTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelTitle.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(107)))), ((int)(((byte)(157)))), ((int)(((byte)(228)))));
            this.panelTitle.Controls.Add(this.wimgBtnMin);
            this.panelTitle.Controls.Add(this.labTitle);
            this.panelTitle.Controls.Add(this.pictureBox1);
            this.panelTitle.Location = new System.Drawing.Point(1, 1);
            this.panelTitle.Name = "panelTitle";
            this.panelTitle.Size = new System.Drawing.Size(393, 35);
            this.panelTitle.TabIndex = 0;
            this.panelTitle.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panelTitle_MouseDown);
            // 
            // labTitle
            // 
            this.labTitle.AutoSize = true;
            this.labTitle.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(251)))), ((int)(((byte)(252)))), ((int)(((byte)(253)))));
            this.labTitle.Location = new System.Drawing.Point(35, 7);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new System.Drawing.Size(121, 20);
            this.labTitle.TabIndex = 1;
            this.labTitle.Text = "终端软件更新程序";
            this.labTitle.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panelTitle_MouseDown);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(7, 5);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(25, 25);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panelTitle_MouseDown);
            // 
            // labTips
            // 
            this.labTips.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labTips.AutoSize = true;
            this.labTips.BackColor = System.Drawing.Color.Transparent;
            this.labTips.Font = new System.Drawing.Font("微软雅黑", 10.5F);
            this.labTips.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(30)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
            this.labTips.Location = new System.Drawing.Point(15, 114);
            this.labTips.Name = "labTips";
            this.labTips.Size = new System.Drawing.Size(186, 20);
            this.labTips.TabIndex = 2;
            this.labTips.Text = "正在获取更新信息，请稍候...";
            // 
            // webContentShow
            // 
            this.webContentShow.AllowWebBrowserDrop = false;
            this.webContentShow.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.webContentShow.IsWebBrowserContextMenuEnabled = false;
            this.webContentShow.Location = new System.Drawing.Point(10, 42);
            this.webContentShow.MinimumSize = new System.Drawing.Size(20, 20);
            this.webContentShow.Name = "webContentShow";
            this.webContentShow.Size = new System.Drawing.Size(375, 48);
            this.webContentShow.TabIndex = 4;
            this.webContentShow.WebBrowserShortcutsEnabled = false;
            this.webContentShow.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webContentShow_Navigating);
            this.webContentShow.NewWindow += new System.ComponentModel.CancelEventHandler(this.webContentShow_NewWindow);
            // 
            // wProBarDown
            // 
            this.wProBarDown.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.wProBarDown.BackColor = System.Drawing.Color.Transparent;
            this.wProBarDown.BarBackColors = new System.Drawing.Color[] {
        System.Drawing.Color.FromArgb(219, 222, 226),
        System.Drawing.Color.FromArgb(199, 203, 209),
        System.Drawing.Color.FromArgb(223, 226, 228),
        System.Drawing.Color.FromArgb(248, 248, 249)};
            this.wProBarDown.BarDrawStyle = BranoVex.WProgressBar.BarStyle.Image;
            this.wProBarDown.BarForeColors = new System.Drawing.Color[] {
        System.Drawing.Color.FromArgb(22, 225, 100),
        System.Drawing.Color.FromArgb(25, 255, 63),
        System.Drawing.Color.FromArgb(88, 255, 111),
        System.Drawing.Color.FromArgb(90, 255, 170)};
            this.wProBarDown.BarImageAnimation = ((System.Drawing.Image)(resources.GetObject("wProBarDown.BarImageAnimation")));
            this.wProBarDown.BarImageBack = ((System.Drawing.Image)(resources.GetObject("wProBarDown.BarImageBack")));
            this.wProBarDown.BarImageEndsCutWidth = 5;
            this.wProBarDown.BarImageFore = ((System.Drawing.Image)(resources.GetObject("wProBarDown.BarImageFore")));
            this.wProBarDown.EnableAnimation = true;
            this.wProBarDown.Location = new System.Drawing.Point(17, 144);
            this.wProBarDown.Name = "wProBarDown";
            this.wProBarDown.ShowBorder = false;
            this.wProBarDown.Size = new System.Drawing.Size(360, 12);
            this.wProBarDown.TabIndex = 1;
            // 
            // wimgBtnMin
            // 
            this.wimgBtnMin.BackColor = System.Drawing.Color.Transparent;
            this.wimgBtnMin.Dock = System.Windows.Forms.DockStyle.Right;
            this.wimgBtnMin.Font = new System.Drawing.Font("微软雅黑", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.wimgBtnMin.Location = new System.Drawing.Point(357, 0);
            this.wimgBtnMin.Name = "wimgBtnMin";
            this.wimgBtnMin.Size = new System.Drawing.Size(36, 35);
            this.wimgBtnMin.TabIndex = 3;
            this.wimgBtnMin.Text = "▂";
            this.wimgBtnMin.TipsForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(251)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.toolTip1.SetToolTip(this.wimgBtnMin, "最小化");
            this.wimgBtnMin.Click += new System.EventHandler(this.wimgBtnMin_Click);
            // 
            // wimgBtnComplete
            // 
            this.wimgBtnComplete.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.wimgBtnComplete.BackColor = System.Drawing.Color.Transparent;
            this.wimgBtnComplete.BackImageDown = ((System.Drawing.Image)(resources.GetObject("wimgBtnComplete.BackImageDown")));
            this.wimgBtnComplete.BackImageNormal = ((System.Drawing.Image)(resources.GetObject("wimgBtnComplete.BackImageNormal")));
            this.wimgBtnComplete.BackImageOver = ((System.Drawing.Image)(resources.GetObject("wimgBtnComplete.BackImageOver")));
            this.wimgBtnComplete.Font = new System.Drawing.Font("微软雅黑", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.wimgBtnComplete.ForeColor = System.Drawing.Color.White;
            this.wimgBtnComplete.Location = new System.Drawing.Point(111, 115);
            this.wimgBtnComplete.Name = "wimgBtnComplete";
            this.wimgBtnComplete.Size = new System.Drawing.Size(151, 37);
            this.wimgBtnComplete.TabIndex = 3;
            this.wimgBtnComplete.Text = "应用更新";
            this.wimgBtnComplete.TipsForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(251)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.wimgBtnComplete.Click += new System.EventHandler(this.wimgBtnComplete_Click);
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.AppWorkspace;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(395, 175);
            this.ControlBox = false;
            this.Controls.Add(this.webContentShow);
            this.Controls.Add(this.labTips);
            this.Controls.Add(this.wProBarDown);
            this.Controls.Add(this.panelTitle);
            this.Controls.Add(this.wimgBtnComplete);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "客户终端更新";
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.FrmMain_Paint);
            this.Resize += new System.EventHandler(this.FrmMain_Resize);
            this.panelTitle.ResumeLayout(false);
            this.panelTitle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel panelTitle;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label labTitle;
        private WProgressBar wProBarDown;
        private System.Windows.Forms.Label labTips;
        private WImageButton wimgBtnMin;
        private WImageButton wimgBtnComplete;
        private System.Windows.Forms.WebBrowser webContentShow;
        private System.Windows.Forms.ToolTip toolTip1;
    }
}
