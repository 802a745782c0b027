/*
 * Wraps MessageBox dialogs for errors, results and confirmations, each shown with
 * DefaultDesktopOnly. Err can be redirected by assigning ErrHandler, which then gets the text
 * instead of a dialog. The confirm methods turn the pressed button into a label and a flag.
 */
using System;
using System.Windows.Forms;

namespace SelbeZo
{
    class MsgShow
    {
        /// <summary>
        /// When set, Err hands its text here and shows nothing; Result and the confirm dialogs
        /// ignore it.
        /// </summary>
        internal static Action<string> ErrHandler;

        public static void Err(string msg)
        {
            if (ErrHandler != null)
            {
                ErrHandler(msg);
                return;
            }

            MessageBox.Show(msg, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }

        public static void Result(string msg)
        {
            MessageBox.Show(msg, "結果", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Yes gives ("YES", true), No gives ("NO", false), and Cancel or closing the box gives
        /// ("CANCEL", false). The flag alone cannot tell No from Cancel, so callers that need that
        /// check the label.
        /// </summary>
        public static (string, bool) ConfirmYNC(string title, string msg)
        {
            var result = MessageBox.Show(msg, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            if (result == DialogResult.Yes)
            {
                return ("YES", true);
            }
            else if (result == DialogResult.No)
            {
                return ("NO", false);
            }
            return ("CANCEL", false);
        }

        public static (string result, bool status) ConfirmOKCancel(string title, string msg)
        {
            var result = MessageBox.Show(msg, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            if (result == DialogResult.OK)
            {
                return ("OK", true);
            }
            return ("CANCEL", false);
        }
    }
}
