namespace AlraDex
{
    partial class Form1
    {
        /// <summary>
        /// 필수 디자이너 변수입니다.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 사용 중인 모든 리소스를 정리합니다.
        /// </summary>
        /// <param name="disposing">관리되는 리소스를 삭제해야 하면 true이고, 그렇지 않으면 false입니다.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 디자이너에서 생성한 코드

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.tb_readerInfo = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.cb_baudrate = new System.Windows.Forms.ComboBox();
            this.cb_comport = new System.Windows.Forms.ComboBox();
            this.btn_Connect = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.tb_firmwareDirectory = new System.Windows.Forms.TextBox();
            this.rb_tmsLocal = new System.Windows.Forms.RadioButton();
            this.rb_tmsAuto = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.btn_upgrade = new System.Windows.Forms.Button();
            this.btn_findFile = new System.Windows.Forms.Button();
            this.lv_view = new System.Windows.Forms.ListView();
            this.btn_upgrade_end = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tb_readerInfo);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.cb_baudrate);
            this.groupBox1.Controls.Add(this.cb_comport);
            this.groupBox1.Controls.Add(this.btn_Connect);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(716, 96);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "리더기 설정";
            // 
            // tb_readerInfo
            // 
            this.tb_readerInfo.Location = new System.Drawing.Point(132, 59);
            this.tb_readerInfo.Name = "tb_readerInfo";
            this.tb_readerInfo.ReadOnly = true;
            this.tb_readerInfo.Size = new System.Drawing.Size(410, 21);
            this.tb_readerInfo.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(283, 27);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(99, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "Serial BaudRate:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 65);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(101, 12);
            this.label3.TabIndex = 2;
            this.label3.Text = "연결된 장비 정보:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "Serial Port:";
            // 
            // cb_baudrate
            // 
            this.cb_baudrate.FormattingEnabled = true;
            this.cb_baudrate.Location = new System.Drawing.Point(402, 23);
            this.cb_baudrate.Name = "cb_baudrate";
            this.cb_baudrate.Size = new System.Drawing.Size(140, 20);
            this.cb_baudrate.TabIndex = 1;
            // 
            // cb_comport
            // 
            this.cb_comport.FormattingEnabled = true;
            this.cb_comport.Location = new System.Drawing.Point(104, 23);
            this.cb_comport.Name = "cb_comport";
            this.cb_comport.Size = new System.Drawing.Size(143, 20);
            this.cb_comport.TabIndex = 1;
            // 
            // btn_Connect
            // 
            this.btn_Connect.Location = new System.Drawing.Point(563, 23);
            this.btn_Connect.Name = "btn_Connect";
            this.btn_Connect.Size = new System.Drawing.Size(140, 31);
            this.btn_Connect.TabIndex = 0;
            this.btn_Connect.Text = "장비연결";
            this.btn_Connect.UseVisualStyleBackColor = true;
            this.btn_Connect.Click += new System.EventHandler(this.btn_Connect_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.tb_firmwareDirectory);
            this.groupBox2.Controls.Add(this.rb_tmsLocal);
            this.groupBox2.Controls.Add(this.rb_tmsAuto);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.btn_upgrade_end);
            this.groupBox2.Controls.Add(this.btn_upgrade);
            this.groupBox2.Controls.Add(this.btn_findFile);
            this.groupBox2.Location = new System.Drawing.Point(12, 114);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(716, 190);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "TMS 업데이트 옵션";
            // 
            // tb_firmwareDirectory
            // 
            this.tb_firmwareDirectory.Location = new System.Drawing.Point(116, 93);
            this.tb_firmwareDirectory.Name = "tb_firmwareDirectory";
            this.tb_firmwareDirectory.ReadOnly = true;
            this.tb_firmwareDirectory.Size = new System.Drawing.Size(426, 21);
            this.tb_firmwareDirectory.TabIndex = 3;
            // 
            // rb_tmsLocal
            // 
            this.rb_tmsLocal.AutoSize = true;
            this.rb_tmsLocal.Location = new System.Drawing.Point(16, 62);
            this.rb_tmsLocal.Name = "rb_tmsLocal";
            this.rb_tmsLocal.Size = new System.Drawing.Size(345, 16);
            this.rb_tmsLocal.TabIndex = 0;
            this.rb_tmsLocal.Text = "펌웨어 파일 지정 (펌웨어 파일 수동 선택시 해당 옵션 선택)";
            this.rb_tmsLocal.UseVisualStyleBackColor = true;
            // 
            // rb_tmsAuto
            // 
            this.rb_tmsAuto.AutoSize = true;
            this.rb_tmsAuto.Checked = true;
            this.rb_tmsAuto.Location = new System.Drawing.Point(16, 30);
            this.rb_tmsAuto.Name = "rb_tmsAuto";
            this.rb_tmsAuto.Size = new System.Drawing.Size(158, 16);
            this.rb_tmsAuto.TabIndex = 0;
            this.rb_tmsAuto.TabStop = true;
            this.rb_tmsAuto.Text = "TMS 자동 업데이트 진행";
            this.rb_tmsAuto.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(32, 97);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(73, 12);
            this.label4.TabIndex = 2;
            this.label4.Text = "펌웨어 파일:";
            // 
            // btn_upgrade
            // 
            this.btn_upgrade.Location = new System.Drawing.Point(402, 146);
            this.btn_upgrade.Name = "btn_upgrade";
            this.btn_upgrade.Size = new System.Drawing.Size(140, 31);
            this.btn_upgrade.TabIndex = 0;
            this.btn_upgrade.Text = "업데이트 시작";
            this.btn_upgrade.UseVisualStyleBackColor = true;
            this.btn_upgrade.Click += new System.EventHandler(this.btn_upgrade_Click);
            // 
            // btn_findFile
            // 
            this.btn_findFile.Location = new System.Drawing.Point(563, 93);
            this.btn_findFile.Name = "btn_findFile";
            this.btn_findFile.Size = new System.Drawing.Size(140, 31);
            this.btn_findFile.TabIndex = 0;
            this.btn_findFile.Text = "파일 찾기";
            this.btn_findFile.UseVisualStyleBackColor = true;
            this.btn_findFile.Click += new System.EventHandler(this.btn_findFile_Click);
            // 
            // lv_view
            // 
            this.lv_view.FullRowSelect = true;
            this.lv_view.GridLines = true;
            this.lv_view.HideSelection = false;
            this.lv_view.Location = new System.Drawing.Point(12, 310);
            this.lv_view.Name = "lv_view";
            this.lv_view.Size = new System.Drawing.Size(716, 297);
            this.lv_view.TabIndex = 1;
            this.lv_view.UseCompatibleStateImageBehavior = false;
            this.lv_view.View = System.Windows.Forms.View.Details;
            // 
            // btn_upgrade_end
            // 
            this.btn_upgrade_end.Location = new System.Drawing.Point(563, 146);
            this.btn_upgrade_end.Name = "btn_upgrade_end";
            this.btn_upgrade_end.Size = new System.Drawing.Size(140, 31);
            this.btn_upgrade_end.TabIndex = 0;
            this.btn_upgrade_end.Text = "업데이트 종료";
            this.btn_upgrade_end.UseVisualStyleBackColor = true;
            this.btn_upgrade_end.Click += new System.EventHandler(this.btn_upgrade_end_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(737, 623);
            this.Controls.Add(this.lv_view);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.MaximumSize = new System.Drawing.Size(753, 662);
            this.MinimumSize = new System.Drawing.Size(753, 662);
            this.Name = "Form1";
            this.Text = "Ixroto 리더기 업데이트";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox tb_readerInfo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cb_baudrate;
        private System.Windows.Forms.ComboBox cb_comport;
        private System.Windows.Forms.Button btn_Connect;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox tb_firmwareDirectory;
        private System.Windows.Forms.RadioButton rb_tmsLocal;
        private System.Windows.Forms.RadioButton rb_tmsAuto;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btn_findFile;
        private System.Windows.Forms.ListView lv_view;
        private System.Windows.Forms.Button btn_upgrade;
        private System.Windows.Forms.Button btn_upgrade_end;
    }
}
