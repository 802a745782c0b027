using System;
using System.Windows.Forms;

namespace SelbeZo
{
    // Parasolidインポート設定とSTLメッシュ検証のテスト用フォーム
    public partial class Form2 : Form
    {
        public Form2()
        {
            InitializeComponent();
        }

        private void Form2_Load(object sender, EventArgs e)
        {
            cbUseParaImport.Checked = Properties.Settings.Default.UseParaImport;
        }

        // Parasolidインポートの使用有無を保存
        private void cbUseParaImport_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.UseParaImport = cbUseParaImport.Checked;
            Properties.Settings.Default.Save();
        }

        // 検証するSTLファイルを選択
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "STLファイル(*.stl)|*.stl|すべてのファイル(*.*)|*.*";
                ofd.Title = "検証するSTLファイルを選択してください";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    tbStlPath.Text = ofd.FileName;
                }
            }
        }

        private void btnVerifyStl_Click(object sender, EventArgs e)
        {
            ShowResult(Form1.VerifyStlForForm);
        }

        private void btnDetectHoles_Click(object sender, EventArgs e)
        {
            ShowResult(Form1.DetectHolesOnly);
        }

        private void btnCheckManifold_Click(object sender, EventArgs e)
        {
            ShowResult(Form1.CheckManifoldOnly);
        }

        private void btnVerifyMesh_Click(object sender, EventArgs e)
        {
            ShowResult(Form1.VerifyMesh);
        }

        // 選択したSTLファイルの検証結果を表示
        private void ShowResult(Func<string, string> check)
        {
            if (string.IsNullOrEmpty(tbStlPath.Text))
            {
                MsgShow.Err("STLファイルを選択してください。");
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                tbResult.Text = check(tbStlPath.Text).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
    }
}
