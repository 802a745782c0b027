namespace SelbeZo
{
    partial class MeshOptimizationSettingsForm
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.cbSTLoptimization = new System.Windows.Forms.CheckBox();
            this.cbApplyRepair = new System.Windows.Forms.CheckBox();
            this.cbApplySmoothing = new System.Windows.Forms.CheckBox();
            this.cbPreserveVolume = new System.Windows.Forms.CheckBox();
            this.cbApplySimplification = new System.Windows.Forms.CheckBox();
            this.cbUseGPU = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbSmoothingAlgorithm = new System.Windows.Forms.ComboBox();
            this.nudSmoothingIterations = new System.Windows.Forms.NumericUpDown();
            this.nudSmoothingLambda = new System.Windows.Forms.NumericUpDown();
            this.nudSimplificationRatio = new System.Windows.Forms.NumericUpDown();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudSmoothingIterations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSmoothingLambda)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSimplificationRatio)).BeginInit();
            this.SuspendLayout();
            // 
            // cbSTLoptimization
            // 
            this.cbSTLoptimization.AutoSize = true;
            this.cbSTLoptimization.Location = new System.Drawing.Point(12, 12);
            this.cbSTLoptimization.Name = "cbSTLoptimization";
            this.cbSTLoptimization.TabIndex = 0;
            this.cbSTLoptimization.Text = "STL最適化を有効にする";
            this.cbSTLoptimization.UseVisualStyleBackColor = true;
            // 
            // cbApplyRepair
            // 
            this.cbApplyRepair.AutoSize = true;
            this.cbApplyRepair.Location = new System.Drawing.Point(28, 40);
            this.cbApplyRepair.Name = "cbApplyRepair";
            this.cbApplyRepair.TabIndex = 1;
            this.cbApplyRepair.Text = "メッシュ修復（穴埋め・非多様体修復）";
            this.cbApplyRepair.UseVisualStyleBackColor = true;
            // 
            // cbApplySmoothing
            // 
            this.cbApplySmoothing.AutoSize = true;
            this.cbApplySmoothing.Location = new System.Drawing.Point(28, 68);
            this.cbApplySmoothing.Name = "cbApplySmoothing";
            this.cbApplySmoothing.TabIndex = 2;
            this.cbApplySmoothing.Text = "スムージング";
            this.cbApplySmoothing.UseVisualStyleBackColor = true;
            // 
            // cbPreserveVolume
            // 
            this.cbPreserveVolume.AutoSize = true;
            this.cbPreserveVolume.Location = new System.Drawing.Point(28, 152);
            this.cbPreserveVolume.Name = "cbPreserveVolume";
            this.cbPreserveVolume.TabIndex = 3;
            this.cbPreserveVolume.Text = "体積を保持";
            this.cbPreserveVolume.UseVisualStyleBackColor = true;
            // 
            // cbApplySimplification
            // 
            this.cbApplySimplification.AutoSize = true;
            this.cbApplySimplification.Location = new System.Drawing.Point(28, 180);
            this.cbApplySimplification.Name = "cbApplySimplification";
            this.cbApplySimplification.TabIndex = 4;
            this.cbApplySimplification.Text = "メッシュ簡略化";
            this.cbApplySimplification.UseVisualStyleBackColor = true;
            // 
            // cbUseGPU
            // 
            this.cbUseGPU.AutoSize = true;
            this.cbUseGPU.Location = new System.Drawing.Point(12, 236);
            this.cbUseGPU.Name = "cbUseGPU";
            this.cbUseGPU.TabIndex = 5;
            this.cbUseGPU.Text = "GPUを使用（OpenCL）";
            this.cbUseGPU.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(44, 100);
            this.label1.Name = "label1";
            this.label1.TabIndex = 6;
            this.label1.Text = "アルゴリズム";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(44, 128);
            this.label2.Name = "label2";
            this.label2.TabIndex = 7;
            this.label2.Text = "反復回数";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(184, 128);
            this.label3.Name = "label3";
            this.label3.TabIndex = 8;
            this.label3.Text = "強度（λ）";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(44, 212);
            this.label4.Name = "label4";
            this.label4.TabIndex = 9;
            this.label4.Text = "削減率";
            // 
            // cmbSmoothingAlgorithm
            // 
            this.cmbSmoothingAlgorithm.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSmoothingAlgorithm.FormattingEnabled = true;
            this.cmbSmoothingAlgorithm.Location = new System.Drawing.Point(110, 96);
            this.cmbSmoothingAlgorithm.Name = "cmbSmoothingAlgorithm";
            this.cmbSmoothingAlgorithm.Size = new System.Drawing.Size(200, 20);
            this.cmbSmoothingAlgorithm.TabIndex = 10;
            // 
            // nudSmoothingIterations
            // 
            this.nudSmoothingIterations.Increment = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSmoothingIterations.Location = new System.Drawing.Point(110, 124);
            this.nudSmoothingIterations.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.nudSmoothingIterations.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSmoothingIterations.Name = "nudSmoothingIterations";
            this.nudSmoothingIterations.Size = new System.Drawing.Size(60, 19);
            this.nudSmoothingIterations.TabIndex = 11;
            this.nudSmoothingIterations.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // nudSmoothingLambda
            // 
            this.nudSmoothingLambda.DecimalPlaces = 2;
            this.nudSmoothingLambda.Increment = new decimal(new int[] {
            5,
            0,
            0,
            131072});
            this.nudSmoothingLambda.Location = new System.Drawing.Point(250, 124);
            this.nudSmoothingLambda.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudSmoothingLambda.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.nudSmoothingLambda.Name = "nudSmoothingLambda";
            this.nudSmoothingLambda.Size = new System.Drawing.Size(60, 19);
            this.nudSmoothingLambda.TabIndex = 12;
            this.nudSmoothingLambda.Value = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            // 
            // nudSimplificationRatio
            // 
            this.nudSimplificationRatio.DecimalPlaces = 2;
            this.nudSimplificationRatio.Increment = new decimal(new int[] {
            5,
            0,
            0,
            131072});
            this.nudSimplificationRatio.Location = new System.Drawing.Point(110, 208);
            this.nudSimplificationRatio.Maximum = new decimal(new int[] {
            95,
            0,
            0,
            131072});
            this.nudSimplificationRatio.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            131072});
            this.nudSimplificationRatio.Name = "nudSimplificationRatio";
            this.nudSimplificationRatio.Size = new System.Drawing.Size(60, 19);
            this.nudSimplificationRatio.TabIndex = 13;
            this.nudSimplificationRatio.Value = new decimal(new int[] {
            5,
            0,
            0,
            131072});
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(154, 268);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 14;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(235, 268);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 15;
            this.btnCancel.Text = "キャンセル";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // MeshOptimizationSettingsForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(322, 303);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.nudSimplificationRatio);
            this.Controls.Add(this.nudSmoothingLambda);
            this.Controls.Add(this.nudSmoothingIterations);
            this.Controls.Add(this.cmbSmoothingAlgorithm);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbUseGPU);
            this.Controls.Add(this.cbApplySimplification);
            this.Controls.Add(this.cbPreserveVolume);
            this.Controls.Add(this.cbApplySmoothing);
            this.Controls.Add(this.cbApplyRepair);
            this.Controls.Add(this.cbSTLoptimization);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MeshOptimizationSettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "STLインポート設定";
            this.Load += new System.EventHandler(this.MeshOptimizationSettingsForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.nudSmoothingIterations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSmoothingLambda)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudSimplificationRatio)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox cbSTLoptimization;
        private System.Windows.Forms.CheckBox cbApplyRepair;
        private System.Windows.Forms.CheckBox cbApplySmoothing;
        private System.Windows.Forms.CheckBox cbPreserveVolume;
        private System.Windows.Forms.CheckBox cbApplySimplification;
        private System.Windows.Forms.CheckBox cbUseGPU;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cmbSmoothingAlgorithm;
        private System.Windows.Forms.NumericUpDown nudSmoothingIterations;
        private System.Windows.Forms.NumericUpDown nudSmoothingLambda;
        private System.Windows.Forms.NumericUpDown nudSimplificationRatio;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}
