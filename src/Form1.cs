/*
 * Runs a small always-available importer window. A folder watcher, a manual file dialog and a
 * drag-and-drop box all lead to ImportFile, which sends each file to a part import by extension.
 * STL files take a longer path: ProcessStlFileAsync converts the file to text, optionally repairs,
 * smooths and simplifies the mesh, counts its triangles, then opens it as a part. A
 * BackgroundWorker polls the shared progressValue stage index to show status text while that path
 * runs. The static Verify and Check methods build text reports from the mesh library for other
 * forms.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using sxnet;
using System.IO;
using SelbeZo.MeshProcessing;
using System.Reflection;


namespace SelbeZo
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// A single static lock serializes appends, because log lines come from both the UI thread
        /// and thread-pool tasks.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// The log file sits next to the executable, so every run of the application appends to the
        /// same file.
        /// </summary>
        private static readonly string _logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeZo_debug.log");

        // ログ出力ヘルパー（静的）
        private static void WriteLog(string message)
        {
            // Any failure, such as a locked or read-only log file, is swallowed so that logging
            // can never break the caller.
            try
            {
                lock (_logLock)
                {
                    // The timestamp has millisecond precision, giving lines such as "2024-01-02
                    // 03:04:05.678 - message".
                    string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                    System.IO.File.AppendAllText(_logPath, line + Environment.NewLine);
                }
            }
            catch { /* ロギング失敗は無視 */ }
        }

        // STLファイルのサイズと三角形数の取得処理
        private async Task AnalyzeSTLFile(string filePath)
        {
            // Fills the shared fileSize and triangleCount fields. ProcessStlFileAsync reads them
            // right after awaiting this call to choose between the confirmation branch and the
            // direct import.
            WriteLog($"AnalyzeSTLFile: 開始 filePath={filePath}");
            try
            {
                // ファイルサイズ取得
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                // FileInfo.Length throws FileNotFoundException for a missing file, which the catch
                // below reports.
                fileSize = fileInfo.Length;
                WriteLog($"AnalyzeSTLFile: ファイルサイズ={fileSize}");
                // For example, 1,572,864 bytes shows as "サイズ: 1.5 MB".
                fileSizeLabel.Text = "サイズ: " + FormatFileSize(fileSize);

                // 三角形数カウント (非同期で実行)
                progressBar.Visible = true;
                progressBar.Value = 0;

                // Counting reads the whole file, so it runs on the thread pool. The progress
                // callback is therefore called off the UI thread.
                triangleCount = await Task.Run(() =>
                {
                    return CountTrianglesInSTL(filePath, progress =>
                    {
                        WriteLog($"AnalyzeSTLFile: 進捗={progress}%");
                        // UIスレッドから呼ばれるようにする
                        if (progressBar.InvokeRequired)
                        {
                            // Invoke blocks the counting thread until the UI thread has set the
                            // value.
                            progressBar.Invoke(new Action(() => progressBar.Value = progress));
                        }
                        else
                        {
                            progressBar.Value = progress;
                        }
                    });
                });

                WriteLog($"AnalyzeSTLFile: 三角形数={triangleCount}");
                Console.WriteLine($"三角形数: {triangleCount}");
                // Forces the bar to full, because a file under 84 bytes that is not ASCII never
                // calls the progress callback.
                progressBar.Value = 100;

                // 閾値を超えた場合は推定処理時間をログに出力
                if (triangleCount > TRIANGLE_COUNT_THRESHOLD || fileSize > FILE_SIZE_THRESHOLD)
                {
                    // In this method the estimate is only written to the log; the status text is
                    // set by ProcessStlFileAsync.
                    string estimatedTime = OpenPartPerformanceTracker.FormatEstimatedTime(
                        OpenPartPerformanceTracker.EstimateProcessingTime(triangleCount, fileSize));
                    WriteLog($"AnalyzeSTLFile: 推定処理時間={estimatedTime}");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"AnalyzeSTLFile: 例外発生 {ex.Message}");
                WriteLog($"AnalyzeSTLFile: スタックトレース {ex.StackTrace}");
                MessageBox.Show($"ファイルの解析中にエラーが発生しました: {ex.Message}",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                WriteLog("AnalyzeSTLFile: 終了");
                // The bar is hidden whether counting succeeded or failed.
                progressBar.Visible = false;
            }
        }

        // STLファイルからの三角形数カウント
        private int CountTrianglesInSTL(string filePath, Action<int> progressCallback)
        {
            // Stays 0 when the file is neither ASCII nor at least 84 bytes long, and that 0 is
            // returned.
            int count = 0;
            try
            {
                // ファイルを読み込みヘッダーを確認
                byte[] fileData = File.ReadAllBytes(filePath);

                // ASCII STLか判定
                if (IsAsciiSTL(fileData))
                {
                    // The file is read a second time, as text, only for ASCII files.
                    string content = System.IO.File.ReadAllText(filePath);
                    // Split returns one more piece than there are separators. For example, text
                    // with two "facet normal" entries gives 3 pieces, so 2 triangles.
                    count = content.Split(new[] { "facet normal" }, StringSplitOptions.None).Length - 1;
                    progressCallback(100); // ASCIIは全部読み込まないと行数がわからないので100%に
                }
                else if (fileData.Length >= 84)
                {
                    // Binary STLの場合 - ヘッダー(80バイト) + 三角形数(4バイト)
                    count = BitConverter.ToInt32(fileData, 80);
                    // The count is read directly from the binary header, so progress jumps
                    // straight to 100.
                    progressCallback(100);

                    // 検証 - 予想サイズとの照合
                    long expectedSize = 80 + 4 + (long)count * 50; // ヘッダー(80) + カウント(4) + 三角形(各50バイト)
                    // For example, a count of 12 expects 80 + 4 + 12 × 50 = 684 bytes. Any other
                    // length only raises this warning, and the header count is still returned.
                    if (fileData.Length != expectedSize)
                    {
                        MessageBox.Show($"警告: ファイルサイズが予想値と一致しません。ファイルが破損している可能性があります。",
                            "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"三角形数のカウント中にエラーが発生しました: {ex.Message}",
                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Any read or parse error yields 0 triangles, so callers never see an exception
                // from this method.
                return 0;
            }
        }

        // STLがASCII形式か判定
        private bool IsAsciiSTL(byte[] fileData)
        {
            // Fewer than 5 bytes cannot hold the keyword, so such a file is treated as binary.
            if (fileData.Length < 5)
                return false;

            // ASCII STLは "solid" で始まる
            string header = Encoding.ASCII.GetString(fileData, 0, 5).ToLower();
            // Lower-casing first means "SOLID" or "Solid" also count as ASCII.
            return header.StartsWith("solid");
        }

        // ファイルサイズを読みやすい形式に変換
        private string FormatFileSize(long bytes)
        {
            // Each step divides by 1024. The last suffix caps the loop, so very large sizes stay
            // in TB rather than indexing past the array.
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;

            while (len >= 1024 && order < suffix.Length - 1)
            {
                order++;
                len /= 1024;
            }

            // The "0.##" format keeps at most two decimals: 1536 gives "1.5 KB", 1000 gives "1000
            // B", and 1048576 gives "1 MB".
            return $"{len:0.##} {suffix[order]}";
        }
        /// <summary>
        /// Created in InitializeBackgroundWorker. It only shows status text and does none of the
        /// mesh work itself.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        /// <summary>
        /// Holds a stage index from 0 to 6 that matches statusMessages in BackgroundWorker_DoWork.
        /// ProcessStlFileAsync writes it before each step, DoWork polls it, and RunWorkerCompleted
        /// resets it to 0.
        /// </summary>
        private int progressValue = 0; // 進捗状態管理用変数

        // ファイルサイズと三角形数の閾値（調整可能）
        private const long FILE_SIZE_THRESHOLD = 1048576; // 1MB
        /// <summary>
        /// Exceeding either limit is enough. A 900 KB file with 600,000 triangles still counts as
        /// large.
        /// </summary>
        private const int TRIANGLE_COUNT_THRESHOLD = 500000; // 50万三角形
        /// <summary>
        /// Set by AnalyzeSTLFile. These two fields keep their values from the previous file until
        /// the next analysis.
        /// </summary>
        private long fileSize = 0;
        private int triangleCount = 0;


        // BackgroundWorkerの初期化メソッド
        private void InitializeBackgroundWorker()
        {
            // Progress reporting and cancellation are both enabled, because DoWork calls
            // ReportProgress and checks CancellationPending.
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);

            // デバッグ情報出力
            Console.WriteLine("BackgroundWorker初期化完了");
        }

        // BackgroundWorkerのDoWork処理
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The array index is the progressValue stage. Index 6 is the completion message, and
            // reaching it ends the loop.
            string[] statusMessages = { "STLファイルを読み込み中...", "メッシュプロセッサを作成中...",
                              "メッシュ検証を実行中...", "メッシュを修復中...", "メッシュ最適化", "メッシュ簡略化中...", "インポート完了" };

            // 前回の進捗状態から変わったときのみ更新
            int lastReportedProgress = -1;

            // Polls rather than waits: the loop ends on CancelAsync or once the stage reaches the
            // last index.
            while (!backgroundWorker.CancellationPending)
            {
                // 進捗状態が変わったときだけ処理
                if (progressValue != lastReportedProgress && progressValue >= 0 && progressValue < statusMessages.Length)
                {
                    lastReportedProgress = progressValue;
                    // The percentage is stage × 20, so stage 3 reports 60. Only the UserState text
                    // is used by the ProgressChanged handler.
                    backgroundWorker.ReportProgress(progressValue * 20, statusMessages[progressValue]);
                }

                // With a 100 ms poll, a stage that is passed within one sleep is never reported,
                // and its message is skipped.
                System.Threading.Thread.Sleep(100);

                // すべての進捗状態を処理したら終了
                if (progressValue >= statusMessages.Length - 1)
                {
                    // A stage that becomes 6 during the sleep ends the loop before its message is
                    // reported.
                    break;
                }
            }
        }

        // BackgroundWorkerのProgressChanged処理
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                // Reports without a status object leave the label unchanged.
                if (e.UserState != null)
                {
                    // UIスレッドから呼ばれるようにする
                    if (form1Status.InvokeRequired)
                    {
                        // Invoke keeps the label write on the UI thread when the event is raised
                        // on another thread.
                        form1Status.Invoke(new Action(() =>
                        {
                            form1Status.Text = e.UserState.ToString();
                            form1Status.Update();
                        }));
                    }
                    else
                    {
                        form1Status.Text = e.UserState.ToString();
                        form1Status.Update();
                    }

                    // デバッグ情報出力
                    Console.WriteLine($"ステータス更新: {e.UserState}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ステータス更新エラー: " + ex.Message);
            }
        }

        // BackgroundWorkerの完了処理
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                string message;
                // An error takes precedence over cancellation. A normal finish clears the status
                // label.
                if (e.Error != null)
                {
                    message = $"エラーが発生しました: {e.Error.Message}";
                }
                else if (e.Cancelled)
                {
                    message = "処理がキャンセルされました";
                }
                else
                {
                    message = ""; // 正常終了時は空文字列
                }

                // UIスレッドから呼ばれるようにする
                if (form1Status.InvokeRequired)
                {
                    // Same UI-thread rule as in ProgressChanged.
                    form1Status.Invoke(new Action(() =>
                    {
                        form1Status.Text = message;
                        form1Status.Update();
                    }));
                }
                else
                {
                    form1Status.Text = message;
                    form1Status.Update();
                }

                // デバッグ情報出力
                Console.WriteLine($"完了ステータス: {message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("完了ステータス更新エラー: " + ex.Message);
            }
            finally
            {
                // 次回実行のために進捗状態リセット
                progressValue = 0;
            }
        }
        /// <summary>
        /// InitializeComponent must run first, because the two later calls use the controls it
        /// creates.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            InitializeBackgroundWorker();
            // Attaches drag-and-drop handlers to textBox1, which exists only after
            // InitializeComponent.
            InitializeDragDropTextBox();

            // ログ出力初期化
            WriteLog("=== SelbeZo アプリケーション起動 ===");
            WriteLog($"起動時刻: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteLog($"アプリケーションパス: {AppDomain.CurrentDomain.BaseDirectory}");
            WriteLog($"実行ファイル: {System.Reflection.Assembly.GetExecutingAssembly().Location}");
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The version shown is the file version of the running assembly.
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            label1.Text = "ver. " + version;

            // 最後に実行したフォルダ名を、アプリケーション設定から読み込みます。
            // まだ設定がない場合、ダウンロードフォルダ(%UserProfile%\Downloads)を読み込みます。
            tbPath.Text = string.IsNullOrEmpty(Properties.Settings.Default.SaveTbPath) ?
                                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads" : Properties.Settings.Default.SaveTbPath;

            // フォーム表示ステータスの初期化
            if (form1Status != null)
            {
                // ProcessingStatusManager receives this label and form, so other code can write
                // status through it.
                form1Status.Text = "準備完了";
                Console.WriteLine("form1Status初期化完了");

                // ProcessingStatusManager の初期化
                SelbeZo.MeshProcessing.ProcessingStatusManager.Setup(form1Status, this);
            }
            else
            {
                Console.WriteLine("警告: form1Statusがnullです");
            }

            // 引数で渡されたパスが存在するか調べ、無ければ規定のパスを表示します。
            string path = System.IO.Directory.Exists(tbPath.Text) ? tbPath.Text : SxSys.getDir();

            // 表示されたパスを標準Downloadフォルダのパスにし、フォームに反映します。
            tbPath.Text = path;

            // ファイル監視コントロールに対象フォルダーを入力し、プロパティを設定します。
            fileSystemWatcher1.Path = path;
            // The empty filter lets every file raise events; IsSupportedExtension in the handlers
            // does the extension filtering.
            fileSystemWatcher1.Filter = ""; // すべてのファイルを監視対象にする
            fileSystemWatcher1.IncludeSubdirectories = false; // サブディレクトリは監視対象にしない
            // Only name and last-write changes are watched, so size or attribute-only changes
            // raise nothing.
            fileSystemWatcher1.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.LastWrite); // ファイル名が変更された/ファイルに書込みが行われた

            // SynchronizingObject を設定
            // フォーム側でイベントを受け取る際は、必ず SynchronizingObject を設定する
            fileSystemWatcher1.SynchronizingObject = this;

            // Because SynchronizingObject is this form, the handler runs on the UI thread. There,
            // IsTemporaryFile can block for 100 ms per event while it checks whether the file is
            // still growing.
            FileSystemEventHandler fseHandler = (eventSender, eventArgs) => {
                // ファイル拡張子でフィルタリング
                if (IsSupportedExtension(eventArgs.FullPath) && !IsTemporaryFile(eventArgs.FullPath))
                    Unzip.zipChanged(eventSender, eventArgs, this);
            };

            // ファイル監視コントロールで捕捉するイベント（ファイル変更が起こったときの動作）にメソッドを追加
            fileSystemWatcher1.Changed += fseHandler;
            // A single download can raise Created and several Changed events, and each of them
            // passes through the same filter before reaching zipChanged.
            fileSystemWatcher1.Created += fseHandler;

            // The filter checks the new name, so a file renamed from a temporary extension to a
            // supported one passes once it is no longer locked or growing.
            RenamedEventHandler rfseHandler = (eventSender, eventArgs) => {
                // ファイル拡張子でフィルタリング
                if (IsSupportedExtension(eventArgs.FullPath) && !IsTemporaryFile(eventArgs.FullPath))
                    Unzip.zipRenamed(eventSender, eventArgs);
            };

            // ファイル監視コントロールで捕捉するイベント（ファイル変更が起こったときの動作）にメソッドを追加
            fileSystemWatcher1.Renamed += rfseHandler;

            // Set last so that CheckedChanged turns on EnableRaisingEvents only after the path and
            // handlers are ready. If the saved value is false, nothing changes and the watcher
            // stays off.
            CBimportvalid.Checked = Properties.Settings.Default.SaveCBimportvalid; // アプリケーション設定から フォームが最後に有効化(チェックした状態のとき) にチェックをつける
        }

        // サポートされている拡張子かどうかを判定するメソッド
        private static bool IsSupportedExtension(string filePath)
        {
            // The "?." operator turns a null path into a null extension. Lower-casing makes ".STL"
            // match ".stl".
            string extension = Path.GetExtension(filePath)?.ToLower();
            return Constants.SupportedExtensions.Contains(extension);
        }

        // ファイル監視オブジェクト(これ書かないとイベントハンドラがメソッド呼び出しのみの時点でdisposedできるとコンパイラが認識し最適化、本来のプロジェクトの動作をしなくなります)
        public static FileSystemWatcher fileSystemWatcher1 = new FileSystemWatcher();

        // 一時ファイル検出メソッドを追加
        private bool IsTemporaryFile(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLower();
            // The checks short-circuit from cheapest to slowest, so the 100 ms growth check runs
            // only for files that are neither temp-extension nor locked.
            return Constants.TempExtension.Contains(extension) || IsFileLocked(filePath) || IsFileStillBeingDownloaded(filePath);
        }

        // ファイルが使用中（ロック中）かどうかを判定
        private bool IsFileLocked(string filePath)
        {
            try
            {
                // Opening for read-write with no sharing fails if any other process holds the file
                // open.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false; // アクセスできたらロックされていない
                }
            }
            catch (IOException)
            {
                // FileNotFoundException is an IOException, so a file deleted since the event
                // counts as locked and is skipped.
                return true; // アクセスできなかったらロックされている
            }
            catch (UnauthorizedAccessException)
            {
                // A permission failure is not treated as a lock, so the growth check still runs.
                return false; // 読み取り専用・フォルダなどアクセス権の問題はロックではない
            }
        }

        // ファイルサイズの変化を監視して、まだダウンロード中かどうかを判定
        private bool IsFileStillBeingDownloaded(string filePath)
        {
            try
            {
                // Two lengths read 100 ms apart. For example, 4,000,000 bytes then 4,200,000 bytes
                // returns true, and the file is skipped for this event.
                long size1 = new FileInfo(filePath).Length;
                System.Threading.Thread.Sleep(100); // 100ms 待機
                long size2 = new FileInfo(filePath).Length;

                return size1 != size2; // サイズが変わっていたらまだ書き込み中
            }
            catch (IOException)
            {
                // A file that vanishes between the two reads also lands here and is treated as
                // still in use.
                return true; // エラーが発生したら、まだ使用中
            }
        }

        private void alwaysOnTopCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Changes the window's z-order only; it has no effect on import behaviour.
            TopMost = alwaysOnTopCheckBox.Checked;
        }



        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // フォルダの入力内容をフォルダ名がわかるようにアプリケーション設定に保存します。
            Properties.Settings.Default.SaveTbPath = tbPath.Text; // 最後に実行したフォルダ
            // Together with SaveTbPath, restored by Form1_Load on the next start.
            Properties.Settings.Default.SaveCBimportvalid = CBimportvalid.Checked; // フォームが最後に有効化(チェックした状態のとき)

            // 設定を保存します。
            Properties.Settings.Default.Save();
        }

        private void tbPath_Click(object sender, EventArgs e)
        {
            // The folder dialog opens on every click in the path box, so the path is normally
            // chosen rather than typed.
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.ShowNewFolderButton = false; // 新規フォルダボタン無効化
            DialogResult result = fbd.ShowDialog();

            // フォルダ選択ダイアログがOKで閉じたら選択したフォルダを反映
            if (result == DialogResult.OK)
            {
                string pathString = fbd.SelectedPath;
                // Setting Text fires tbPath_TextChanged, which points the watcher at the new
                // folder.
                tbPath.Text = pathString;
            }
        }
        
        /// <summary>
        /// Empty text or a folder that does not exist leaves the watcher on its previous folder.
        /// While typing, the watcher moves only when the partial text happens to be an existing
        /// folder.
        /// </summary>
        private void tbPath_TextChanged(object sender, EventArgs e)
        {
            // パス欄に何もなければ何もしない
            if (string.IsNullOrEmpty(tbPath.Text)) return;

            // 監視対象のフォルダが存在しているかチェックする
            if (System.IO.Directory.Exists(tbPath.Text)) // 入力されたフォルダが存在している場合
                fileSystemWatcher1.Path = tbPath.Text; // ファイル監視コントロールに対象フォルダーを入力します。
        }

        private void CBimportvalid_CheckedChanged(object sender, EventArgs e)
        {
            // The checkbox is the single switch for automatic import; the watcher keeps its path
            // and handlers while off.
            if (CBimportvalid.Checked == true)
            {
                // 自動インポートのチェックボックスが、オンになっている場合(正常)

                // チェックする場合のプロパティ
                fileSystemWatcher1.EnableRaisingEvents = true; // イベントの発生を有効(オン)にする
            }
            else
            {
                // チェックしない場合のプロパティ
                fileSystemWatcher1.EnableRaisingEvents = false; // イベントの発生を無効(オフ)にする
            }
        }
        /// <summary>
        /// An async void event handler; MTimport catches import errors so they do not escape to the
        /// message loop.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.FileName = ""; // 初期値
            ofd.InitialDirectory = tbPath.Text; // 初期ディレクトリ
            // The first entry limits the list to the intermediate formats, and the second shows
            // all files.
            ofd.Filter = "中間ファイル(*.x_b;*.x_t;;*.xmt_txt;*.xmt_bin*.igs;*.iges;*.stp;*.step;*.stl;*.dxf;*.dwg)|*.x_b;*.x_t;*.xmt_txt;*.xmt_bin;*.igs;*.iges;*.stp;*.step;*.stl;*.dxf;*.dwg|すべてのファイル(*.*)|*.*"; // 中間ファイルを想定しているが全てのファイル形式を表示する
            ofd.FilterIndex = 1; // 最初に選択されているファイルの種類 引数[*1]
            ofd.Title = "開くファイルを選択してください"; // ダイアログのタイトル
            // Restores the process's current directory after the dialog closes.
            ofd.RestoreDirectory = true; // カレントディレクトリを復元するか True：復元する、False(初期値)：復元しない

            // ファイルが存在するかチェックする場合はTrue、しない(初期値)場合はFalseを指定
            ofd.CheckFileExists = true;
            // 存在しないパスが指定されたときにエラーを発生させるかどうかを指定する値
            // ファイルが存在するかチェックする場合はTrue(初期値)、しない場合はFalseを指定
            ofd.CheckPathExists = true;

            // 既存の中間ファイルを選択してインポートして開く ※パーツとして(配置でも可)
            await MTimport(ofd);
        }


        /// <summary>
        /// textBox1 D&D時の処理を登録する.
        /// 中間ファイル(parasolid[x_b,x_t],IGES[igs,iges],STEP[stp,step],STL【別画面:軽量化・効果UP】[stl],DXF[dxf])
        ///  と2D中間ファイル(DXF[dxf],DWG[dxf,dwg])
        /// をドラッグ&ドロップした場合の処理
        /// </summary>
        private void InitializeDragDropTextBox()
        {
            // 既にtextBox1.AllowDropはTrue
            textBox1.DragEnter += (sender, e) =>
            {
                // Anything other than dropped files shows the "not allowed" cursor, and DragDrop
                // is not raised for it.
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            };

            textBox1.DragDrop += async (sender, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Several files may be dropped at once.
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                    // Each import is awaited in turn, so an STL pipeline finishes before the next
                    // dropped file starts.
                    foreach (string inputFile in files)
                    {
                        // サポートされている拡張子かチェック
                        if (IsSupportedExtension(inputFile))
                        {
                            // Unsupported files get their own error box and do not stop the
                            // remaining files.
                            await ImportFile(DownloadPath.FromFile(inputFile));
                        }
                        else
                        {
                            // サポートされていないファイル形式の場合
                            MessageBox.Show($"対応していないファイル形式です:\n{inputFile}\n3D中間ファイル(Parasolid、STEP、IGES)、または2D中間ファイル(DXF,DWG)である必要があります。",
                                "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            };
        }

        /// <summary>
        /// textBox1 D&D以外の処理
        /// 中間ファイル(parasolid[x_b,x_t],IGES[igs,iges],STEP[stp,step],STL【別画面:軽量化・効果UP】[stl],DXF[dxf])
        ///  と2D中間ファイル(DXF[dxf],DWG[dxf,dwg])
        /// を準備（ファイル選択ダイアログ）した手動インポート処理.
        /// </summary>
        /// <param name="ofd">ファイル選択ダイアログ</param>
        /// <returns></returns>
        public async Task MTimport(OpenFileDialog ofd)
        {
            // Shared by the button handler; all failures from the dialog or import become a single
            // error message.
            try
            {
                await MTimportCore(ofd);
            }
            catch (Exception ex)
            {
                MsgShow.Err($"インポート中にエラーが発生しました: {ex.Message}");
            }
        }

        private async Task MTimportCore(OpenFileDialog ofd)
        {
            // Cancelling the dialog imports nothing.
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                await ImportFile(DownloadPath.FromFile(ofd.FileName));
            }
        }

        // STL変換後の出力先フォルダ（WindowsはC:\temp\、Environment.SystemDirectoryが空のMonoでは一時フォルダ内）
        private static string StlOutputFolder => string.IsNullOrEmpty(Environment.SystemDirectory)
            ? Path.Combine(Path.GetTempPath(), "temp") + Path.DirectorySeparatorChar
            : Path.GetPathRoot(Environment.SystemDirectory) + "temp\\";

        /// <summary>
        /// 拡張子に応じたインポート処理（手動インポート・D&D・自動インポート共通）
        /// </summary>
        internal async Task ImportFile(DownloadPath file)
        {
            // The extension is compared with the Constants sets exactly as DownloadPath provides
            // it.
            string extension = file.ext;
            string fileName = file.name;
            string filePath = file.filepath;
            string fullPath = file.fullpath;

            // For example, a file named "part" with ".stl" on a Windows system drive C: gives
            // "C:\temp\part.stl". A later import with the same name overwrites it.
            string outputFile = StlOutputFolder + fileName + extension;

            // 3D中間ファイルの処理
            if (Constants.Supported3DExtensions.Contains(extension))
            {
                // STLの場合は特別処理
                if (extension == ".stl")
                {
                    // Only STL goes through conversion and mesh processing; every other 3D
                    // extension is passed on as is.
                    await ProcessStlFileAsync(fullPath, outputFile);
                }
                else if (Constants.ParasolidExtensions.Contains(extension) && Properties.Settings.Default.UseParaImport)
                    PartImport.ParasolidImport(fileName, extension, filePath, fullPath);
                else if (Constants.Supported3DExtensions.Contains(extension))
                    PartImport.PlacePart(fileName, extension, filePath, fullPath);
            }

            // 2Dファイルの処理
            else if (Constants.Supported2DExtensions.Contains(extension))
                PartImport.OpenPart(fileName, extension, filePath, fullPath);
            else
                MsgShow.Err("サポートされていないファイル形式です");
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        // 大きなSTLファイルの非同期処理メソッド
        private async Task ProcessStlFileAsync(string inputFile, string outputFile)
        {
            // Times the whole pipeline, including the confirmation dialog, for the performance
            // record in finally.
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            try
            {
                // 推定処理時間の計算（事前に見積もり）
                if (triangleCount > TRIANGLE_COUNT_THRESHOLD || fileSize > FILE_SIZE_THRESHOLD)
                {
                    TimeSpan estimatedTime = OpenPartPerformanceTracker.EstimateProcessingTime(triangleCount, fileSize);
                    string timeEstimate = OpenPartPerformanceTracker.FormatEstimatedTime(estimatedTime);
                }

                // 前回のBackgroundWorkerが終了処理中（完了・キャンセル済み）なら、終わるのを待つ
                while (backgroundWorker.IsBusy && (progressValue >= 6 || backgroundWorker.CancellationPending))
                    await Task.Delay(100);

                // BackgroundWorkerが動作していなければ開始
                if (!backgroundWorker.IsBusy)
                {
                    // Starts the status worker at the "reading" stage for this import.
                    progressValue = 0;
                    // If a worker from an earlier import is still mid-run, it is not restarted,
                    // and this import shares its status display.
                    backgroundWorker.RunWorkerAsync();
                }

                // STLファイルの変換（バックグラウンドで実行）
                await Task.Run(() =>
                {
                    // Every later step reads or overwrites outputFile, so the file opened at the
                    // end holds all repairs and simplifications.
                    StlConverter.ConvertBinaryToText(inputFile, outputFile);
                    Console.WriteLine("STLファイル変換完了");
                });

                // メッシュプロセッサ作成（バックグラウンドで実行）
                MeshVerificationResult result;
                Mesh mesh;
                MeshProcessor processor;

                // STL最適化が有効な場合のみメッシュ処理を実行
                if (Properties.Settings.Default.STLoptimization == true)
                {
                    // Each stage number is set just before its awaited step, so the worker's poll
                    // shows what is running now.
                    progressValue = 0;
                    // Loaded once; repair, smoothing and simplification all change this same mesh
                    // object in place.
                    mesh = await Task.Run(() =>
                    {
                        Console.WriteLine("STLファイル読み込み中...");
                        return StlReader.LoadMeshFromStl(outputFile);
                    });

                    progressValue = 1;
                    // The processor wraps the same mesh instance, so its later optimisation acts
                    // on the mesh that is saved.
                    processor = await Task.Run(() =>
                    {
                        Console.WriteLine("メッシュプロセッサ作成中...");
                        return new MeshProcessor(mesh);
                    });

                    // The verification result drives only the repair decision below.
                    progressValue = 2;
                    // STLファイルを解析して形状の特徴を確認（バックグラウンドで実行）
                    result = await Task.Run(() =>
                    {
                        Console.WriteLine("メッシュ検証実行中...");
                        return processor.VerifyMesh();
                    });


                    // チェックボックスに基づいてメッシュを修復（STLOptimizationがtureのときのみ適用）
                    if (Properties.Settings.Default.ApplyRepair == true)
                    {
                        // Repair runs only when the mesh failed the manifold or closed check. The
                        // result is from before any repair.
                        if (!result.IsManifold || !result.IsClosed)
                        {
                            progressValue = 3;
                            await Task.Run(() =>
                            {
                                Console.WriteLine("メッシュ修復中...");

                                // メッシュを修復
                                mesh.RepairMesh(null);

                                // 修復したメッシュを保存
                                Console.WriteLine("修復したメッシュを保存中...");
                                try
                                {
                                    // Overwrites the converted file with the repaired mesh.
                                    StlWriter.SaveToStl(mesh, outputFile, false);
                                }
                                catch (Exception)
                                {
                                    // The rethrow ends the task as faulted, so the await throws
                                    // into the outer catch.
                                    throw;
                                }
                            });
                        }
                    }

                    // チェックボックスに基づいて最適化を適用（STLOptimizationがtureのときのみ適用）
                    if (Properties.Settings.Default.ApplySmoothing == true)
                    {
                        // Runs even if repair was skipped, and acts on the current mesh state.
                        progressValue = 4;
                        await Task.Run(() =>
                        {
                            Console.WriteLine("メッシュ最適化中...");

                            // 最適化の実行
                            processor.SetOption("ApplySmoothing", Properties.Settings.Default.STLoptimization);
                            // Smoothing is fixed at one iteration. Only the algorithm is read from
                            // settings.
                            processor.SetOption("SmoothingIterations", 1); // デフォルトの反復回数
                            processor.SetOption("SmoothingAlgorithm", Properties.Settings.Default.SmoothingAlgorithm); // 選択されたアルゴリズムを適用
                            // Changes the mesh that the next line saves.
                            processor.OptimizeMesh();

                            // 最適化したメッシュを保存
                            Console.WriteLine("最適化したメッシュを保存中...");
                            try
                            {
                                StlWriter.SaveToStl(mesh, outputFile, false);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        });
                    }

                    if (Properties.Settings.Default.ApplySimplification == true)
                    {
                        // Stage 5 is the last number set before completion, so the worker reports
                        // 100.
                        progressValue = 5;
                        await Task.Run(() =>
                        {
                            Console.WriteLine("メッシュ簡略化中...");

                            // 三角形削減率（設定から読み込み、デフォルトは0.5）
                            float reductionRatio = 0.5f;

                            // 設定から三角形削減率を取得
                            if (float.TryParse(Properties.Settings.Default.SimplificationRatio, out float simplificationRatio))
                            {
                                // An empty or unparseable setting keeps the default of 0.5.
                                reductionRatio = simplificationRatio;
                            }

                            // 現在のフォームのステータスを「メッシュ簡略化」に変更
                            form1Status.Invoke(new Action(() =>
                            {
                                // Called from a thread-pool thread, so it goes through Invoke,
                                // which waits until the UI has repainted the label.
                                form1Status.Text = "メッシュ簡略化中...";
                                form1Status.Update();
                            }));

                            // 法線方向の統一性を確認し、必要に応じて修正
                            if (!mesh.HasConsistentNormals)
                            {
                                Console.WriteLine("法線方向を統一しています...");
                                // Normals are recomputed only when the directions were
                                // inconsistent, after flipping them into agreement.
                                int flipped = mesh.UnifyNormalDirection();
                                Console.WriteLine($"法線方向の統一が完了しました: {flipped}個の法線を反転");

                                // 法線方向統一後に法線を再計算
                                mesh.RecalculateNormals();
                            }

                            // 簡略化アルゴリズムの選択（標準 or 改良版）
                            string algorithm = "Enhanced"; // "Standard" または "Enhanced"
                            bool preserveBoundary = false;  // 境界エッジを保持するか
                            float maxError = 0.05f;        // 許容誤差（0.0～1.0）- 緩和して三角形の削減を促進
                            int reduction = 0;

                            // 品質優先の最適化 - 三角形の削減率に下限を設ける
                            float minRatio = 0.3f; // 30%以下には削減しない（緩和）
                            // Ratios below 0.3 are raised to it: a setting of 0.2 becomes 0.3,
                            // while 0.5 is left unchanged.
                            if (reductionRatio < minRatio)
                            {
                                Console.WriteLine($"簡略化効果を高めるため、削減率を {reductionRatio * 100:F0}% から {minRatio * 100:F0}% に調整しました");
                                reductionRatio = minRatio;
                            }

                            // 最適化クラスの実行
                            using (var optimizer = new MeshOptimizer(mesh))
                            {
                                if (algorithm == "Standard")
                                {
                                    Console.WriteLine($"標準的なメッシュ簡略化を開始します: 削減率={reductionRatio}, 最大誤差={maxError}");
                                    reduction = optimizer.SimplifyMesh(reductionRatio, maxError);
                                }
                                else // Enhanced
                                {
                                    Console.WriteLine($"改良版メッシュ簡略化を開始します: 削減率={reductionRatio}, 最大誤差={maxError}");
                                    // preserveBoundary is false, so boundary edges may be
                                    // collapsed as well.
                                    reduction = optimizer.SimplifyMeshEnhanced(reductionRatio, maxError, preserveBoundary);
                                }

                                // Disposing the optimizer at the end of the using block does not
                                // undo the changes to mesh, which is saved next.
                                Console.WriteLine($"メッシュ簡略化完了: {reduction}個の三角形を削除しました");
                            }
                            // 簡略化したメッシュを保存
                            Console.WriteLine("簡略化したメッシュを保存中...");
                            try
                            {
                                // The simplified mesh replaces the file written by the earlier
                                // steps.
                                StlWriter.SaveToStl(mesh, outputFile, false);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        });
                    }
                }

                // STLファイルの三角形数をカウント
                await AnalyzeSTLFile(outputFile);

                // 大容量の為、時間がかかる
                if (fileSize > FILE_SIZE_THRESHOLD || triangleCount > TRIANGLE_COUNT_THRESHOLD)
                {
                    // 推定処理時間を計算
                    TimeSpan estimatedTime = OpenPartPerformanceTracker.EstimateProcessingTime(triangleCount, fileSize);
                    // Shown in the status label; these numbers come from the processed output
                    // file, not the original input.
                    string timeEstimate = OpenPartPerformanceTracker.FormatEstimatedTime(estimatedTime);

                    // ステータスに推定処理時間を表示
                    form1Status.Text = $"推定処理時間: {timeEstimate}";
                    form1Status.Update();

                    // ユーザーに確認ダイアログを表示
                    if (MsgShow.ConfirmOKCancel("パーツインポート", "ファイルサイズが大きい為、時間がかかります。\rインポートしますか？").status == true)
                    {
                        // The processed output file is split into name, lower-cased extension,
                        // folder and full path for OpenPart.
                        string outputFileName = Path.GetFileNameWithoutExtension(outputFile);
                        string outputFileExtension = Path.GetExtension(outputFile).ToLower();
                        string outputFilePath = Path.GetDirectoryName(outputFile);
                        string outputFullPath = Path.GetFullPath(outputFile);

                        // UIスレッドで部品インポート処理を実行
                        await this.InvokeAsync(() =>
                        {
                            Form1.WriteLog("ProcessStlFileAsync: InvokeAsync(OpenPart)内 - 大容量ファイル");
                            PartImport.OpenPart(outputFileName, outputFileExtension, outputFilePath, outputFullPath); // パーツ(STL)ファイルインポート・新しい部品エディタウィンドウを開く
                            // Stage 6 lets DoWork leave its loop, and it is set only after
                            // OpenPart has returned on the UI thread.
                            progressValue = 6;
                        });
                        Form1.WriteLog("ProcessStlFileAsync: InvokeAsync(OpenPart)後 - 大容量ファイル");
                    }
                    else
                    {
                        // メッセージボックスでキャンセルが選択された場合、BackgroundWorkerのキャンセル処理
                        Form1.WriteLog("ProcessStlFileAsync: インポートキャンセル - 大容量ファイル");
                        // Declining the import stops the status worker at its next poll; the
                        // processed file stays on disk.
                        backgroundWorker.CancelAsync();
                    }
                }
                else
                {
                    // Below both thresholds, the part opens without asking.
                    string outputFileName = Path.GetFileNameWithoutExtension(outputFile);
                    string outputFileExtension = Path.GetExtension(outputFile).ToLower();
                    string outputFilePath = Path.GetDirectoryName(outputFile);
                    string outputFullPath = Path.GetFullPath(outputFile);
                    Form1.WriteLog("ProcessStlFileAsync: 通常ファイル分岐");

                    // 通常のサイズのファイルの場合完了状態に設定
                    await this.InvokeAsync(() =>
                    {
                        Form1.WriteLog("ProcessStlFileAsync: InvokeAsync(OpenPart)内 - 通常ファイル");
                        PartImport.OpenPart(outputFileName, outputFileExtension, outputFilePath, outputFullPath); // パーツ(STL)ファイルインポート・新しい部品エディタウィンドウを開く
                        // Same completion signal as the large-file branch.
                        progressValue = 6;
                    });
                    Form1.WriteLog("ProcessStlFileAsync: InvokeAsync(OpenPart)後 - 通常ファイル");
                }
            }
            catch (Exception ex)
            {
                Form1.WriteLog($"ProcessStlFileAsync: 例外発生 {ex.Message}");
                Form1.WriteLog($"ProcessStlFileAsync: スタックトレース {ex.StackTrace}");
                // Any failure in conversion, mesh processing, analysis or import is shown on the
                // UI thread. The worker is then cancelled so its poll loop ends.
                await this.InvokeAsync(() =>
                {
                    Form1.WriteLog("ProcessStlFileAsync: 例外時InvokeAsync内");
                    MessageBox.Show($"エラー: {ex.Message}", "STL処理エラー",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // エラー時BackgroundWorkerのキャンセル処理
                    backgroundWorker.CancelAsync();
                });
            }
            finally
            {
                // Runs on success, cancellation and error alike, so the total time is always
                // logged.
                stopwatch.Stop();
                TimeSpan actualTime = stopwatch.Elapsed;
                Form1.WriteLog($"ProcessStlFileAsync: 処理完了 総処理時間={actualTime.TotalSeconds:F1}秒");

                // 学習用：実測値を記録
                if (triangleCount > TRIANGLE_COUNT_THRESHOLD || fileSize > FILE_SIZE_THRESHOLD)
                {
                    // Only large imports are recorded, matching the cases in which an estimate is
                    // computed.
                    OpenPartPerformanceTracker.RecordPerformance(triangleCount, fileSize, actualTime);
                }

                Form1.WriteLog("ProcessStlFileAsync: 終了");
            }
        }

        /// <summary>
        /// STLファイルを読み込んでメッシュ検証を行い、結果と処理ログを返す
        /// </summary>
        /// <param name="inputStlFile">検証するSTLファイル</param>
        /// <returns>検証結果と処理ログの文字列</returns>
        public static string VerifyMesh(string inputStlFile)
        {
            // Uses the processor's default options, so which sections appear depends on what
            // VerifyMesh enables by default.
            try
            {
                // デバッグ情報表示
                Console.WriteLine($"STLファイル {inputStlFile} の検証を開始します...");

                // STLファイルを読み込む
                var mesh = StlReader.LoadMeshFromStl(inputStlFile);

                // デバッグ情報表示
                Console.WriteLine($"読み込み完了: 頂点数={mesh.Vertices.Count}, 三角形数={mesh.Triangles.Count}");

                // メッシュプロセッサを作成
                var processor = new MeshProcessor(mesh);

                // メッシュ検証を実行
                Console.WriteLine("メッシュ検証を実行中...");
                var result = processor.VerifyMesh();

                // The formatted report comes first, followed by every entry in the processor's
                // log, one per line.
                string output = FormatVerificationResult(result);

                // 処理ログを追加
                output += "\n\n--- 処理ログ ---\n";
                foreach (var logEntry in processor.GetProcessingLog())
                {
                    output += $"{logEntry}\n";
                }

                return output;
            }
            catch (Exception ex)
            {
                // Errors are returned as text with the stack trace rather than thrown.
                return $"エラーが発生しました: {ex.Message}\n{ex.StackTrace}";
            }
        }

        /// <summary>
        /// VerifyMeshから検証後の表示に関する処理を分配する
        /// </summary>
        /// <param name="result">メッシュ検証結果</param>
        /// <returns>表示用の検証結果文字列</returns>
        private static string FormatVerificationResult(MeshVerificationResult result)
        {
            // Each section is added only when its check was performed, so a skipped check leaves
            // no trace in the report.
            string output = "===== メッシュ検証結果 =====\n\n";

            if (result.ManifoldCheckPerformed)
            {
                output += "【マニフォールド性】\n";
                output += $"結果: {(result.IsManifold ? "マニフォールド ✓" : "非マニフォールド ✗")}\n";

                if (!result.IsManifold)
                {
                    output += $"非マニフォールドエッジ数: {result.NonManifoldEdgeCount}\n";
                    output += $"非マニフォールド頂点数: {result.NonManifoldVertexCount}\n";
                }

                output += "\n";
            }

            if (result.HoleDetectionPerformed)
            {
                output += "【穴の検出】\n";
                output += $"結果: {(result.IsClosed ? "閉じたメッシュ（穴なし） ✓" : "開いたメッシュ（穴あり） ✗")}\n";

                if (!result.IsClosed)
                {
                    output += $"穴の数: {result.HoleCount}\n";
                }

                output += "\n";
            }

            if (result.DuplicateTriangleCheckPerformed)
            {
                output += "【重複三角形】\n";
                output += $"結果: {(result.DuplicateTriangleCount == 0 ? "重複なし ✓" : "重複あり ✗")}\n";

                if (result.DuplicateTriangleCount > 0)
                {
                    output += $"重複三角形数: {result.DuplicateTriangleCount}\n";
                }

                output += "\n";
            }

            if (result.NormalConsistencyCheckPerformed)
            {
                output += "【法線一貫性】\n";
                output += $"結果: {(result.HasConsistentNormals ? "一貫している ✓" : "一貫していない ✗")}\n";

                output += "\n";
            }

            // 総合評価
            output += "【総合評価】\n";
            // A check that was not performed counts as passed. A result where only the manifold
            // check ran and succeeded is rated good.
            bool isHighQuality = (!result.ManifoldCheckPerformed || result.IsManifold) &&
                                (!result.HoleDetectionPerformed || result.IsClosed) &&
                                (!result.DuplicateTriangleCheckPerformed || result.DuplicateTriangleCount == 0) &&
                                (!result.NormalConsistencyCheckPerformed || result.HasConsistentNormals);

            if (isHighQuality)
            {
                output += "✅ メッシュの品質は良好です。\n";
            }
            else
            {
                output += "⚠\uFE0F メッシュに問題が見つかりました。修復が必要かもしれません。\n";
            }
            return output;
        }

        /// <summary>
        /// Form2からメッシュ検証を行うためのメソッド
        /// </summary>
        public static string VerifyStlForForm(string filePath)
        {
            // Turns on all four checks before verifying, so the report can contain every section
            // that FormatVerificationResult supports.
            try
            {
                // STLファイルを読み込む
                var mesh = StlReader.LoadMeshFromStl(filePath);

                // メッシュプロセッサを作成
                var processor = new MeshProcessor(mesh);

                // 各検証オプションを有効にする
                processor.SetOption("CheckManifold", true);
                processor.SetOption("DetectHoles", true);
                processor.SetOption("DetectDuplicateTriangles", true);
                processor.SetOption("CheckNormalConsistency", true);

                // メッシュ検証を実行
                var result = processor.VerifyMesh();

                // 結果をフォーマットして返す
                return FormatVerificationResult(result);
            }
            catch (Exception ex)
            {
                // Unlike VerifyMesh, the error text has no stack trace.
                return $"エラーが発生しました: {ex.Message}";
            }
        }

        /// <summary>
        /// 表示用の穴検出メソッド
        /// </summary>
        public static string DetectHolesOnly(string filePath)
        {
            // Uses MeshVerifier directly instead of MeshProcessor, so only holes are checked.
            try
            {
                // STLファイルを読み込む
                var mesh = StlReader.LoadMeshFromStl(filePath);

                // メッシュ検証オブジェクトを作成
                var verifier = new MeshVerifier(mesh);

                // 穴検出を実行
                HoleDetectionResult result = verifier.DetectHoles(3);

                // 結果を整形
                StringBuilder sb = new StringBuilder();
                sb.Append("===== 穴検出結果 =====\n\n");

                if (result.IsClosed)
                {
                    sb.Append("メッシュは閉じています（穴はありません）。✓\n");
                }
                else
                {
                    sb.Append($"メッシュに {result.Holes.Count} 個の穴が見つかりました。⚠\uFE0F\n\n");

                    // At most 10 holes are listed. With 13 holes, 10 lines are written and the
                    // remaining 3 go into the summary line below.
                    for (int i = 0; i < Math.Min(result.Holes.Count, 10); i++)
                    {
                        HoleBoundary hole = result.Holes[i];
                        sb.Append($"穴 {i + 1}: エッジ数={hole.EdgeIndices.Count}, 周長={hole.Perimeter:F3}\n");
                    }

                    if (result.Holes.Count > 10)
                    {
                        sb.Append($"... その他 {result.Holes.Count - 10} 個の穴\n");
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"エラーが発生しました: {ex.Message}";
            }
        }

        /// <summary>
        /// マニフォールド性チェックのみを行うメソッド
        /// </summary>
        public static string CheckManifoldOnly(string filePath)
        {
            // Calls the mesh's own manifold check without a processor.
            try
            {
                // STLファイルを読み込む
                var mesh = StlReader.LoadMeshFromStl(filePath);

                // マニフォールド性を確認
                ManifoldCheckResult result = mesh.CheckManifold();

                // 結果を整形
                StringBuilder sb = new StringBuilder();
                sb.Append("===== マニフォールド性チェック結果 =====\n\n");

                if (result.IsManifold)
                {
                    sb.Append("メッシュはマニフォールドです。✓\n");
                }
                else
                {
                    sb.Append("メッシュは非マニフォールドです。⚠\uFE0F\n\n");
                    sb.Append($"非マニフォールドエッジ数: {result.NonManifoldEdges.Count}\n");
                    sb.Append($"非マニフォールド頂点数: {result.NonManifoldVertices.Count}\n");

                    if (result.NonManifoldEdges.Count > 0)
                    {
                        sb.Append("\n非マニフォールドエッジの例（最大5個）:\n");
                        // At most 5 edges are listed, each with the number of triangles that share
                        // it.
                        for (int i = 0; i < Math.Min(result.NonManifoldEdges.Count, 5); i++)
                        {
                            int edgeIndex = result.NonManifoldEdges[i];
                            // The stored value is an index into mesh.Edges, which is why the mesh
                            // is read here rather than the result.
                            sb.Append($"エッジ {edgeIndex}: 三角形数={mesh.Edges[edgeIndex].TriangleIndices.Count}\n");
                        }
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"エラーが発生しました: {ex.Message}";
            }
        }

        private void sTLインポートToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // STLインポート設定フォームを作成して表示
            var settingsForm = new MeshOptimizationSettingsForm();
            // Non-modal: each click opens another settings window without blocking this form.
            settingsForm.Show();
        }

        // Parasolidインポートメニューのクリック処理
        private void parasolidインポートToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // テスト用フォームを生成
            Form2 testForm = new Form2();
            // Opens a new Form2 on every click, also non-modal.
            testForm.Show();
        }
    }
}
