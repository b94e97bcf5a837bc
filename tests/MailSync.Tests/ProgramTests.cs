/*
 * Runs the built program as a child process three times against one temp data home and checks exit
 * codes, console output, the shared log and the database. Without settings it skips for the
 * missing account; after settings.json is written it skips because Outlook is not running; with
 * the stubs/OUTLOOK process running it exits 1. The log gains one line per run, so the assertions
 * depend on this order.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace MailSync.Tests;

public class ProgramTests
{
    const string AccountSkip = "スキップ: アカウントが設定されていません";
    const string OutlookSkip = "スキップ: Outlookが起動していません";

    // Starts the built program under dotnet with LocalApplicationData pointed at dataHome.
    static (int Code, string Output) Run(string dataHome)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MailSyncTask.dll"))
        {
            RedirectStandardOutput = true
        };
        start.Environment["XDG_DATA_HOME"] = dataHome;
        using var program = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full pipe buffer cannot block the
        // child.
        string output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();
        return (program.ExitCode, output);
    }

    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    [Fact]
    public void SkipsWithoutAccountOrOutlook_ThenFailsAtComWithTheOutlookStandIn()
    {
        string home = Directory.CreateTempSubdirectory().FullName;
        string dataDir = Path.Combine(home, "MailSearchTool");
        string log = Path.Combine(dataDir, "sync.log");

        var (code, output) = Run(home);
        Assert.Equal(0, code);
        Assert.Contains(AccountSkip, output);
        Assert.Contains(AccountSkip, File.ReadAllText(log));

        File.WriteAllText(Path.Combine(dataDir, "settings.json"), "{\"AccountName\": \"someone@example.com\"}");
        (code, output) = Run(home);
        Assert.Equal(0, code);
        Assert.Contains(OutlookSkip, output);
        // 0xEF would be the first byte of a UTF-8 byte order mark, which the log must not start
        // with.
        Assert.NotEqual(0xEF, File.ReadAllBytes(log)[0]);
        var lines = File.ReadAllLines(log);
        Assert.Equal(2, lines.Length);
        Assert.Contains(AccountSkip, lines[0]);
        Assert.Contains(OutlookSkip, lines[1]);

        // With this process running, the run gets past the Outlook check and fails later.
        var outlook = Process.Start(Path.Combine(RepoRoot(), "stubs", "OUTLOOK"))!;
        try
        {
            (code, _) = Run(home);
        }
        finally
        {
            // Killed in finally so it never outlives a failing run.
            outlook.Kill(entireProcessTree: true);
            outlook.WaitForExit();
        }
        Assert.Equal(1, code);
        lines = File.ReadAllLines(log);
        Assert.Equal(3, lines.Length);
        Assert.Contains(" 失敗: ", lines[2]);
        using var con = new SqliteConnection("Data Source=" + Path.Combine(dataDir, "mail.db"));
        con.Open();
        using var cmd = con.CreateCommand();
        // Both tables exist although the run failed, so the schema was created before the failure.
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('mails', 'mails_fts');";
        Assert.Equal(2L, cmd.ExecuteScalar());
    }
}
