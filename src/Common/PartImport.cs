/*
 * Brings a downloaded CAD file into iCAD in one of three ways. ParasolidImport reads it through an
 * ICADmacro, saves the result to a temp folder and places it as a part in the drawing that was
 * active. PlacePart hands it to the macro's part placement, and OpenPart opens it in its own
 * window. Each first runs ProcessFileName, which sanitises and shortens the name and, when it
 * changes, copies the file under the new name into ImportTempDir and uses that folder.
 * CleanImportTempDir empties that folder, and DownloadPath splits a file path into the fields
 * these methods take.
 */
using System;
using System.IO;
using sxnet;

namespace SelbeZo
{
    class PartImport
    {
        // 一時コピー先（%TEMP%\ATimportTmp）。import/open共通。残留ファイル判定でもアプリ側から参照する。
        internal static string ImportTempDir
        {
            // The trimmed temp path and Constants.TempFolderName are joined by plain
            // concatenation, so that constant must begin with a separator for the result to be a
            // subfolder.
            get { return Path.GetTempPath().TrimEnd('\\') + Constants.TempFolderName; }
        }

        // SelbeZo一時フォルダ内のファイルを削除。%TEMP%直下の他ファイルは触らないためフォルダ単位で削除する
        internal static void CleanImportTempDir()
        {
            // A missing folder means nothing to clean. Only top-level files are deleted, and a
            // file another process holds open is left for a later run.
            if (!Directory.Exists(ImportTempDir))
                return;
            foreach (var file in Directory.GetFiles(ImportTempDir))
            {
                try { File.Delete(file); }
                catch (IOException) { /* 他プロセスのロックは静かに諦める */ }
                catch (UnauthorizedAccessException) { /* 同上 */ }
            }
        }

