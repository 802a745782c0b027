/*
 * Shared helpers for talking to iCAD through sxnet: reading the install folder from ICADDIR,
 * initialising the link on a port, checking the active window and whether it is in 2D or 3D, and
 * reading and writing layer names. It also shapes strings into names fit for files. The status
 * methods show an error through MsgShow and return -1 on failure or 0 on success, so callers only
 * test the number. Most steps are appended to SelbeZo_debug.log beside the executable.
 * LayerInfDict is static state filled by GetLayerInfDict and kept for the life of the process.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using sxnet;

namespace SelbeZo
{
    class ICADcommon
    {
        // システムレイヤ情報 [番号:レイヤ名]
        public static Dictionary<int, string> LayerInfDict = new Dictionary<int, string>();
        /// <summary>
        /// Returns the ICADDIR value, or "" after showing an error dialog when the variable is
        /// unset or empty; callers compare the result with "".
        /// </summary>
        public static string GetEnvi()
        {
            WriteLog("GetEnvi: 環境変数チェック開始");
            // iCADのインストールフォルダを取得
            var envi = System.Environment.GetEnvironmentVariable("ICADDIR");
            if (string.IsNullOrEmpty(envi))
            {
                // ICADDIRがない場合
                WriteLog("GetEnvi: 環境変数ICADDIRが見つからない");
                MsgShow.Err("iCADがインストールされていません。");
                return "";
            }
            else
            {
                WriteLog("GetEnvi: 環境変数ICADDIR取得成功 - " + envi);
                return envi;
            }
        }
        
        /// <summary>
        /// dim must be 2 or 3: for 2 the active window's info must have vs, for 3 it must have wf.
        /// Returns 0 when present and -1 for no active window, the wrong mode, an SxException or
        /// any other dim.
        /// </summary>
        public static int CheckDim(int dim)
        {
            try
            {
                var swd = SxWindow.getActive();
                if (swd == null)
                {
                    // ウィンドウが開かれていない
                    WriteLog("CheckDim: アクティブウィンドウが見つからない");
                    MsgShow.Err("ウィンドウが開かれていません。");
                    return -1;
                }
                else if (dim == 2)
                {
                    // 二次元かチェック
                    if (swd.getInf().vs == null)
                    {
                        WriteLog("CheckDim: 2次元がアクティブでない");
                        MsgShow.Err("2次元をアクティブにしてください。");
                        return -1;
                    }
                    else
                    {
                        WriteLog("CheckDim: 2次元チェック成功");
                        return 0;
                    }
                }
                else if (dim == 3)
                {
                    // 三次元かチェック
                    if (swd.getInf().wf == null)
                    {
                        WriteLog("CheckDim: 3次元がアクティブでない");
                        MsgShow.Err("3次元をアクティブにしてください。");
                        return -1;
                    }
                    else
                    {
                        WriteLog("CheckDim: 3次元チェック成功");
                        return 0;
                    }
                }
                else
                {
                    // Unlike the other failure paths, an invalid dim shows no dialog; the message
                    // goes only to the log and the console.
                    WriteLog($"CheckDim: 無効な次元指定 - {dim}");
                    Console.WriteLine("有効な次元を入力してください");
                    return -1;
                }
            }
            catch (SxException ex)
            {
                WriteLog("CheckDim: SxException発生 - " + ex.Message);
                MsgShow.Err("エラーが発生しました。[" + ex.Message + "]");
                return -1;
            }
        }
        
        /// <summary>
        /// Returns 0 once SxSys.init succeeds. An SxException and any other exception are both
        /// logged with their stack trace, shown with different wording and turned into -1, so no
        /// exception leaves this method.
        /// </summary>
        public static int SxInit(int port)
        {
            WriteLog($"SxInit: 通信初期化開始 - ポート{port}");
            try
            {
                // SxNet通信を初期化
                SxSys.init(port);
                WriteLog("SxInit: 通信初期化成功");
            }
            catch (SxException sx)
            {
                WriteLog("SxInit: SxException発生 - " + sx.Message);
                WriteLog("SxInit: SxExceptionスタックトレース - " + sx.StackTrace);
                MsgShow.Err(".NET連携の初期化に失敗しました。\n(" + sx.Message + ")");
                return -1;
            }
            catch (Exception ex)
            {
                WriteLog("SxInit: 一般例外発生 - " + ex.Message);
                WriteLog("SxInit: 一般例外スタックトレース - " + ex.StackTrace);
                MsgShow.Err("CADとの接続に失敗しました。\n(" + ex.Message + ")");
                return -1;
            }
            return 0;
        }
        
        /// <summary>
        /// Layers with an empty name are skipped, so only named layers are stored, keyed by layer
        /// number.
        /// </summary>
        public static void GetLayerInfDict()
        {
            // 図面のレイヤ情報を取得
            var layInf = SxSys.getInfLayer();
            foreach(var info in layInf)
            {
                if(info.name != "")
                {
                    LayerInfDict[info.no] = info.name;
                }
            }
        }
        
        /// <summary>
        /// Sends each non-empty name to iCAD by layer number. The TryGetValue looks up the key
        /// being enumerated, so it finds it every time, and the empty-name test is what decides.
        /// </summary>
        public static void SetLayerNameDict(Dictionary<int, string> LayerNameDict)
        {
            foreach (KeyValuePair<int, string> value in LayerNameDict)
            {
                // レイヤ名が変更されている場合のみ変更する
                if (LayerNameDict.TryGetValue(value.Key, out string layerName) && layerName != "")
                {
                    SxSys.setLayerName(value.Key, layerName);
                }
            }
        }
        
        /// <summary>
        /// First removes all whitespace, then keeps only characters from U+0080 to U+FFFF, ASCII
        /// letters and digits, and - # @ . + &amp; % ( ) [ ] ^ _ { }. For example, "a b/c" becomes
        /// "abc". If the second step leaves nothing, the whitespace-free text is returned instead,
        /// so "&lt;&gt;" comes back as "&lt;&gt;".
        /// </summary>
        public static string DeleteKinsiMoji(string str)
        {
            // 空白の削除
            string noSpaceText = Regex.Replace(str, @"\s", "");
            // ファイル名禁則文字の削除
            string noKinsiText = Regex.Replace(noSpaceText, @"[^\u0080-\uFFFF\-#@.+&%()\[\]^_{}a-zA-Z0-9]", "");
            return ((noKinsiText.Length > 0) ? noKinsiText : noSpaceText);
        }
        
        /// <summary>
        /// Cuts str to at most len bytes of Shift_JIS; len below 1 or an empty string means no
        /// limit. The bytes are cut and decoded again. A trailing "・" is taken as a two-byte
        /// character split by the cut, and the text is decoded one byte shorter. For example, "ab"
        /// plus two two-byte characters is 6 bytes; cutting at 5 splits the last character, so 4
        /// bytes are kept.
        /// </summary>
        public static string CutTextLength(string str, int len)
        {

            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            int iBound = enc.GetByteCount(str);

            if (!(len >= 1) || !((str.Length) >= 1))
            {
                // 制限なし
                return str;
            }
            else
            {
                if (iBound <= len)
                {
                    return str;
                }
                else
                {
                    // バイト配列で渡す
                    byte[] bytes = enc.GetBytes(str);
                    string result = enc.GetString(bytes, 0, len);
                    // 「・」で終わる場合は、もう1バイト短くする
                    if (result.EndsWith("・"))
                    {
                        return enc.GetString(bytes, 0, len - 1);
                    }
                    else
                    {
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the active window, or null after showing a message box directly, not through
        /// MsgShow.Err, so ErrHandler does not apply here.
        /// </summary>
        public static SxWindow CheckActiveWindow()
        {
            WriteLog("CheckActiveWindow: アクティブウィンドウ取得開始");
            // アクティブな図面を取得
            var result = SxWindow.getActive();
            if(result == null)
            {
                // アクティブなウィンドウが見つからない
                WriteLog("CheckActiveWindow: アクティブウィンドウが見つからない");
                System.Windows.Forms.MessageBox.Show("アクティブなiCADウィンドウが見つかりません", "エラー", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            else
            {
                WriteLog("CheckActiveWindow: アクティブウィンドウ取得成功");
            }
            return result;   
        }
        
        /// <summary>
        /// ログファイルに直接書き込むヘルパーメソッド
        /// </summary>
        private static void WriteLog(string message)
        {
            // Appends one timestamped line; any failure is swallowed so logging never interrupts
            // the caller. PartImport and Program write the same file the same way.
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelbeZo_debug.log");
                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                File.AppendAllText(logPath, logMessage + Environment.NewLine);
            }
            catch { /* ログ書き込みエラーは無視 */ }
        }
    }
}
