namespace 減価償却
{
    partial class ＤＢバックアップと復元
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

        private void InitializeComponent()
        {
            this.cmdBackup = new System.Windows.Forms.Button();
            this.cmdRestore = new System.Windows.Forms.Button();
            this.cmdExit = new System.Windows.Forms.Button();
            this.labBackupDate = new Controls.LabelEx();
            this.labelEx1 = new Controls.LabelEx();
            this.SuspendLayout();
            // 
            // cmdBackup
            // 
            this.cmdBackup.Location = new System.Drawing.Point(75, 46);
            this.cmdBackup.Name = "cmdBackup";
            this.cmdBackup.Size = new System.Drawing.Size(96, 39);
            this.cmdBackup.TabIndex = 11;
            this.cmdBackup.TabStop = false;
            this.cmdBackup.Text = "バックアップ";
            this.cmdBackup.UseVisualStyleBackColor = true;
            this.cmdBackup.Click += new System.EventHandler(this.cmdBackup_Click);
            // 
            // cmdRestore
            // 
            this.cmdRestore.Location = new System.Drawing.Point(188, 46);
            this.cmdRestore.Name = "cmdRestore";
            this.cmdRestore.Size = new System.Drawing.Size(96, 39);
            this.cmdRestore.TabIndex = 12;
            this.cmdRestore.TabStop = false;
            this.cmdRestore.Text = "復 元";
            this.cmdRestore.UseVisualStyleBackColor = true;
            this.cmdRestore.Click += new System.EventHandler(this.cmdRestore_Click);
            // 
            // cmdExit
            // 
            this.cmdExit.Location = new System.Drawing.Point(323, 46);
            this.cmdExit.Name = "cmdExit";
            this.cmdExit.Size = new System.Drawing.Size(96, 39);
            this.cmdExit.TabIndex = 13;
            this.cmdExit.Text = "閉じる";
            this.cmdExit.UseVisualStyleBackColor = true;
            this.cmdExit.Click += new System.EventHandler(this.cmdExit_Click);
            // 
            // labBackupDate
            // 
            this.labBackupDate.BackColor = System.Drawing.SystemColors.Highlight;
            this.labBackupDate.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labBackupDate.Font = new System.Drawing.Font("メイリオ", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labBackupDate.ForeColor = System.Drawing.SystemColors.Window;
            this.labBackupDate.Location = new System.Drawing.Point(171, 12);
            this.labBackupDate.Name = "labBackupDate";
            this.labBackupDate.Size = new System.Drawing.Size(248, 32);
            this.labBackupDate.TabIndex = 15;
            this.labBackupDate.Text = "1900年01月01日 HH時mm分";
            this.labBackupDate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelEx1
            // 
            this.labelEx1.AutoSize = true;
            this.labelEx1.Location = new System.Drawing.Point(52, 18);
            this.labelEx1.Name = "labelEx1";
            this.labelEx1.Size = new System.Drawing.Size(116, 18);
            this.labelEx1.TabIndex = 14;
            this.labelEx1.Text = "最終バックアップ：";
            this.labelEx1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ＤＢバックアップと復元
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(489, 104);
            this.Controls.Add(this.labBackupDate);
            this.Controls.Add(this.labelEx1);
            this.Controls.Add(this.cmdExit);
            this.Controls.Add(this.cmdRestore);
            this.Controls.Add(this.cmdBackup);
            this.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ＤＢバックアップと復元";
            this.Text = " ＤＢのバックアップと復元";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button cmdBackup;
        private System.Windows.Forms.Button cmdRestore;
        private System.Windows.Forms.Button cmdExit;
        private Controls.LabelEx labelEx1;
        private Controls.LabelEx labBackupDate;
    }
}
