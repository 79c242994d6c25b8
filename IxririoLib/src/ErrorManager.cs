/*
 * Logs exceptions and shows them in a message box. Failures leave the application running; errors
 * show at most one dialog and then call Terminator to end the application.
 */
using System;
using System.Windows.Forms;
using log4net;

namespace Ixririo.Lib
{
    public class ErrorManager
    {
        /// <summary>同時に複数の例外が来たときのダイアログの連発を防ぐ</summary>
        private static bool already = false;

        private static readonly ILog logger = LogManager.GetLogger(typeof(ErrorManager));

        /// アプリ継続可能な予期された例外が発生した。ボタンは <em>OK</em> のみ
        public static void HandleFailure(string message, Exception e)
        {
            // Failures log at Warn and show a box every time; only HandleError limits repeats.
            if (e != null)
                logger.Warn(message, e);
            else
                logger.Warn(message);

            message = "失敗しました。\r\n\r\n" + message;
            MessageBoxEx.Show(message, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// アプリ継続可能な予期された例外が発生した。ボタンは <em>OK</em> のみ
        public static void HandleFailure(Exception e)
        {
            // e must not be null, since its Message is read here.
            HandleFailure(e.Message, e);
        }

        /// アプリ継続不可能な予期しなかった例外が発生した。ボタンは <em>OK</em> のみ
        public static void HandleError(Exception e)
        {
            HandleError(e.Message, e);
        }

        /// アプリ継続不可能な予期しなかった例外が発生した。ボタンは <em>OK</em> のみ
        public static void HandleError(string message, Exception e)
        {
            if (e != null)
                logger.Error(message, e);
            else
                logger.Error(message);

            // Only the first error shows a dialog and terminates. Later calls are logged and
            // return.
            if (already) return;
            already = true;

            message = "エラーが発生しました。アプリケーションを終了します。\r\n\r\n" + message;
            MessageBoxEx.Show(message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Terminator.INSTANCE.Terminate();
        }
    }
}
