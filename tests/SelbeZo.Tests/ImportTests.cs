/*
 * Exercises the import pipeline below the UI: reading ICADDIR at startup, PartImport's name
 * cleanup, placing, opening and Parasolid import, Form1.ImportFile's choice of route by extension
 * and settings, STL conversion with repair, smoothing and simplification, and the Unzip watcher
 * handlers. Each test works inside an IcadSession: icad.File creates input files under icad.Dir,
 * Output collects the "sxnet:" lines printed by the stub, and Errors collects the messages shown
 * to the user. Outcomes are checked as exact "sxnet: put/open/save" lines plus an empty or exact
 * error list, so a duplicate call or an unexpected message fails the test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using SelbeZo.MeshProcessing;
using sxnet;
using Xunit;

namespace SelbeZo.Tests
{
    public class StartupTests
    {
        [Fact]
        public void GetEnvi_ICADDIRが無ければエラーを出して空文字を返す()
        {
            using (var icad = new IcadSession())
            {
                // The session sets ICADDIR to its own Dir, so GetEnvi returns that folder.
                Assert.Equal(icad.Dir, ICADcommon.GetEnvi());

                // With the variable removed, GetEnvi returns "" and records exactly one error,
                // instead of throwing.
                Environment.SetEnvironmentVariable("ICADDIR", null);
                Assert.Equal("", ICADcommon.GetEnvi());
                Assert.Equal(new[] { "iCADがインストールされていません。" }, icad.Errors);
            }
        }

        [Fact]
        public void CleanImportTempDir_前回の一時ファイルを削除する()
        {
            // The folder is created first so that a leftover file exists for CleanImportTempDir to
            // delete.
            Directory.CreateDirectory(PartImport.ImportTempDir);
            string leftover = Path.Combine(PartImport.ImportTempDir, "leftover.icd");
            File.WriteAllText(leftover, "old");

            PartImport.CleanImportTempDir();

            Assert.False(File.Exists(leftover));
        }
    }

    public class PartImportTests
    {
        [Fact]
        public void ProcessFileName_禁則文字と40バイト超を整えて一時フォルダにコピーする()
        {
            using (var icad = new IcadSession())
            {
                // 整った名前はそのまま、コピーもしない
                string plain = icad.File("part-1.stp");
                // The out folder tells the caller where the file to import lives: the original
                // folder when the name needed no change, or ImportTempDir when a renamed copy was
                // made.
                Assert.Equal("part-1", PartImport.ProcessFileName("part-1", ".stp", icad.Dir, plain, out string folder));
                Assert.Equal(icad.Dir, folder);

                // 空白・禁則文字を除き、コピー先のフォルダを返す
                string dirty = icad.File("my part;1.stp", "step");
                // "my part;1" loses the space and the semicolon to give "mypart1"; the copy keeps
                // the original contents under the new name.
                Assert.Equal("mypart1", PartImport.ProcessFileName("my part;1", ".stp", icad.Dir, dirty, out folder));
                Assert.Equal(PartImport.ImportTempDir, folder);
                Assert.Equal("step", File.ReadAllText(Path.Combine(folder, "mypart1.stp")));

                // Shift_JISで40バイトに切り詰める（全角は2バイト）
                string longName = new string('部', 25);
                // 25 full-width characters take 50 bytes in Shift_JIS, so the name is cut to 20
                // characters, which is 40 bytes.
                string cut = PartImport.ProcessFileName(longName, ".stp", icad.Dir, icad.File(longName + ".stp"), out folder);
                Assert.Equal(new string('部', 20), cut);
                Assert.Equal(40, Encoding.GetEncoding("Shift_JIS").GetByteCount(cut));
            }
        }

        [Fact]
        public void PlacePart_アクティブなモデルにパーツとして配置する()
        {
            using (var icad = new IcadSession())
            {
                string file = icad.File("bracket.stp");
                // The file is put into the active model MAIN as a part, not opened as a model.
                PartImport.PlacePart("bracket", ".stp", icad.Dir, file);
                Assert.Contains($"sxnet: put {file} -> MAIN", icad.Output);
                Assert.Empty(icad.Errors);
            }
        }

        [Fact]
        public void OpenPart_同じ図面を2度開くと拒否する()
        {
            using (var icad = new IcadSession())
            {
                string file = icad.File("plate.dxf");
                // A DXF opens as a new model, becomes the active one, and takes its name from the
                // file name without its extension.
                PartImport.OpenPart("plate", ".dxf", icad.Dir, file);
                Assert.Equal("plate", SxModel.getActive().getInf().name);
                Assert.Empty(icad.Errors);

                // The second call must be refused before anything reaches the stub, so Output
                // still holds only one open line.
                PartImport.OpenPart("plate", ".dxf", icad.Dir, file);
                Assert.Equal(new[] { "すでに同名のファイルがインポートされています" }, icad.Errors);
                Assert.Single(icad.Output.Split('\n'), l => l.StartsWith("sxnet: open"));
            }
        }

        [Fact]
        public void ParasolidImport_開いて保存した部品を配置し_未保存の図面には拒否する()
        {
            using (var icad = new IcadSession())
            {
                string file = icad.File("shaft.x_t");
                // The Parasolid file is opened, saved as shaft.icd in ImportTempDir, and that
                // saved file is what gets put into MAIN.
                PartImport.ParasolidImport("shaft", ".x_t", icad.Dir, file);
                string saved = Path.Combine(PartImport.ImportTempDir, "shaft.icd");
                Assert.Contains($"sxnet: save {saved}", icad.Output);
                Assert.Contains($"sxnet: put {saved} -> MAIN", icad.Output);
                Assert.Empty(icad.Errors);

                // 未保存の図面（開いたDXF）がアクティブなら配置しない
                PartImport.OpenPart("plate", ".dxf", icad.Dir, icad.File("plate.dxf"));
                PartImport.ParasolidImport("shaft", ".x_t", icad.Dir, file);
                // Errors was empty before, so Single means this second import produced exactly one
                // message, naming the unsaved model.
                Assert.Single(icad.Errors);
                Assert.Contains("「plate」が保存されていません", icad.Errors[0]);
            }
        }
    }

    public class ImportDispatchTests
    {
        [Fact]
        public void ImportFile_拡張子と設定で振り分ける()
        {
            using (var icad = new IcadSession())
            Ui.Run(async () =>
            {
                var form = new Form1();
                string parasolid = icad.File("shaft.x_t");
                Properties.Settings.Default.UseParaImport = true;
                // With UseParaImport on, a .x_t file takes the Parasolid route, which starts by
                // opening the file.
                await form.ImportFile(DownloadPath.FromFile(parasolid));
                Assert.Contains($"sxnet: open {parasolid}", icad.Output);

                Properties.Settings.Default.UseParaImport = false;
                // With the option off, the same file is put straight into MAIN as a part.
                await form.ImportFile(DownloadPath.FromFile(parasolid));
                Assert.Contains($"sxnet: put {parasolid} -> MAIN", icad.Output);

                await form.ImportFile(DownloadPath.FromFile(icad.File("notes.txt")));
                // Only the .txt produced an error, so both .x_t imports finished cleanly.
                Assert.Equal(new[] { "サポートされていないファイル形式です" }, icad.Errors);
                form.Dispose();
            });
        }

        [Fact]
        public void ImportFile_STLは変換して修復とスムージングと簡略化をしてから開く()
        {
            using (var icad = new IcadSession())
            {
                var settings = Properties.Settings.Default;
                settings.STLoptimization = true;
                settings.ApplyRepair = true;
                settings.ApplySmoothing = true;
                settings.ApplySimplification = true;
                settings.SimplificationRatio = "0.5";
                settings.SmoothingAlgorithm = "CotangentLaplacian";

                // An 8-character random suffix keeps the file name distinct from files left by
                // earlier runs.
                string name = "sphere" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string input = Path.Combine(icad.Dir, name + ".stl");
                // The input is written with the flag set to true, but the converted file checked
                // below must be text STL beginning with "solid".
                StlWriter.SaveToStl(Mesh.FromStlData(Shapes.Sphere(4)), input, true);

                Ui.Run(async () =>
                {
                    using (var form = new Form1())
                    {
                        form.Show();
                        await form.ImportFile(DownloadPath.FromFile(input));
                    }
                });

                // Exactly one open line is expected; the path follows the fixed prefix, and Trim
                // removes a trailing carriage return.
                string line = icad.Output.Split('\n').Single(l => l.StartsWith("sxnet: open"));
                string output = line.Substring("sxnet: open ".Length).Trim();
                Assert.Equal(name + ".stl", Path.GetFileName(output));
                Assert.StartsWith("solid", File.ReadAllText(output));
                var result = StlReader.ReadStlFile(output);
                // Between 100 and 2560 (5120 / 2) triangles, in line with SimplificationRatio 0.5.
                Assert.InRange(result.Count, 100, 5120 / 2);
                string check = Form1.VerifyStlForForm(output);
                Assert.Contains("マニフォールド ✓", check);
                Assert.Contains("閉じたメッシュ（穴なし） ✓", check);
                Assert.Empty(icad.Errors);
            }
        }
    }

    public class UnzipTests
    {
        /// <summary>
        /// Builds the Created event a watcher would raise, splitting the path into folder and name;
        /// sender is null and the form is passed directly.
        /// </summary>
        private static void Created(string path, Form1 form)
        {
            Unzip.zipChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(path), Path.GetFileName(path)), form);
        }

        [Fact]
        public void Zipを展開して中の対応ファイルを1回ずつインポートする()
        {
            using (var icad = new IcadSession())
            Ui.Run(() =>
            {
                var form = new Form1();
                string zip = Path.Combine(icad.Dir, "pack.zip");
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    foreach (var entry in new[] { "bracket.stp", "plate.dxf", "readme.txt" })
                        using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                            writer.Write("data");
                }

                // Created and then Changed for the same zip mimic a watcher firing twice for one
                // download; each supported entry must still be imported only once.
                Created(zip, form);
                Unzip.zipChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Changed, icad.Dir, "pack.zip"), form);

                // Extraction goes into a folder named after the zip without its extension, next to
                // the zip.
                string folder = Path.Combine(icad.Dir, "pack");
                Assert.True(File.Exists(Path.Combine(folder, "readme.txt")));
                var lines = icad.Output.Split('\n').Where(l => l.StartsWith("sxnet: put") || l.StartsWith("sxnet: open")).ToList();
                // The order follows the entries: the .stp is placed, the .dxf is opened, and
                // readme.txt is extracted but neither imported nor reported as unsupported.
                Assert.Equal(new[]
                {
                    $"sxnet: put {Path.Combine(folder, "bracket.stp")} -> MAIN",
                    $"sxnet: open {Path.Combine(folder, "plate.dxf")}",
                }, lines.Select(l => l.TrimEnd()));
                Assert.Empty(icad.Errors);
                form.Dispose();
            });
        }

        [Fact]
        public void 単体のファイルは名前変更イベントからも1回だけインポートする()
        {
            using (var icad = new IcadSession())
            Ui.Run(() =>
            {
                var form = new Form1();
                // zipRenamed gets the form from the sender's SynchronizingObject, so the watcher
                // must carry it.
                var watcher = new FileSystemWatcher { SynchronizingObject = form };
                string file = icad.File("cover.igs");
                // The browser's rename from cover.igs.crdownload to cover.igs is followed by a
                // Created event for the same file; together they must give one put.
                Unzip.zipRenamed(watcher, new RenamedEventArgs(WatcherChangeTypes.Renamed, icad.Dir, "cover.igs", "cover.igs.crdownload"));
                Created(file, form);

                Assert.Single(icad.Output.Split('\n'), l => l.StartsWith($"sxnet: put {file}"));
                form.Dispose();
            });
        }
    }
}
