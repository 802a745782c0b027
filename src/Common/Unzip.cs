using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SelbeZo
{
    // 自動インポート：監視フォルダに現れたファイル（ZIPは展開して中身）をインポートする
    class Unzip
    {
        // インポート済みのダウンロードファイル（フルパスと更新日時）
        private static readonly HashSet<string> _importedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 作成・変更イベント
        public static async void zipChanged(object sender, FileSystemEventArgs e, Form1 form)
        {
            // Runs on the thread that raised the watcher event. Errors are reported inside
            // ImportDownload, so nothing is rethrown from this async void.
            await ImportDownload(e.FullPath, form);
        }

        // 名前変更イベント（ブラウザはダウンロード完了時に一時ファイルの名前を変更する）
        public static async void zipRenamed(object sender, RenamedEventArgs e)
        {
            // The form is recovered from the watcher's SynchronizingObject. If it is not a Form1,
            // the rename is ignored.
            var form = (sender as FileSystemWatcher)?.SynchronizingObject as Form1;
            if (form != null)
            {
                await ImportDownload(e.FullPath, form);
            }
        }

        // ダウンロードファイルを1回だけインポートする
        private static async Task ImportDownload(string fullPath, Form1 form)
        {
            try
            {
                var info = new FileInfo(fullPath);
                // 書き込み前の空ファイルは次のイベントで処理する
                if (!info.Exists || info.Length == 0)
                    return;
                // The key is the path plus the last write time. Created, Changed and Renamed for
                // the same finished download import once, while a rewrite with a new timestamp
                // imports again. The set is never cleared.
                if (!_importedFiles.Add(info.FullName + "|" + info.LastWriteTimeUtc.Ticks))
                    return;

                string folder = info.DirectoryName;
                // The extension is lower-cased, so ".ZIP" is also extracted. Every other file is
                // imported directly.
                if (info.Extension.ToLower() != ".zip")
                {
                    await form.ImportFile(DownloadPath.FromFile(info.FullName, folder));
                    return;
                }

                // ZIPと同じ場所に同名のフォルダを作って展開し、対応ファイルをインポート
                string extractFolder = Path.Combine(folder, Path.GetFileNameWithoutExtension(info.Name));
                // Does nothing if the folder already exists, for example when the same ZIP arrives
                // again.
                Directory.CreateDirectory(extractFolder);
                var extracted = new List<string>();
                // Entry names are decoded as Shift_JIS.
                using (var archive = ZipFile.Open(info.FullName, ZipArchiveMode.Read, Encoding.GetEncoding("Shift_JIS")))
                {
                    // Entries with an empty Name are directory entries and are skipped. All files
                    // land flat in one folder regardless of their path in the archive.
                    foreach (var entry in archive.Entries.Where(entry => entry.Name != ""))
                    {
                        // A second "part.stp" from another archive folder becomes "part_2.stp",
                        // and a third becomes "part_3.stp".
                        string file = Path.Combine(extractFolder, entry.Name);
                        // 別のフォルダにある同名のファイルは番号を付けて、先のファイルを上書きしない
                        for (int n = 2; extracted.Contains(file, StringComparer.OrdinalIgnoreCase); n++)
                            file = Path.Combine(extractFolder, $"{Path.GetFileNameWithoutExtension(entry.Name)}_{n}{Path.GetExtension(entry.Name)}");
                        // Overwrite is allowed, so files left by an earlier extraction of the same
                        // ZIP are replaced.
                        entry.ExtractToFile(file, true);
                        extracted.Add(file);
                    }
                }

                foreach (string file in extracted)
                {
                    string ext = Path.GetExtension(file).ToLower();
                    if (Constants.Supported3DExtensions.Contains(ext) || Constants.Supported2DExtensions.Contains(ext))
                    {
                        // Only 3D and 2D files are imported; other extracted files stay on disk.
                        // The ZIP's folder, not the extraction folder, is passed along.
                        await form.ImportFile(DownloadPath.FromFile(file, folder));
                    }
                }
            }
            catch (Exception ex)
            {
                // One catch covers the whole download: a failure stops the remaining ZIP entries
                // and is shown once.
                MsgShow.Err($"自動インポート中にエラーが発生しました: {ex.Message}");
            }
        }
    }
}
