/*
 * Provides the main window of a meteor detection tool: the user picks a source folder, an optional
 * mask file, a result folder (or the source folder itself), a result file prefix and a
 * sensitivity, and Start passes these to a Detector and begins a run. Each control's change
 * handler copies its value into a private field, and later code reads those fields rather than the
 * controls. The form registers itself as the detector's observer and receives progress, detection,
 * parameter and completion callbacks, each run on the UI thread through Invoke. Settings are
 * loaded from Options in the constructor and written back when the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ShootingStarDetector
{
    public class MainForm : Form, IDetectorObserver
    {
        /// <summary>
        /// Shown to the user only through AboutForm.SetVersion in AboutButton_Click.
        /// </summary>
        private const String VERSION = "1.2.3";
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label SrcPathLabel;
        private System.Windows.Forms.TextBox SrcPathText;
        private System.Windows.Forms.Button SrcPathSelectButton;
        private System.Windows.Forms.Button DstPathSelectButton;
        private System.Windows.Forms.TextBox DstPathText;
        private System.Windows.Forms.Label DstPathLabel;
        private System.Windows.Forms.GroupBox SensitivityGroup;
        private System.Windows.Forms.TrackBar SensitivityTrack;
        private System.Windows.Forms.TextBox MessageText;
        private System.Windows.Forms.ProgressBar DetectProgress;
        private System.Windows.Forms.Button StartButton;
        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.Button AboutButton;
        private System.Windows.Forms.CheckBox recursiveCheck;
        private System.Windows.Forms.FolderBrowserDialog FolderSelectDialog;
        private System.Windows.Forms.Button DetectCancelButton;
        private System.Windows.Forms.Label ProgressText;
        private System.Windows.Forms.Label highSensitivityLabel;
        private System.Windows.Forms.Label lowSensitivityLabel;
        /// <summary>
        /// Declared with new because Form already has a HelpButton property; inside this class the
        /// name refers to this button.
        /// </summary>
        private new System.Windows.Forms.Button HelpButton;
        private System.Windows.Forms.Button MaskFileSelectButton;
        private System.Windows.Forms.TextBox MaskFileText;
        private System.Windows.Forms.Label MaskFileLabel;
        private System.Windows.Forms.OpenFileDialog MaskFileSelectDialog;
        private System.Windows.Forms.CheckBox OutputToSrcPathCheck;
        private System.Windows.Forms.Label ResultFilePrefixLabel;
        private System.Windows.Forms.TextBox ResultFilePrefixText;
        /// <summary>
        /// Created once in the constructor and reused for every run, so the properties set in
        /// StartButton_Click overwrite those of the previous run.
        /// </summary>
        private Detector detector;
        private Options options;
        /// <summary>
        /// These fields mirror the controls and are kept current by the change handlers, so
        /// CheckParams, StartButton_Click and MainForm_FormClosing read them instead of the
        /// controls.
        /// </summary>
        private String srcPath;
        private String dstPath;
        private Boolean recursive;
        /// <summary>
        /// Not set in the constructor and not saved on closing, so it stays null until the mask
        /// text box or the file dialog sets it.
        /// </summary>
        private String maskFile;
        private String resultFilePrefix;
        private Boolean outputToSrcFolder;
        private int sensitivity;

        protected override void Dispose(bool disposing)
        {
            // components is only assigned by designer code, so it can still be null here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.SrcPathLabel = new System.Windows.Forms.Label();
            this.SrcPathText = new System.Windows.Forms.TextBox();
            this.SrcPathSelectButton = new System.Windows.Forms.Button();
            this.DstPathSelectButton = new System.Windows.Forms.Button();
            this.DstPathText = new System.Windows.Forms.TextBox();
            this.DstPathLabel = new System.Windows.Forms.Label();
            this.SensitivityGroup = new System.Windows.Forms.GroupBox();
            this.highSensitivityLabel = new System.Windows.Forms.Label();
            this.lowSensitivityLabel = new System.Windows.Forms.Label();
            this.SensitivityTrack = new System.Windows.Forms.TrackBar();
            this.MessageText = new System.Windows.Forms.TextBox();
            this.DetectProgress = new System.Windows.Forms.ProgressBar();
            this.StartButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.AboutButton = new System.Windows.Forms.Button();
            this.recursiveCheck = new System.Windows.Forms.CheckBox();
            this.FolderSelectDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.DetectCancelButton = new System.Windows.Forms.Button();
            this.ProgressText = new System.Windows.Forms.Label();
            this.HelpButton = new System.Windows.Forms.Button();
            this.MaskFileSelectButton = new System.Windows.Forms.Button();
            this.MaskFileText = new System.Windows.Forms.TextBox();
            this.MaskFileLabel = new System.Windows.Forms.Label();
            this.MaskFileSelectDialog = new System.Windows.Forms.OpenFileDialog();
            this.OutputToSrcPathCheck = new System.Windows.Forms.CheckBox();
            this.ResultFilePrefixLabel = new System.Windows.Forms.Label();
            this.ResultFilePrefixText = new System.Windows.Forms.TextBox();
            this.SensitivityGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SensitivityTrack)).BeginInit();
            this.SuspendLayout();
            // 
            // SrcPathLabel
            // 
            this.SrcPathLabel.AutoSize = true;
            this.SrcPathLabel.Location = new System.Drawing.Point(12, 15);
            this.SrcPathLabel.Name = "SrcPathLabel";
            this.SrcPathLabel.Size = new System.Drawing.Size(79, 12);
            this.SrcPathLabel.TabIndex = 0;
            this.SrcPathLabel.Text = "処理フォルダ(&S)";
            // 
            // SrcPathText
            // 
            this.SrcPathText.Location = new System.Drawing.Point(97, 12);
            this.SrcPathText.Name = "SrcPathText";
            this.SrcPathText.Size = new System.Drawing.Size(442, 19);
            this.SrcPathText.TabIndex = 1;
            this.SrcPathText.TextChanged += new System.EventHandler(this.SrcPathText_TextChanged);
            // 
            // SrcPathSelectButton
            // 
            this.SrcPathSelectButton.Location = new System.Drawing.Point(545, 10);
            this.SrcPathSelectButton.Name = "SrcPathSelectButton";
            this.SrcPathSelectButton.Size = new System.Drawing.Size(75, 23);
            this.SrcPathSelectButton.TabIndex = 2;
            this.SrcPathSelectButton.Text = "参照(&1)";
            this.SrcPathSelectButton.UseVisualStyleBackColor = true;
            this.SrcPathSelectButton.Click += new System.EventHandler(this.SrcPathSelectButton_Click);
            // 
            // DstPathSelectButton
            // 
            this.DstPathSelectButton.Location = new System.Drawing.Point(545, 86);
            this.DstPathSelectButton.Name = "DstPathSelectButton";
            this.DstPathSelectButton.Size = new System.Drawing.Size(75, 23);
            this.DstPathSelectButton.TabIndex = 9;
            this.DstPathSelectButton.Text = "参照(&2)";
            this.DstPathSelectButton.UseVisualStyleBackColor = true;
            this.DstPathSelectButton.Click += new System.EventHandler(this.DstPathSelectButton_Click);
            // 
            // DstPathText
            // 
            this.DstPathText.Location = new System.Drawing.Point(97, 88);
            this.DstPathText.Name = "DstPathText";
            this.DstPathText.Size = new System.Drawing.Size(442, 19);
            this.DstPathText.TabIndex = 8;
            this.DstPathText.TextChanged += new System.EventHandler(this.DstPathText_TextChanged);
            // 
            // DstPathLabel
            // 
            this.DstPathLabel.AutoSize = true;
            this.DstPathLabel.Location = new System.Drawing.Point(12, 91);
            this.DstPathLabel.Name = "DstPathLabel";
            this.DstPathLabel.Size = new System.Drawing.Size(80, 12);
            this.DstPathLabel.TabIndex = 7;
            this.DstPathLabel.Text = "結果フォルダ(&D)";
            // 
            // SensitivityGroup
            // 
            this.SensitivityGroup.Controls.Add(this.highSensitivityLabel);
            this.SensitivityGroup.Controls.Add(this.lowSensitivityLabel);
            this.SensitivityGroup.Controls.Add(this.SensitivityTrack);
            this.SensitivityGroup.Location = new System.Drawing.Point(97, 135);
            this.SensitivityGroup.Name = "SensitivityGroup";
            this.SensitivityGroup.Size = new System.Drawing.Size(442, 74);
            this.SensitivityGroup.TabIndex = 13;
            this.SensitivityGroup.TabStop = false;
            this.SensitivityGroup.Text = "検出設定";
            // 
            // highSensitivityLabel
            // 
            this.highSensitivityLabel.AutoSize = true;
            this.highSensitivityLabel.Location = new System.Drawing.Point(414, 51);
            this.highSensitivityLabel.Name = "highSensitivityLabel";
            this.highSensitivityLabel.Size = new System.Drawing.Size(17, 12);
            this.highSensitivityLabel.TabIndex = 4;
            this.highSensitivityLabel.Text = "高";
            // 
            // lowSensitivityLabel
            // 
            this.lowSensitivityLabel.AutoSize = true;
            this.lowSensitivityLabel.Location = new System.Drawing.Point(11, 51);
            this.lowSensitivityLabel.Name = "lowSensitivityLabel";
            this.lowSensitivityLabel.Size = new System.Drawing.Size(17, 12);
            this.lowSensitivityLabel.TabIndex = 3;
            this.lowSensitivityLabel.Text = "低";
            // 
            // SensitivityTrack
            // 
            this.SensitivityTrack.Location = new System.Drawing.Point(6, 18);
            this.SensitivityTrack.Minimum = 1;
            this.SensitivityTrack.Name = "SensitivityTrack";
            this.SensitivityTrack.Size = new System.Drawing.Size(430, 45);
            this.SensitivityTrack.TabIndex = 2;
            this.SensitivityTrack.Value = 1;
            this.SensitivityTrack.Scroll += new System.EventHandler(this.SensitivityTrack_Scroll);
            // 
            // MessageText
            // 
            this.MessageText.Location = new System.Drawing.Point(97, 215);
            this.MessageText.Multiline = true;
            this.MessageText.Name = "MessageText";
            this.MessageText.ReadOnly = true;
            this.MessageText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.MessageText.Size = new System.Drawing.Size(442, 100);
            this.MessageText.TabIndex = 14;
            // 
            // DetectProgress
            // 
            this.DetectProgress.Location = new System.Drawing.Point(97, 321);
            this.DetectProgress.Name = "DetectProgress";
            this.DetectProgress.Size = new System.Drawing.Size(442, 17);
            this.DetectProgress.TabIndex = 9;
            // 
            // StartButton
            // 
            this.StartButton.Location = new System.Drawing.Point(545, 315);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(75, 23);
            this.StartButton.TabIndex = 16;
            this.StartButton.Text = "開始(&X)";
            this.StartButton.UseVisualStyleBackColor = true;
            this.StartButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.Location = new System.Drawing.Point(545, 344);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.TabIndex = 19;
            this.CloseButton.Text = "閉じる";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // AboutButton
            // 
            this.AboutButton.Location = new System.Drawing.Point(453, 344);
            this.AboutButton.Name = "AboutButton";
            this.AboutButton.Size = new System.Drawing.Size(86, 23);
            this.AboutButton.TabIndex = 18;
            this.AboutButton.Text = "バージョン情報";
            this.AboutButton.UseVisualStyleBackColor = true;
            this.AboutButton.Click += new System.EventHandler(this.AboutButton_Click);
            // 
            // recursiveCheck
            // 
            this.recursiveCheck.AutoSize = true;
            this.recursiveCheck.Location = new System.Drawing.Point(97, 37);
            this.recursiveCheck.Name = "recursiveCheck";
            this.recursiveCheck.Size = new System.Drawing.Size(146, 16);
            this.recursiveCheck.TabIndex = 3;
            this.recursiveCheck.Text = "サブフォルダも処理する(&R)";
            this.recursiveCheck.UseVisualStyleBackColor = true;
            this.recursiveCheck.CheckedChanged += new System.EventHandler(this.recursiveCheck_CheckedChanged);
            // 
            // DetectCancelButton
            // 
            this.DetectCancelButton.Enabled = false;
            this.DetectCancelButton.Location = new System.Drawing.Point(545, 286);
            this.DetectCancelButton.Name = "DetectCancelButton";
            this.DetectCancelButton.Size = new System.Drawing.Size(75, 23);
            this.DetectCancelButton.TabIndex = 15;
            this.DetectCancelButton.Text = "キャンセル";
            this.DetectCancelButton.UseVisualStyleBackColor = true;
            this.DetectCancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ProgressText
            // 
            this.ProgressText.AutoSize = true;
            this.ProgressText.Location = new System.Drawing.Point(95, 350);
            this.ProgressText.Name = "ProgressText";
            this.ProgressText.Size = new System.Drawing.Size(0, 12);
            this.ProgressText.TabIndex = 14;
            // 
            // HelpButton
            // 
            this.HelpButton.Location = new System.Drawing.Point(361, 344);
            this.HelpButton.Name = "HelpButton";
            this.HelpButton.Size = new System.Drawing.Size(86, 23);
            this.HelpButton.TabIndex = 17;
            this.HelpButton.Text = "&Help";
            this.HelpButton.UseVisualStyleBackColor = true;
            this.HelpButton.Click += new System.EventHandler(this.HelpButton_Click);
            // 
            // MaskFileSelectButton
            // 
            this.MaskFileSelectButton.Location = new System.Drawing.Point(545, 57);
            this.MaskFileSelectButton.Name = "MaskFileSelectButton";
            this.MaskFileSelectButton.Size = new System.Drawing.Size(75, 23);
            this.MaskFileSelectButton.TabIndex = 6;
            this.MaskFileSelectButton.Text = "参照(&3)";
            this.MaskFileSelectButton.UseVisualStyleBackColor = true;
            this.MaskFileSelectButton.Click += new System.EventHandler(this.MaskFileSelectButton_Click);
            // 
            // MaskFileText
            // 
            this.MaskFileText.Location = new System.Drawing.Point(97, 59);
            this.MaskFileText.Name = "MaskFileText";
            this.MaskFileText.Size = new System.Drawing.Size(442, 19);
            this.MaskFileText.TabIndex = 5;
            this.MaskFileText.TextChanged += new System.EventHandler(this.MaskFileText_TextChanged);
            // 
            // MaskFileLabel
            // 
            this.MaskFileLabel.AutoSize = true;
            this.MaskFileLabel.Location = new System.Drawing.Point(12, 62);
            this.MaskFileLabel.Name = "MaskFileLabel";
            this.MaskFileLabel.Size = new System.Drawing.Size(82, 12);
            this.MaskFileLabel.TabIndex = 4;
            this.MaskFileLabel.Text = "マスクファイル(&M)";
            // 
            // OutputToSrcPathCheck
            // 
            this.OutputToSrcPathCheck.AutoSize = true;
            this.OutputToSrcPathCheck.Location = new System.Drawing.Point(97, 113);
            this.OutputToSrcPathCheck.Name = "OutputToSrcPathCheck";
            this.OutputToSrcPathCheck.Size = new System.Drawing.Size(184, 16);
            this.OutputToSrcPathCheck.TabIndex = 10;
            this.OutputToSrcPathCheck.Text = "処理フォルダに結果を出力する(&A)";
            this.OutputToSrcPathCheck.UseVisualStyleBackColor = true;
            this.OutputToSrcPathCheck.CheckedChanged += new System.EventHandler(this.OutputToSrcPathCheck_CheckedChanged);
            // 
            // ResultFilePrefixLabel
            // 
            this.ResultFilePrefixLabel.AutoSize = true;
            this.ResultFilePrefixLabel.Location = new System.Drawing.Point(293, 115);
            this.ResultFilePrefixLabel.Name = "ResultFilePrefixLabel";
            this.ResultFilePrefixLabel.Size = new System.Drawing.Size(145, 12);
            this.ResultFilePrefixLabel.TabIndex = 11;
            this.ResultFilePrefixLabel.Text = "結果ファイルのプレフィックス(&P)";
            // 
            // ResultFilePrefixText
            // 
            this.ResultFilePrefixText.Location = new System.Drawing.Point(439, 111);
            this.ResultFilePrefixText.Name = "ResultFilePrefixText";
            this.ResultFilePrefixText.Size = new System.Drawing.Size(100, 19);
            this.ResultFilePrefixText.TabIndex = 12;
            this.ResultFilePrefixText.TextChanged += new System.EventHandler(this.ResultFilePrefixText_TextChanged);
            // 
            // MainForm
            // 
            this.AcceptButton = this.StartButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(632, 374);
            this.Controls.Add(this.ResultFilePrefixText);
            this.Controls.Add(this.ResultFilePrefixLabel);
            this.Controls.Add(this.OutputToSrcPathCheck);
            this.Controls.Add(this.MaskFileSelectButton);
            this.Controls.Add(this.MaskFileText);
            this.Controls.Add(this.MaskFileLabel);
            this.Controls.Add(this.HelpButton);
            this.Controls.Add(this.ProgressText);
            this.Controls.Add(this.DetectCancelButton);
            this.Controls.Add(this.recursiveCheck);
            this.Controls.Add(this.AboutButton);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.StartButton);
            this.Controls.Add(this.DetectProgress);
            this.Controls.Add(this.MessageText);
            this.Controls.Add(this.SensitivityGroup);
            this.Controls.Add(this.DstPathSelectButton);
            this.Controls.Add(this.DstPathText);
            this.Controls.Add(this.DstPathLabel);
            this.Controls.Add(this.SrcPathSelectButton);
            this.Controls.Add(this.SrcPathText);
            this.Controls.Add(this.SrcPathLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "ShootingStarDetector";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.SensitivityGroup.ResumeLayout(false);
            this.SensitivityGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SensitivityTrack)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region コンストラクタ

        public MainForm()
        {
            InitializeComponent();

            // Needed because the Text assignments below raise TextChanged only when the text
            // actually changes; if a saved path is empty, no event fires and the field would
            // otherwise stay null.
            srcPath = dstPath = "";
            options = new Options();
            // InitializeComponent has already attached the handlers, so this assignment raises
            // SrcPathText_TextChanged, which copies the saved path into srcPath.
            SrcPathText.Text = options.SrcPath;
            DstPathText.Text = options.DstPath;
            // The range is set before Value because a TrackBar rejects a Value outside
            // Minimum..Maximum.
            SensitivityTrack.Minimum = options.MinSensitivity;
            SensitivityTrack.Maximum = options.MaxSensitivity;
            recursive = options.Recursive;
            recursiveCheck.Checked = recursive;
            // Assigned directly because setting SensitivityTrack.Value in code does not raise
            // Scroll, so SensitivityTrack_Scroll would not update the field.
            sensitivity = options.Sensitivity;
            SensitivityTrack.Value = sensitivity;
            outputToSrcFolder = options.OutputToSrcFolder;
            OutputToSrcPathCheck.Checked = outputToSrcFolder;
            // Kept in step with the checkbox here as well, in case the Checked assignment above
            // raised no CheckedChanged.
            DstPathText.Enabled = !outputToSrcFolder;
            resultFilePrefix = options.ResultFilePrefix;
            ResultFilePrefixText.Text = resultFilePrefix;

            detector = new Detector();
            // Without this registration none of the Update* callbacks below would reach the form.
            detector.AppendObserver(this);
        }

        #endregion

        #region 更新

        public void UpdateProgress(int totalFilesCount, int checkedFilesCount)
        {
            // Invoke runs the delegate on the thread that owns the form and blocks the caller
            // until it finishes, so the controls are only touched on the UI thread.
            this.Invoke(
                new MethodInvoker(
                    delegate
                    {
                        // The bar's Maximum is reset only on a call with 0 checked files, so each
                        // run must report 0 first. Example: (50, 0) sets Maximum to 50, then (50,
                        // 10) sets the bar to 10 and the label shows 50 files, file 10.
                        if (checkedFilesCount == 0)
                        {
                            DetectProgress.Maximum = totalFilesCount;
                        }
                        DetectProgress.Value = checkedFilesCount;
                        ProgressText.Text = String.Format("{0}ファイル中 {1}ファイル目処理中", totalFilesCount, checkedFilesCount);
                    }
                )
            );
        }

        public void UpdateDetected(String filename)
        {
            this.Invoke(
                new MethodInvoker(
                    delegate
                    {
                        // The newline goes before the message, so each detection appears on its
                        // own line after any earlier text.
                        MessageText.Text += Environment.NewLine;
                        MessageText.Text += String.Format("ファイル {0} で流星が発見されました。", filename);
                        // Moving the caret to the end and scrolling keeps the newest detection
                        // visible in the read-only box.
                        MessageText.SelectionStart = MessageText.TextLength;
                        MessageText.ScrollToCaret();
                    }
                    )
            );
        }

        public void UpdateComplete()
        {
            // Aborted is read on the caller's thread before Invoke, and it only decides which
            // message box appears. Both branches restore the same idle button states.
            if (!detector.Aborted)
            {
                this.Invoke(
                    new MethodInvoker(
                        delegate
                        {
                            // Because the box is shown inside Invoke, the caller stays blocked
                            // until the user dismisses it.
                            MessageBox.Show(
                                "処理が完了しました。",
                                "完了",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Asterisk
                                );
                            StartButton.Enabled = true;
                            CloseButton.Enabled = true;
                            AboutButton.Enabled = true;
                            DetectCancelButton.Enabled = false;
                        }
                        )
                        );
            }
            else
            {
                this.Invoke(
                    new MethodInvoker(
                        delegate
                        {
                            MessageBox.Show(
                                "処理を中断しました。",
                                "キャンセル",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Asterisk
                                );
                            StartButton.Enabled = true;
                            CloseButton.Enabled = true;
                            AboutButton.Enabled = true;
                            DetectCancelButton.Enabled = false;
                        }
                        )
                        );
            }
        }

        public void UpdateParams(double aspectRatio, double areaThreshold, double binaryThreshold)
        {
            this.Invoke(
                    new MethodInvoker(
                        delegate
                        {
                            // Writes the three values on one line and ends it with a newline,
                            // unlike UpdateDetected, which starts with one.
                            MessageText.Text += String.Format(
                                "縦横比 : {0}  面積(%) : {1}  二値化閾値(%) : {2}",
                                aspectRatio,
                                areaThreshold,
                                binaryThreshold);
                            MessageText.Text += Environment.NewLine;
                        }
                    )
                );
        }

        #endregion

        private Boolean CheckParams()
        {
            // A destination is only required when results go to a separate folder. Example: with
            // outputToSrcFolder true and dstPath empty, the check passes. Only emptiness is
            // checked, not whether the folders exist.
            if ((srcPath.Length == 0) || (!outputToSrcFolder && (dstPath.Length == 0)))
            {
                MessageBox.Show(
                    "処理フォルダ・結果フォルダが正しく指定されていません。",
                    "エラー",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                    );
                return false;
            }

            return true;
        }

        #region イベントハンドラ

        private void SrcPathSelectButton_Click(object sender, EventArgs e)
        {
            if (FolderSelectDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                srcPath = FolderSelectDialog.SelectedPath;
                SrcPathText.Text = srcPath;
            }
        }

        private void DstPathSelectButton_Click(object sender, EventArgs e)
        {
            if (FolderSelectDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                dstPath = FolderSelectDialog.SelectedPath;
                DstPathText.Text = dstPath;
            }
        }

        private void recursiveCheck_CheckedChanged(object sender, EventArgs e)
        {
            recursive = recursiveCheck.Checked;
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void AboutButton_Click(object sender, EventArgs e)
        {
            AboutForm aboutForm = new AboutForm();
            aboutForm.SetVersion(VERSION);
            // ShowDialog does not dispose the form, so Dispose is called once the modal dialog
            // returns.
            aboutForm.ShowDialog(this);
            aboutForm.Dispose();
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            if (CheckParams())
            {
                try
                {
                    detector.SrcPath = srcPath;
                    if (outputToSrcFolder)
                    {
                        // With the checkbox set, results go to the source folder and any typed
                        // destination is ignored.
                        detector.DstPath = srcPath;
                    }
                    else
                    {
                        detector.DstPath = dstPath;
                    }
                    detector.Recursive = recursive;
                    // This may be null if no mask was ever entered.
                    detector.MaskFile = maskFile;
                    detector.ResultFilePrefix = resultFilePrefix;
                    detector.Sensitivity = sensitivity;
                    // The buttons change before DetectStart, so a run that completes at once
                    // restores them. If DetectStart throws, the catch restores the idle states.
                    StartButton.Enabled = false;
                    CloseButton.Enabled = false;
                    AboutButton.Enabled = false;
                    DetectCancelButton.Enabled = true;

                    detector.DetectStart();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        ex.Message,
                        "エラー",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    StartButton.Enabled = true;
                    CloseButton.Enabled = true;
                    AboutButton.Enabled = true;
                    DetectCancelButton.Enabled = false;
                }
            }
        }

        private void SrcPathText_TextChanged(object sender, EventArgs e)
        {
            srcPath = SrcPathText.Text;
        }

        private void DstPathText_TextChanged(object sender, EventArgs e)
        {
            dstPath = DstPathText.Text;
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Only asks the detector to stop; the buttons are restored when the detector calls
            // UpdateComplete, where Aborted selects the cancellation message.
            detector.AbortProcess();
        }

        #endregion

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every setting except the mask file is written back. dstPath is saved even when
            // output goes to the source folder.
            options.Sensitivity = sensitivity;
            options.SrcPath = srcPath;
            options.DstPath = dstPath;
            options.Recursive = recursive;
            options.OutputToSrcFolder = outputToSrcFolder;
            options.ResultFilePrefix = resultFilePrefix;
            options.Save();
        }

        private void SensitivityTrack_Scroll(object sender, EventArgs e)
        {
            // Scroll is raised by user moves of the slider, which is the only way this field
            // changes after construction.
            sensitivity = SensitivityTrack.Value;
        }

        private void HelpButton_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            // The path is built from the executable's directory, so the help folder must sit
            // beside the program.
            p.StartInfo.FileName = Application.StartupPath + "\\help\\index.html";
            p.Start();
        }

        private void MaskFileText_TextChanged(object sender, EventArgs e)
        {
            maskFile = MaskFileText.Text;
        }

        private void MaskFileSelectButton_Click(object sender, EventArgs e)
        {
            if (MaskFileSelectDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                maskFile = MaskFileSelectDialog.FileName;
                MaskFileText.Text = maskFile;
            }
        }

        private void OutputToSrcPathCheck_CheckedChanged(object sender, EventArgs e)
        {
            outputToSrcFolder = OutputToSrcPathCheck.Checked;
            // The destination box is disabled while results go to the source folder, but dstPath
            // keeps its value.
            DstPathText.Enabled = !outputToSrcFolder;
        }

        private void ResultFilePrefixText_TextChanged(object sender, EventArgs e)
        {
            resultFilePrefix = ResultFilePrefixText.Text;
        }
    }
}
