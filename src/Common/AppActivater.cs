/*
 * Finds the first running process with the given name and brings its window to the front through
 * the Visual Basic AppActivate call, reporting success as a boolean instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace SelbeZo
{
    // 他のアプリケーションのウィンドウを前面に出すクラス
    class AppActivater
    {
        // 指定したプロセス名のウィンドウをアクティブにする。プロセスが無ければfalse
        public static bool ActivateApplication(string processName)
        {
            var process = Process.GetProcessesByName(processName).FirstOrDefault();
            if (process == null)
            {
                return false;
            }

            // Microsoft.VisualBasicの呼び出しはラムダ内に置く（Monoには実行時のMicrosoft.VisualBasic.dllが無い）
            Action activate = () => Microsoft.VisualBasic.Interaction.AppActivate(process.Id);
            // Any exception raised by the activation call is reported as false rather than passed
            // to the caller.
            try
            {
                activate();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
