/*
 * Exercises MailIndex's private static helpers by invoking them through reflection with plain
 * objects whose public properties mimic a mail item, and checks schema creation and deletion
 * against real SQLite files in fresh temp directories. OpenDb creates the schema on every open,
 * Insert writes a row into both mails and mails_fts under one id, and Ids flattens the first
 * column of a query into a comma-joined string so whole result sets compare as one value.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace MailSync.Tests;

// A plain object standing in for an Outlook mail item: InvokeMember reads its public properties as
// it would a COM item's.
public class FakeItem
{
    public string To { get; set; } = "";
    public string? BodyText;
    /// <summary>
    /// Reading Body throws while BodyText is null, so a default FakeItem models a mail whose body
    /// cannot be read.
    /// </summary>
    public string Body => BodyText ?? throw new InvalidOperationException("unreadable");
    public DateTime SentOn { get; set; }
    public DateTime ReceivedTime { get; set; }
    public FakeAccessor PropertyAccessor { get; } = new();
    public string SenderEmailAddress { get; set; } = "";
}

public class FakeAccessor
{
    /// <summary>
    /// Always returns an empty string, which forces GetSenderEmail onto its SenderEmailAddress
    /// fallback.
    /// </summary>
    public string GetProperty(string tag) => "";
}

public class MailIndexTests
{
    /// <summary>
    /// A misspelled name makes GetMethod return null, so the ! turns it into a
    /// NullReferenceException rather than a clear message.
    /// </summary>
    static object? Call(string name, params object[] args) =>
        typeof(MailIndex).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    static SqliteConnection OpenDb(string path)
    {
        var con = new SqliteConnection("Data Source=" + path);
        con.Open();
        // Runs on every open, including on an existing file, which the first test relies on.
        MailIndex.CreateSchema(con);
        return con;
    }

    static void Insert(SqliteConnection con, long id, string messageId, string body)
    {
        using var cmd = con.CreateCommand();
        // The FTS row reuses the mail id as its rowid, so the deletion test can expect identical
        // id lists from both tables.
        cmd.CommandText = "INSERT INTO mails (id, message_id, entry_id, store_id, received, body) VALUES ($id, $mid, '', '', '', $body);" +
                          "INSERT INTO mails_fts (rowid, body) VALUES ($id, $body);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$mid", messageId);
        cmd.Parameters.AddWithValue("$body", body);
        cmd.ExecuteNonQuery();
    }

    static string Ids(SqliteConnection con, string sql, string? match = null)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        if (match != null) cmd.Parameters.AddWithValue("$q", match);
        using var r = cmd.ExecuteReader();
        var ids = new List<long>();
        while (r.Read()) ids.Add(r.GetInt64(0));
        // An empty result gives "", and two rows give "1,2" in read order.
        return string.Join(",", ids);
    }

    [Fact]
    public void CreateSchemaTwiceKeepsRows_AndFtsMatchesJapaneseSubstring()
    {
        string db = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mail.db");
        // The first connection is disposed before reopening, so the second OpenDb runs
        // CreateSchema over a database that already holds a row.
        using (var first = OpenDb(db))
            Insert(first, 1, "m1", "来週の定例会議の議題をお送りします");
        using var con = OpenDb(db);
        Assert.Equal("1", Ids(con, "SELECT id FROM mails;"));
        // The body has no spaces and the query is taken from its middle, so a match needs tokens
        // finer than whitespace-separated words.
        Assert.Equal("1", Ids(con, "SELECT rowid FROM mails_fts WHERE mails_fts MATCH $q;", "会議の"));
    }

    [Fact]
    public void RecipientsListThreeNamesThenCount()
    {
        // Four recipients: the first three names are kept with angle-bracket addresses and quotes
        // stripped, and the one left over becomes "ほか1人".
        Assert.Equal("P、Q、R ほか1人", Call("GetRecipients", new FakeItem { To = "P <p>; \"Q\"; R; S" }));
        Assert.Equal("田中 太郎、Bob", Call("GetRecipients", new FakeItem { To = "\"田中 太郎\" <taro@example.com>; Bob" }));
        Assert.Equal("", Call("GetRecipients", new FakeItem()));
    }

    [Fact]
    public void BodyHeadFlattensLinesCutsAtLimitAndSurvivesUnreadableBody()
    {
        // Each of \r and \n becomes one space, so a CRLF yields two.
        Assert.Equal("a  b", Call("GetBodyHead", new FakeItem { BodyText = "a\r\nb" }));
        // 5000 characters are cut to the first 2000.
        Assert.Equal(new string('x', 2000), Call("GetBodyHead", new FakeItem { BodyText = new string('x', 5000) }));
        // The throwing Body getter must yield "" rather than an exception.
        Assert.Equal("", Call("GetBodyHead", new FakeItem()));
    }

    [Fact]
    public void ItemDateUsesSentOnOnlyForSentMailWithPlausibleYear()
    {
        var received = new DateTime(2024, 5, 2, 9, 0, 0);
        var sent = new DateTime(2024, 5, 1, 18, 30, 0);
        // Even for sent mail, a SentOn in 2150 is rejected and ReceivedTime is returned.
        Assert.Equal(received, Call("GetItemDate", new FakeItem { SentOn = new DateTime(2150, 1, 1), ReceivedTime = received }, true));
        Assert.Equal(sent, Call("GetItemDate", new FakeItem { SentOn = sent, ReceivedTime = received }, true));
        // With the flag false, ReceivedTime wins even over a plausible SentOn.
        Assert.Equal(received, Call("GetItemDate", new FakeItem { SentOn = sent, ReceivedTime = received }, false));
    }

    [Fact]
    public void SenderEmailFallsBackWhenPropertyIsEmpty()
    {
        Assert.Equal("taro@example.com", Call("GetSenderEmail", new FakeItem { SenderEmailAddress = "taro@example.com" }));
    }

    [Fact]
    public void DeleteMissingRemovesUnseenRowsFromBothTables_UnlessTheWalkHadErrors()
    {
        using var con = OpenDb(Path.Combine(Directory.CreateTempSubdirectory().FullName, "mail.db"));
        Insert(con, 1, "m1", "seen");
        Insert(con, 2, "m2", "gone");
        var ctxType = typeof(MailIndex).GetNestedType("Ctx", BindingFlags.NonPublic)!;

        // The errors=1 pass must run first: it should delete nothing, leaving row 2 in place for
        // the errors=0 pass to remove.
        foreach (int errors in new[] { 1, 0 })
        {
            var ctx = Activator.CreateInstance(ctxType)!;
            var result = new SyncResult { Errors = errors };
            using var tx = con.BeginTransaction();
            ctxType.GetField("Con")!.SetValue(ctx, con);
            ctxType.GetField("Tx")!.SetValue(ctx, tx);
            ctxType.GetField("Result")!.SetValue(ctx, result);
            ctxType.GetField("Log")!.SetValue(ctx, (Action<string>)(_ => { }));
            // Seen holds message ids, so m2 counts as unseen.
            ctxType.GetField("Seen")!.SetValue(ctx, new HashSet<string> { "m1" });
            Call("DeleteMissing", ctx);
            tx.Commit();

            // With errors, both rows survive and DeleteSkipped is set; without, row 2 goes from
            // both tables.
            string kept = errors > 0 ? "1,2" : "1";
            Assert.Equal(errors > 0, result.DeleteSkipped);
            Assert.Equal(kept, Ids(con, "SELECT id FROM mails ORDER BY id;"));
            Assert.Equal(kept, Ids(con, "SELECT rowid FROM mails_fts ORDER BY rowid;"));
        }
    }
}
