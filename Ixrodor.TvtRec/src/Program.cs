/*
 * Serves as the entry point. It allows only one instance through a named mutex and loads the
 * preferences into a static field for the rest of the app. It then starts the account check and
 * runs MainForm. After the form closes, it saves the preferences back.
 */
using System;
using System.Windows.Forms;
using System.Threading;


namespace Ixrodor.TvtRec
{
    static class Program
    {
        public static Preferences Preferences;

        private static Mutex appmutex = new Mutex(false, "jp.ixrodor.tvtrec.app");

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // WaitOne(0) does not block, so false means another process owns the mutex. An
                // abandoned mutex throws, but ownership is still granted, and startup continues.
                if (!appmutex.WaitOne(0))
                {
                    MessageBox.Show("すでに起動済みのようなので、終了します。", "TvtRec", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
                // 起きてはいけない
            }

            try
            {
                Preferences = Preferences.Read();
            }
            catch (Exception ex)
            {
                // The default button is No (Button2). Declining sets WriteForbidden and exits with
                // code 1.
                if (MessageBox.Show("設定ファイルが読み込めませんでした。" + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + "設定をクリアして起動してよろしいですか？" + Environment.NewLine + "起動した場合、現在の内容は失われます。", "読み込みエラー - Ixrodor", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    Preferences = new Preferences();
                    Preferences.WriteForbidden = true;
                    Environment.Exit(1);
                    return;
                }
                // Accepting starts with defaults. The Write after the form closes then replaces
                // the unreadable file.
                Preferences = new Preferences();
            }

            AccountManager.CheckAccountAsync(Preferences.UserId, Preferences.Password);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());

            // This runs only after Application.Run returns when MainForm closes, and its result is
            // ignored.
            Preferences.Write();
        }
    }
}