        /// <summary>
        /// Stops before importing when the active drawing has never been saved (its path is empty).
        /// Then it sanitises the name, reads the file through the macro, saves the new model to the
        /// temp folder, closes its window and places it in the original drawing.
        /// </summary>
        public static void ParasolidImport(string strGetName, string strGetext,
            string strGetFilepath, string strGetFullpath)
        {
            try {
                // 前提条件: 図面が未保存だと相対.ICDパスが壊れて .prj/.log 残骸になるため、必須化
                var preCheckModel = SxModel.getActive();
                // When no model is active, preCheckModel is null and the import goes ahead without
                // this check.
                if (preCheckModel != null && string.IsNullOrEmpty(preCheckModel.getInf().path))
                {
                    MsgShow.Err($"配置先の図面「{preCheckModel.getInf().name}」が保存されていません。\n図面を保存してから、もう一度インポートしてください。");
                    return;
                }

                var cleanName = ProcessFileName(strGetName, strGetext, strGetFilepath, strGetFullpath, out string filePath);
                if (cleanName == null)
                {
                    MsgShow.Err("ファイル名の処理に失敗しました");
                    return;
                }

                // iCADウィンドウをアクティブ化（失敗してもログ出力のみで続行）
                if (!AppActivater.ActivateApplication("icadx"))
                {
                    Console.WriteLine("iCADのアクティベーションに失敗しました。処理を継続します。");
                }

                // 配置先図面のファイル存在チェックを抑止し、.PRJファイル問題を軽減
                var activeWindow = SxWindow.getActive();
                activeWindow.setDim(true);

                // パーツ読み込み
                ICADmacro macro = new ICADmacro();
                macro.ParaIn(filePath, cleanName, strGetext);

                // 読み込んだ図面を取得
                var newModel = SxModel.getActive();
                var modelName = newModel.getInf().name;

                // iCAD内部の%TEMP%\...\ATimport一時参照から脱却するため、一時保存してから開く
                string tmpDir = ImportTempDir;
                Directory.CreateDirectory(tmpDir);
                // The part is placed from tmpDir\<modelName>.icd, so this save must finish before
                // SxEntPart.put below.
                newModel.save(tmpDir, "", "", 0, 0);
                newModel.getWindow().close();
                // Returns to the drawing captured before the import, so the part is placed there
                // rather than in the imported model's now-closed window.
                activeWindow.setActive();
                var pos = new SxPos();
                double x = 0, y = 0, rot = 0;
                SxEntPart.put(new SxFileModel(Path.Combine(tmpDir, modelName + ".icd")), false, pos, x, y, rot);
            }
            catch (SxException ex)
            {
                // Only SxException is caught here; errors such as a failing CreateDirectory still
                // reach the caller.
                MsgShow.Err(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same name handling and window activation as ParasolidImport, but has no
        /// saved-drawing check and catches nothing; the placement itself is left to
        /// ICADmacro.PartsPlace.
        /// </summary>
        public static void PlacePart(string strGetName, string strGetext,
            string strGetFilepath, string strGetFullpath)
        {
            var cleanName = ProcessFileName(strGetName, strGetext, strGetFilepath, strGetFullpath, out string filePath);
            if (cleanName == null)
            {
                MsgShow.Err("ファイル名の処理に失敗しました");
                return;
            }

            // iCADウィンドウをアクティブ化（失敗してもログ出力のみで続行）
            if (!AppActivater.ActivateApplication("icadx"))
            {
                Console.WriteLine("iCADのアクティベーションに失敗しました。処理を継続します。");
            }

            // パーツ読み込み
            ICADmacro macro = new ICADmacro();
            macro.PartsPlace(filePath, cleanName, strGetext);
        }

        /// <summary>
        /// If a model with the same folder and name is already loaded, it reports an error and
        /// brings that model forward. Otherwise it opens the file in a new active window.
        /// Exceptions while opening are logged and shown, not rethrown.
        /// </summary>
        public static void OpenPart(string strGetName, string strGetext,
            string strGetFilepath, string strGetFullpath)
        {
            WriteLog($"OpenPart: 開始 name={strGetName}, ext={strGetext}, path={strGetFilepath}, fullpath={strGetFullpath}");
            var cleanName = ProcessFileName(strGetName, strGetext, strGetFilepath, strGetFullpath, out string filePath);
            if (cleanName == null)
            {
                WriteLog("OpenPart: ファイル名処理失敗");
                MsgShow.Err("ファイル名の処理に失敗しました");
                return;
            }

            // iCADウィンドウをアクティブ化（失敗してもログ出力のみで続行）
            if (!AppActivater.ActivateApplication("icadx"))
            {
                WriteLog("OpenPart: iCADアクティベーション失敗");
                Console.WriteLine("iCADのアクティベーションに失敗しました。処理を継続します。");
            }
            else
            {
                WriteLog("OpenPart: iCADアクティベーション成功");
            }

            var fileModel = new SxFileModel(filePath, cleanName + strGetext);
            // The folder here is the one ProcessFileName returned, which is the temp copy's folder
            // whenever the name was changed.
            var model = SxModel.getModel(fileModel.getDir(), fileModel.getFileNameNoExt());
            bool activWindow = true;
            if (model == null)
            {
                // ファイルを開く
                try
                {
                    WriteLog("OpenPart: ファイルを新規で開こうとしています - " + filePath + "\\" + cleanName + strGetext);
                    model = fileModel.open(activWindow);
                    if (model == null)
                    {
                        WriteLog("OpenPart: ファイルを開けなかった");
                        MsgShow.Err("ファイルを開くことができませんでした。");
                        return;
                    }
                    WriteLog("OpenPart: ファイルを新規で開いた");
                }
                catch (Exception ex)
                {
                    WriteLog($"OpenPart: 例外発生 {ex.Message}");
                    WriteLog($"OpenPart: スタックトレース {ex.StackTrace}");
                    MsgShow.Err($"ファイルを開く際にエラーが発生しました。同名のファイルがすでに開かれている可能性があります。: {ex.Message}");
                    return;
                }
            }
            else
            {
                WriteLog("OpenPart: 既に同名のファイルがインポート済み");
                MsgShow.Err("すでに同名のファイルがインポートされています");
                // The existing model is still activated after the error, so the user lands on it.
                model.setActive();
            }
            WriteLog("OpenPart: 終了");
        }

        // ファイル名からiCADでファイル名に使用できない禁則文字の除去を行い 余計な文章を切り整形
        // 文字数が40文字を超えている場合は 40文字まで縮める
        public static string ProcessFileName(string strGetName, string strGetext,
            string strGetFilepath, string strGetFullpath, out string folder)
        {
            // folder starts as the original folder and is switched to ImportTempDir only after a
            // successful copy. The method returns null only when that copy fails.
            folder = strGetFilepath;

            // The limit is 40 Shift_JIS bytes, not characters: 40 two-byte characters become 20.
            string strFileName = ICADcommon.CutTextLength(ICADcommon.DeleteKinsiMoji(strGetName), 40);

            // Any change (whitespace, dropped characters or length) triggers the copy; an
            // unchanged name keeps using the original file where it is.
            if (strFileName != strGetName)
            {
                // サニタイズ過程で名前が異なる場合はTempにコピー
                try
                {
                    Directory.CreateDirectory(ImportTempDir);
                    // Overwrites a file of the same name, so a copy left from an earlier run is
                    // replaced.
                    File.Copy(strGetFullpath, Path.Combine(ImportTempDir, strFileName + strGetext), true);
                    folder = ImportTempDir;
                }
                catch (Exception ex)
                {
                    MsgShow.Err("ファイルコピー中にエラーが発生しました: " + ex.Message);
                    return null;
                }
            }

            return strFileName;
        }

        /// <summary>
        /// ログファイルに直接書き込むヘルパーメソッド
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeZo_debug.log");
                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                File.AppendAllText(logPath, logMessage + Environment.NewLine);
            }
            catch { /* ログ書き込みエラーは無視 */ }
        }
    }

    /// <summary>
    /// Holds the path parts of one file. For example, "C:\dl\Part A.STP" gives name "Part A", ext
    /// ".stp" (lower case, with the dot) and filepath "C:\dl". folderpath is the watched folder
    /// when given, otherwise the same as filepath.
    /// </summary>
    class DownloadPath
    {
        public string ext { get; set; }
        public string name { get; set; }
        public string folderpath { get; set; }
        public string filepath { get; set; }
        public string fullpath { get; set; }

        // ファイルのフルパスから各項目を作成（folderpathは監視フォルダ、省略時はファイルのフォルダ）
        public static DownloadPath FromFile(string file, string folderpath = null)
        {
            return new DownloadPath
            {
                name = Path.GetFileNameWithoutExtension(file),
                ext = Path.GetExtension(file).ToLower(),
                folderpath = folderpath ?? Path.GetDirectoryName(file),
                filepath = Path.GetDirectoryName(file),
                fullpath = Path.GetFullPath(file)
            };
        }
    }
}
