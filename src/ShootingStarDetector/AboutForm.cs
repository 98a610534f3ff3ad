/*
 * Modal version dialog: the designer code lays out an icon, two labels and an OK button that
 * serves as both accept and cancel, and callers set the version text through SetVersion.
 */
using System;
using System.Windows.Forms;
using ShootingStarDetector.Properties;

namespace ShootingStarDetector
{
    /// <summary>
    /// バージョン情報ダイアログ。プログラム名とバージョンを表示する。
    /// </summary>
    public class AboutForm : Form
    {
        private System.Windows.Forms.PictureBox IconPicture;
        private System.Windows.Forms.Label NameLabel;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.Button OkButton;

        #region Windows Form デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.IconPicture = new System.Windows.Forms.PictureBox();
            this.NameLabel = new System.Windows.Forms.Label();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.OkButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.IconPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // IconPicture
            // 
            this.IconPicture.Location = new System.Drawing.Point(12, 12);
            this.IconPicture.Name = "IconPicture";
            this.IconPicture.Size = new System.Drawing.Size(32, 32);
            this.IconPicture.TabIndex = 0;
            this.IconPicture.TabStop = false;
            // 
            // NameLabel
            // 
            this.NameLabel.AutoSize = true;
            this.NameLabel.Location = new System.Drawing.Point(56, 14);
            this.NameLabel.Name = "NameLabel";
            this.NameLabel.Size = new System.Drawing.Size(119, 12);
            this.NameLabel.TabIndex = 1;
            this.NameLabel.Text = "ShootingStarDetector";
            // 
            // VersionLabel
            // 
            this.VersionLabel.AutoSize = true;
            this.VersionLabel.Location = new System.Drawing.Point(56, 34);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(53, 12);
            this.VersionLabel.TabIndex = 2;
            this.VersionLabel.Text = "バージョン";
            // 
            // OkButton
            // 
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Location = new System.Drawing.Point(197, 60);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(75, 23);
            this.OkButton.TabIndex = 3;
            this.OkButton.Text = "OK";
            this.OkButton.UseVisualStyleBackColor = true;
            // 
            // AboutForm
            // 
            this.AcceptButton = this.OkButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.OkButton;
            this.ClientSize = new System.Drawing.Size(284, 95);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.NameLabel);
            this.Controls.Add(this.IconPicture);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "バージョン情報";
            ((System.ComponentModel.ISupportInitialize)(this.IconPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region コンストラクタ

        public AboutForm()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates IconPicture; the icon resource
            // becomes a bitmap for the picture box.
            IconPicture.Image = Resources.ShootingStarDetector.ToBitmap();
        }

        #endregion

        /// <summary>
        /// 表示するバージョンを設定する。
        /// </summary>
        /// <param name="version">バージョン文字列</param>
        public void SetVersion(String version)
        {
            // Replaces the designer placeholder text entirely, so only the last call shows.
            VersionLabel.Text = "バージョン " + version;
        }
    }
}
