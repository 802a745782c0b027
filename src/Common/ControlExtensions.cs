/*
 * Lets a caller await an action that must run on a control's UI thread. When called from another
 * thread, the action is posted with BeginInvoke; otherwise it runs inline. A TaskCompletionSource
 * carries either completion or the thrown exception back to the returned Task.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelbeZo
{
    // コントロールの拡張メソッドクラス
    public static class ControlExtensions
    {
        // Invokeをasync/awaitで使用するための拡張メソッド
        public static Task InvokeAsync(this Control control, Action action)
        {
            var tcs = new TaskCompletionSource<bool>();

            if (control.InvokeRequired)
            {
                // BeginInvoke returns at once, so the returned task completes only when the UI
                // thread later runs this delegate; an exception from the action faults the task
                // instead of reaching the UI thread.
                control.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        action();
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }));
            }
            else
            {
                try
                {
                    action();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return tcs.Task;
        }
    }
}
