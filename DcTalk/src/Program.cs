/*
 * Starts the WinForms application: sends UI-thread exceptions to ErrorManager.HandleFailure, stops
 * with a notice if another process of the same name is running, reads the ini file beside the exe
 * into a DcTalkConfig, then runs ViewMain until its window closes.
 */
using System;

namespace DcTalk
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This is registered first so that unhandled exceptions in UI event handlers reach
            // HandleFailure instead of the WinForms default dialog.
            System.Windows.Forms.Application.ThreadException
                += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
                {
                    Ixririo.Lib.ErrorManager.HandleFailure(e.Exception);
                };

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            Ixririo.Lib.MessageBoxEx.Init("動画コメントTalk");

            // 二重起動を防ぐ
            if (1 < System.Diagnostics.Process.GetProcessesByName(
                System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length)
            {
                // The count includes this process itself, so a count above one means another
                // instance is already running.
                Ixririo.Lib.MessageBoxEx.Show("すでに起動しています。",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            // 設定ファイルを読み込む
            string configPath = Ixririo.Lib.PathUtil.GetPathOfExeDir("動画コメントTalk.ini");
            if (!System.IO.File.Exists(configPath))
            {
                Ixririo.Lib.ErrorManager.HandleError(
                    "設定ファイルが存在しません。：" + configPath, null);
            }
            DcTalkConfig config = new DcTalkConfig();
            Ixririo.Lib.ConfigReader.ReadConfigFile(config, configPath);

            System.Windows.Forms.Application.Run(new ViewMain());
        }
    }
}
