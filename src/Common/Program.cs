/*
 * Starts the application: logs environment details, shows and discards a minimized empty form,
 * then uses a named mutex so a second start only activates the running instance. It then requires
 * ICADDIR, opens the iCAD link on port 3999, upgrades stored settings once, empties the import
 * temp folder and runs Form1 until it closes. A failure in any of these steps ends startup.
 * Exceptions are logged and shown, and the mutex is closed on every way out.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using sxnet;
using System.IO;
using System.Threading;
using System.Linq;

namespace SelbeZo
{
    static class Program
    {
        /// <summary>
        /// Set from ICADDIR just before the iCAD link is opened; it stays null if startup stops
        /// earlier.
        /// </summary>
        public static string envi;
        
        /// <summary>
        /// Windows Forms dialogs and Application.Run need the main thread to be single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // アプリケーションの最初に詳細ログ出力
            WriteLog("=== SelbeZo アプリケーション起動 ===");
            WriteLog($"起動時刻: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteLog($"OS: {Environment.OSVersion}");
            WriteLog($".NET Framework: {Environment.Version}");
            WriteLog($"プロセッサ数: {Environment.ProcessorCount}");
            WriteLog($"メモリ使用量: {GC.GetTotalMemory(false)} bytes");
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 空の Form を作成して事前にロード
            var temp_form = new Form
            {
                WindowState = FormWindowState.Minimized
            };

            // ウィンドウ表示前にすべてのコントロールを初期化
            temp_form.Show();
            temp_form.Hide();
            temp_form.Dispose();

            // 二重起動抑止
            var mutex = new Mutex(true, "SelbeZo.exe", out bool createdNew);

            try
            {
                // createdNew is true only for the process that created the "SelbeZo.exe" mutex; a
                // second instance sees false and does not own it.
                if (!createdNew)
                {
                    WriteLog("二重起動検出 - 既存プロセスをアクティブ化");
                    // すでに起動していたら自分を終了
                    var currentProcess = Process.GetCurrentProcess();
                    // Activates every other process with the same name, then exits without
                    // touching iCAD.
                    Process
                        .GetProcessesByName(currentProcess.ProcessName)
                        .Where(p => p.Id != currentProcess.Id)
                        .ToList()
                        .ForEach(p => Microsoft.VisualBasic.Interaction.AppActivate(p.Id));
                    // The finally block still runs on this return; it closes the mutex without
                    // releasing it, since this instance does not own it.
                    return;
                }

                // 環境変数チェック
                WriteLog("環境変数チェック開始");
                // GetEnvi shows its own error dialog, so this branch only logs. The second call
                // below reads the variable again and logs once more.
                if (ICADcommon.GetEnvi() == "")
                {
                    WriteLog("環境変数チェック失敗 - iCADがインストールされていない");
                    return;
                }
                envi = ICADcommon.GetEnvi();
                WriteLog($"環境変数取得成功: {envi}");

                // iCAD側の通信を初期化
                WriteLog("iCAD通信初期化開始");
                // SxInit shows its own error and returns -1 on failure, so startup just stops
                // here.
                if (ICADcommon.SxInit(3999) != 0)
                {
                    WriteLog("iCAD通信初期化失敗");
                    return;
                }
                WriteLog("iCAD通信初期化成功");

                // 前のバージョンの設定を引き継ぎ
                if (Properties.Settings.Default.UpgradeRequired)
                {
                    // Copies the previous version's stored values, then clears the flag and saves
                    // so the upgrade does not repeat on later starts.
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.UpgradeRequired = false;
                    Properties.Settings.Default.Save();
                    WriteLog("前のバージョンの設定を引き継ぎました");
                }

                // SelbeZo一時フォルダを事前クリア（直前起動のOpenPart残骸＝ファイルロックを解放。競合状態のレースも潰す）
                PartImport.CleanImportTempDir();

                // Form1実行
                WriteLog("Form1実行開始");
                Application.Run(new Form1());
                WriteLog("Form1実行終了");
            }
            catch (SxException sx)
            {
                WriteLog($"SxException発生: {sx.Message}");
                WriteLog($"SxExceptionスタックトレース: {sx.StackTrace}");
                MsgShow.Err(sx.Message);
            }
            catch (Exception ex)
            {
                WriteLog($"一般例外発生: {ex.Message}");
                WriteLog($"一般例外スタックトレース: {ex.StackTrace}");
                MsgShow.Err("予期しないエラーが発生しました: " + ex.Message);
            }
            finally
            {
                // Only the owning instance may release; releasing a mutex the thread does not own
                // throws.
                if (createdNew)
                {
                    mutex.ReleaseMutex();
                }
                mutex.Close(); // 適切なMutexの解放

                WriteLog("=== SelbeZo アプリケーション終了 ===");
            }
        }

        /// <summary>
        /// ログファイルに詳細情報を書き込む（簡素化版）
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                // ログファイルのパスを準備
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeZo_debug.log");
                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                
                // 直接書き込み
                File.AppendAllText(logPath, logMessage + Environment.NewLine);
            }
            catch { /* ログ書き込みエラーは無視 */ }
        }
    }
}
