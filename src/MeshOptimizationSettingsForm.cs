using System;
using System.Windows.Forms;
using SelbeZo.MeshProcessing;

namespace SelbeZo
{
    // STLインポート（メッシュ最適化）の設定フォーム
    public partial class MeshOptimizationSettingsForm : Form
    {
        public MeshOptimizationSettingsForm()
        {
            InitializeComponent();
            // Items are enum names as strings, so SelectedItem is always set and saved as a name,
            // never as an enum value.
            cmbSmoothingAlgorithm.Items.AddRange(Enum.GetNames(typeof(SmoothingAlgorithmType)));
        }

        // 保存されている設定を表示
        private void MeshOptimizationSettingsForm_Load(object sender, EventArgs e)
        {
            var settings = Properties.Settings.Default;
            cbSTLoptimization.Checked = settings.STLoptimization;
            cbApplyRepair.Checked = settings.ApplyRepair;
            cbApplySmoothing.Checked = settings.ApplySmoothing;
            // A stored name that no longer parses falls back to CotangentLaplacian, so an item is
            // always selected; btnOK_Click calls SelectedItem.ToString() and needs one.
            cmbSmoothingAlgorithm.SelectedItem = Enum.TryParse(settings.SmoothingAlgorithm, out SmoothingAlgorithmType algorithm)
                ? algorithm.ToString() : SmoothingAlgorithmType.CotangentLaplacian.ToString();
            SetValue(nudSmoothingIterations, settings.SmoothingIterations, 1m);
            SetValue(nudSmoothingLambda, settings.SmoothingLambda, 0.5m);
            cbPreserveVolume.Checked = settings.PreserveVolume;
            cbApplySimplification.Checked = settings.ApplySimplification;
            SetValue(nudSimplificationRatio, settings.SimplificationRatio, 0.5m);
            cbUseGPU.Checked = settings.UseGPU;
        }

        // 数値設定を表示（読めない値は既定値、範囲外は範囲内に収める）
        private static void SetValue(NumericUpDown control, string value, decimal defaultValue)
        {
            // Parsing uses the current culture, as do the ToString calls in btnOK_Click, so values
            // round-trip only while the culture stays the same.
            decimal number = decimal.TryParse(value, out decimal parsed) ? parsed : defaultValue;
            // Assigning Value outside Minimum..Maximum throws, hence the clamp; e.g. with a range
            // of 0 to 1, a stored "1.5" shows as 1.
            control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, number));
        }

        // OK：設定を保存して閉じる
        private void btnOK_Click(object sender, EventArgs e)
        {
            var settings = Properties.Settings.Default;
            settings.STLoptimization = cbSTLoptimization.Checked;
            settings.ApplyRepair = cbApplyRepair.Checked;
            settings.ApplySmoothing = cbApplySmoothing.Checked;
            settings.SmoothingAlgorithm = cmbSmoothingAlgorithm.SelectedItem.ToString();
            // The "0" format stores a whole number, e.g. 2.6 is saved as "3".
            settings.SmoothingIterations = nudSmoothingIterations.Value.ToString("0");
            settings.SmoothingLambda = nudSmoothingLambda.Value.ToString();
            settings.PreserveVolume = cbPreserveVolume.Checked;
            settings.ApplySimplification = cbApplySimplification.Checked;
            settings.SimplificationRatio = nudSimplificationRatio.Value.ToString();
            settings.UseGPU = cbUseGPU.Checked;
            // Settings are persisted before DialogResult is set, so the caller sees OK only after
            // the save.
            settings.Save();

            DialogResult = DialogResult.OK;
            Close();
        }

        // キャンセル：保存せずに閉じる
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
