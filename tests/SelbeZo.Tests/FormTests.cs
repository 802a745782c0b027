/*
 * Drives the application's forms as a user would: it finds controls by name, sets their values or
 * clicks buttons inside Ui.Run, then checks the effect. Effects are read in two places: the
 * "sxnet:" lines collected in an IcadSession's Output, and the values in
 * Properties.Settings.Default after Reload has read them back from storage. Form1 is covered for
 * watched-folder import, drag and drop and the always-on-top box, MeshOptimizationSettingsForm for
 * OK versus Cancel, and Form2 for the Parasolid option and the STL checks.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelbeZo.MeshProcessing;
using Xunit;

namespace SelbeZo.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Controls.Find with true also searches nested containers, and Single throws on zero or
        /// several matches, so a renamed or duplicated control name fails the test here rather than
        /// later.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// The file is written only after the box is checked, so the watcher sees it being created;
        /// the test then asserts that exactly one put happens and that closing the form stores the
        /// path and the flag.
        /// </summary>
        [Fact]
        public void 自動インポート_有効にした監視フォルダのファイルを1回取り込み_閉じると設定を保存する()
        {
            using (var icad = new IcadSession())
            Ui.Run(async () =>
            {
                string watched = Directory.CreateDirectory(Path.Combine(icad.Dir, "downloads")).FullName;
                string file = Path.Combine(watched, "cover.igs");
                var form = new Form1();
                form.Show();
                Find<TextBox>(form, "tbPath").Text = watched;
                Find<CheckBox>(form, "CBimportvalid").Checked = true;

                File.WriteAllText(file, "IGES");
                // Polls up to 50 × 100 ms (5 s) for the first put line. The extra 500 ms
                // afterwards gives a second, duplicate import time to appear before the
                // single-count check.
                for (int i = 0; i < 50 && !icad.Output.Contains("sxnet: put"); i++)
                    await Task.Delay(100);
                await Task.Delay(500);
                form.Close();

                // StartsWith is used because each line continues with " -> model" and may end in a
                // carriage return.
                Assert.Single(icad.Output.Split('\n'), l => l.StartsWith($"sxnet: put {file}"));
                // Reload drops in-memory values and reads the stored ones, so these asserts prove
                // that Close saved the values rather than only setting them.
                Properties.Settings.Default.Reload();
                Assert.Equal(watched, Properties.Settings.Default.SaveTbPath);
                Assert.True(Properties.Settings.Default.SaveCBimportvalid);

                // 後のテストに監視を残さない
                Form1.fileSystemWatcher1.EnableRaisingEvents = false;
                // The stored flag is also set back and saved, because Close above persisted it as
                // true.
                Properties.Settings.Default.SaveCBimportvalid = false;
                Properties.Settings.Default.Save();
            });
        }

        [Fact]
        public void ドロップエリアに落としたファイルを手動インポートと同じく取り込む()
        {
            using (var icad = new IcadSession())
            Ui.Run(() =>
            {
                string file = icad.File("dropped.stp");
                var form = new Form1();
                form.Show();
                var dropArea = Find<TextBox>(form, "textBox1");
                // The data carries one path in the FileDrop format, the same shape Explorer gives
                // a drop.
                var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                // OnDragDrop is protected, so reflection calls it to raise DragDrop on textBox1
                // without a real OLE drag.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dropArea, new object[] { drop });
                form.Close();

                // MAIN is the model the stub creates and activates in init, so the dropped file
                // must land in the active model.
                Assert.Contains($"sxnet: put {file} -> MAIN", icad.Output);
            });
        }

        [Fact]
        public void 常に手前に表示をチェックするとTopMostになる()
        {
            using (new IcadSession())
            Ui.Run(() =>
            {
                var form = new Form1();
                form.Show();
                // Setting Checked raises the box's change handler synchronously, so TopMost can be
                // checked on the next line.
                Find<CheckBox>(form, "alwaysOnTopCheckBox").Checked = true;
                Assert.True(form.TopMost);
                form.Close();
            });
        }

        [Fact]
        public void STL設定フォーム_OKで保存しキャンセルでは保存しない()
        {
            // Known starting values make each change made through the form visible after Reload;
            // these assignments are only in memory until the form saves.
            var settings = Properties.Settings.Default;
            settings.ApplySmoothing = false;
            settings.SmoothingAlgorithm = "CotangentLaplacian";
            settings.SimplificationRatio = "0.5";

            Ui.Run(() =>
            {
                var form = new MeshOptimizationSettingsForm();
                form.Show();
                Find<CheckBox>(form, "cbApplySmoothing").Checked = true;
                Find<ComboBox>(form, "cmbSmoothingAlgorithm").SelectedItem = "UniformLaplacian";
                Find<NumericUpDown>(form, "nudSimplificationRatio").Value = 0.3m;
                // OK has to both save and close the form; IsDisposed confirms the close.
                Find<Button>(form, "btnOK").PerformClick();
                Assert.True(form.IsDisposed);
            });
            settings.Reload();
            Assert.True(settings.ApplySmoothing);
            Assert.Equal("UniformLaplacian", settings.SmoothingAlgorithm);
            // The NumericUpDown value 0.3m is stored as the string setting SimplificationRatio, so
            // it is parsed back to compare.
            Assert.Equal(0.3f, float.Parse(settings.SimplificationRatio));

            Ui.Run(() =>
            {
                var form = new MeshOptimizationSettingsForm();
                form.Show();
                // The new form shows the saved algorithm, proving it loads its controls from
                // settings.
                Assert.Equal("UniformLaplacian", Find<ComboBox>(form, "cmbSmoothingAlgorithm").SelectedItem);
                Find<CheckBox>(form, "cbApplySmoothing").Checked = false;
                Find<Button>(form, "btnCancel").PerformClick();
            });
            settings.Reload();
            // Still true after Cancel, although the box was unchecked, so Cancel wrote nothing.
            Assert.True(settings.ApplySmoothing);
        }

        [Fact]
        public void Form2_Parasolid設定を保存しメッシュ検査の結果を表示する()
        {
            string dir = Path.Combine(Path.GetTempPath(), "selbezo-form2");
            Directory.CreateDirectory(dir);
            string cube = Path.Combine(dir, "cube.stl");
            string openBox = Path.Combine(dir, "box.stl");
            StlWriter.SaveToStl(Mesh.FromStlData(Shapes.Cube()), cube, false);
            // Dropping the first two triangles of the cube opens it; the test expects this to show
            // as one hole bounded by 4 edges.
            StlWriter.SaveToStl(Mesh.FromStlData(Shapes.Cube().Skip(2).ToList()), openBox, false);

            Properties.Settings.Default.UseParaImport = false;
            Ui.Run(() =>
            {
                var form = new Form2();
                form.Show();
                // Checking the box alone must persist the setting; no OK button is involved, and
                // Reload right after proves the save.
                Find<CheckBox>(form, "cbUseParaImport").Checked = true;
                Properties.Settings.Default.Reload();
                Assert.True(Properties.Settings.Default.UseParaImport);

                var result = Find<TextBox>(form, "tbResult");
                Find<TextBox>(form, "tbStlPath").Text = cube;
                Find<Button>(form, "btnVerifyStl").PerformClick();
                Assert.Contains("マニフォールド ✓", result.Text);
                Assert.Contains("閉じたメッシュ（穴なし） ✓", result.Text);

                Find<TextBox>(form, "tbStlPath").Text = openBox;
                Find<Button>(form, "btnDetectHoles").PerformClick();
                // btnVerifyStl and btnDetectHoles both read the path from tbStlPath and write to
                // the same tbResult box.
                Assert.Contains("メッシュに 1 個の穴が見つかりました。", result.Text);
                Assert.Contains("エッジ数=4", result.Text);
                form.Close();
            });
        }
    }
}
