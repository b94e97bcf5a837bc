/*
 * Runs one incremental sync of the mail index, but only when an account name is saved and an
 * OUTLOOK process exists; otherwise it logs a skip and exits 0. Every outcome is echoed to the
 * console and appended to a log file.
 */
using System.Diagnostics;
using System.Text;
using MailSync;

/// <summary>
/// 定期同期の実体。タスク スケジューラから起動される前提の CLI プログラム。
/// </summary>
internal class Program
{
    private static readonly string LogPath = Path.Combine(AppPaths.DataDir, "sync.log");

    private static int Main()
    {
        if (string.IsNullOrEmpty(SettingsStore.Load().AccountName))
        {
            WriteLog("スキップ: アカウントが設定されていません（検索画面で設定してください）");
            return 0;
        }

        // Process names are matched without the .exe extension, and any running instance is
        // enough.
        if (Process.GetProcessesByName("OUTLOOK").Length == 0)
        {
            WriteLog("スキップ: Outlookが起動していません");
            return 0;
        }

        try
        {
            var result = MailIndex.Sync(SyncMode.Incremental, null);
            WriteLog($"完了: 走査 {result.Scanned} / 新規 {result.Added} / 更新 {result.Updated} / " +
                     $"エラー {result.Errors} / DB総数 {result.TotalInDb}件 / {result.Elapsed.TotalSeconds:F1}秒");
            // A run that finishes with per-item errors still logs its counts but exits 1.
            return result.Errors > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            WriteLog("失敗: " + ex.Message);
            return 1;
        }
    }

    private static void WriteLog(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        Console.WriteLine(line);
        // Creates the log folder on first use; UTF8Encoding(false) writes the log without a
        // byte-order mark.
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.AppendAllText(LogPath, line + Environment.NewLine, new UTF8Encoding(false));
    }
}
